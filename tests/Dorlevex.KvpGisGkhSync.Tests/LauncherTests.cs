/*
 * Runs each test in a fresh temporary tree. served/KVPClient2 holds what the update server offers,
 * and install holds the launcher, its starter library, log4net and an old versioned module. A test
 * starts UpdateServer.exe under mono over the served folder and writes the launcher's config with
 * three server addresses. It then runs the launcher and checks the exit code and the install
 * folder. xUnit builds a new instance for every case, so cases share no files. Dispose kills the
 * server and deletes the tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Dorlevex.KvpGisGkhSync.Tests
{
    // Runs the built launcher under Mono, as a user does, against stubs/UpdateServer on 127.0.0.1.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// RunLauncher fills {0}, {1} and {2} into the SyncServer, AlternativeSyncServer and
        /// SitServer settings.
        /// </summary>
        const string Config = "<configuration><appSettings><add key=\"SyncServer\" value=\"{0}\"/>" +
            "<add key=\"AlternativeSyncServer\" value=\"{1}\"/><add key=\"SitServer\" value=\"{2}\"/></appSettings></configuration>";
        static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string _served;
        readonly string _install;
        Process _server;

        public LauncherTests()
        {
            // The server answers from <folder>/<clientName>, so files here are offered only to
            // requests naming KVPClient2.
            _served = Path.Combine(_dir, "served", "KVPClient2");
            _install = Path.Combine(_dir, "install");
            Directory.CreateDirectory(Path.Combine(_served, "data"));
            Directory.CreateDirectory(_install);
            File.Copy(Path.Combine(Built, "Dorlevex.GisGkhUI.dll"), Path.Combine(_served, "Dorlevex.GisGkhUI.dll"));
            File.WriteAllText(Path.Combine(_served, "data", "tariffs.txt"), "ХВС;ГВС");
            foreach (var file in new[] { "Dorlevex.KvpGisGkhSync.exe", "Dorlevex.GisGkh.UIStarter.dll", "log4net.dll" })
                File.Copy(Path.Combine(Built, file), Path.Combine(_install, file));
            // The launcher must delete this stale versioned module, as checked after the run.
            File.WriteAllText(Path.Combine(_install, "Dorlevex.GisGkhUI.v14.1.dll"), "old");
        }

        [Theory]
        [InlineData("json")]
        [InlineData("xml")]
        public void UpdatesTheModuleAndStartsIt(string listFormat)
        {
            var server = StartServer(listFormat);

            // All three settings point at the live server. The arguments must reach the UI module,
            // which the log check confirms.
            Assert.Equal(0, RunLauncher(server, server, server, "-user", "test"));

            // Each served file must arrive byte for byte at the same relative path; for example,
            // served/KVPClient2/data/tariffs.txt must match install/data/tariffs.txt.
            foreach (var file in Directory.GetFiles(_served, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(_install + file.Substring(_served.Length)));
            Assert.False(File.Exists(Path.Combine(_install, "Dorlevex.GisGkhUI.v14.1.dll")));
            Assert.Contains("Stand-in UI module started with arguments: -user test", File.ReadAllText(Path.Combine(_install, "client.log")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ChoosesTheServer(bool sit)
        {
            var server = StartServer("json");
            // A port found free and then released, so nothing listens there and connections to it
            // fail.
            var closed = "http://127.0.0.1:" + FreePort() + "/";

            // Without -SIT only the alternative server is live, and with -SIT only SitServer is
            // live, so files arrive only if the launcher picks the right address.
            Assert.Equal(0, sit ? RunLauncher(closed, closed, server, "-SIT") : RunLauncher(closed, server, closed));

            // tariffs.txt exists only on the server side, so its presence proves the download
            // happened.
            Assert.True(File.Exists(Path.Combine(_install, "data", "tariffs.txt")));
        }

        string StartServer(string listFormat)
        {
            var prefix = "http://127.0.0.1:" + FreePort() + "/";
            _server = Process.Start(new ProcessStartInfo("mono",
                $"\"{Path.Combine(Built, "UpdateServer.exe")}\" {prefix} \"{Path.Combine(_dir, "served")}\" {listFormat}")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading this line blocks until the server has started listening, so the launcher
            // never connects too early.
            _server.StandardOutput.ReadLine(); // "Listening on …"
            return prefix;
        }

        int RunLauncher(string syncServer, string alternativeSyncServer, string sitServer, params string[] args)
        {
            // The config is rewritten before every run, under the name .NET reads for this
            // executable.
            File.WriteAllText(Path.Combine(_install, "Dorlevex.KvpGisGkhSync.exe.config"), string.Format(Config, syncServer, alternativeSyncServer, sitServer));
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(_install, "Dorlevex.KvpGisGkhSync.exe")}\" {string.Join(" ", args)}")
                { UseShellExecute = false };
            start.EnvironmentVariables.Remove("LOCALAPPDATA");
            using (var launcher = Process.Start(start))
            {
                // After 60 seconds the launcher is killed and the test fails instead of hanging.
                if (launcher.WaitForExit(60000))
                    return launcher.ExitCode;
                launcher.Kill();
                throw new TimeoutException("The launcher did not exit: a message box waits for an answer");
            }
        }

        internal static int FreePort()
        {
            // Port 0 lets the system choose a free port; stopping releases it for the caller to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _server?.Kill();
            // The recursive delete also removes the install folder with its downloads, config and
            // client.log.
            Directory.Delete(_dir, true);
        }
    }
}
