#!/bin/bash
# Builds everything and runs the tests (under Mono, with a display for the Windows Forms tests).
set -euo pipefail
cd "$(dirname "$0")"
export LANG=en_US.ISO-8859-1 LC_ALL=en_US.ISO-8859-1 MONO_IOMAP=all
dotnet build ZALNERO.sln -v q -nologo
xvfb-run -a dotnet test ZALNERO.sln --no-build -v q -nologo "$@"
