using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ZALNERO.Tests")]
