using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace ZALNERO.Tests
{
    /// <summary>
    /// Starts the identity server stand-in (stubs/IdentityServer) on the address Server.configuration
    /// names, with its outbox in a temp file, and stops it after the collection.
    /// </summary>
    public sealed class IdentityServerFixture : IDisposable
    {
        readonly Process _server;
        public string OutboxPath { get; } = Path.Combine(Path.GetTempPath(), "ids-outbox-" + Guid.NewGuid() + ".txt");

        /// <summary>bob's password on the server; a test that resets it records the new one here.</summary>
        public string BobPassword { get; set; } = "Bob!2024pass";

        public IdentityServerFixture()
        {
            // Another run's server may still hold the port: wait for it to go.
            for (int i = 0; i < 1500 && Listening(); i++) Thread.Sleep(200);
            if (Listening()) throw new InvalidOperationException("Another program holds 127.0.0.1:5080");
            var info = new ProcessStartInfo("dotnet", $"\"{FindServer()}\" --urls http://127.0.0.1:5080") { UseShellExecute = false };
            info.EnvironmentVariables["IDS_OUTBOX"] = OutboxPath;
            _server = Process.Start(info);
            for (int i = 0; i < 150 && !Listening(); i++)
            {
                if (_server.HasExited) throw new InvalidOperationException("The identity server stand-in exited");
                Thread.Sleep(200);
            }
        }

        /// <summary>The code of the last message sent on channel (sms, email, duo-sms...) to user.</summary>
        public string LastCode(string channel, string username) =>
            File.ReadAllLines(OutboxPath).Select(l => l.Split('\t')).Last(f => f[1] == channel && f[2] == username)[4];

        static bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 5080)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // The server is built into the repository's stubs folder, or beside the tests with a DevTag.
        static string FindServer([CallerFilePath] string source = "")
        {
            foreach (string start in new[] { Path.GetDirectoryName(typeof(IdentityServerFixture).Assembly.Location), Path.GetDirectoryName(source) })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    foreach (string candidate in new[] { "stubs/IdentityServer/bin/Debug/net10.0", "IdentityServer/Debug/net10.0" })
                    {
                        string dll = Path.Combine(dir.FullName, candidate, "IdentityServer.dll");
                        if (File.Exists(dll)) return dll;
                    }
                }
            }
            throw new FileNotFoundException("IdentityServer.dll not found: build ZALNERO.sln first");
        }

        public void Dispose()
        {
            if (!_server.HasExited) _server.Kill();
            _server.Dispose();
            File.Delete(OutboxPath);
        }
    }

    [CollectionDefinition("IdentityServer")]
    public class IdentityServerCollection : ICollectionFixture<IdentityServerFixture>
    {
    }
}
