/*
 * Runs the LanUpdateServer singleton on a free loopback port and checks it with real HTTP
 * requests. The first test covers the JSON status endpoint, the /updates listing, direct file
 * download, the generated .kavup zip and its contents, and 404 and 405 responses. The second test
 * checks that six concurrent package downloads each get every full file, and that the package is
 * refused while a database file is locked. Each test stops the server in finally so the next one
 * can start it again.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using ClamAV_WpfUI;
using Xunit;

namespace KavachPro.Tests
{
    public class LanUpdateServerTests
    {
        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is read back and released for the
        /// server to use.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task ServesStatusPageFilesPackageAndErrors()
        {
            File.WriteAllText(Path.Combine(TestEnvironment.DatabaseDir, "daily.cld"), "daily signatures");
            File.WriteAllText(Path.Combine(TestEnvironment.DatabaseDir, "opensourcemalware.ndb"), "Sig.A:0:*:4d5a\n");
            // A .log file is written so the package check below can show that it is left out; only
            // daily.cld and the .ndb are expected in the zip.
            File.WriteAllText(Path.Combine(TestEnvironment.DatabaseDir, "notes.log"), "not a database file");
            int port = FreePort();
            var server = LanUpdateServer.Instance;
            server.Start("127.0.0.1", port);
            try
            {
                // The proxy is turned off so requests go straight to the loopback server.
                using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new System.Uri($"http://127.0.0.1:{port}") };

                using var status = JsonDocument.Parse(await http.GetStringAsync("/api/status"));
                Assert.Equal("online", status.RootElement.GetProperty("status").GetString());
                // The status endpoint must report the same port the server was started on.
                Assert.Equal(port, status.RootElement.GetProperty("port").GetInt32());

                Assert.Contains("Kavach_Pro_Update.kavup", await http.GetStringAsync("/updates"));
                Assert.Equal("daily signatures", await http.GetStringAsync("/updates/daily.cld"));

                byte[] package = await http.GetByteArrayAsync("/updates/Kavach_Pro_Update.kavup");
                using (var zip = new ZipArchive(new MemoryStream(package)))
                {
                    // Names are sorted before comparing, so entry order inside the zip does not
                    // matter.
                    Assert.Equal(new[] { "daily.cld", "opensourcemalware.ndb" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                }

                var missing = await http.GetAsync("/updates/main.cvd");
                Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
                // Any method other than GET on an existing file must give 405 rather than serve
                // the file.
                var post = await http.PostAsync("/updates/daily.cld", new StringContent("x"));
                Assert.Equal(HttpStatusCode.MethodNotAllowed, post.StatusCode);
            }
            finally
            {
                server.Stop();
            }
            // After Stop the singleton must report not running, so a later Start is possible.
            Assert.False(server.IsRunning);
        }

        [Fact]
        public async Task PackageIsWholeForConcurrentClientsAndNotServedWhenADatabaseFileIsLocked()
        {
            // Enough pool threads that the six downloads below are handled at the same time.
            System.Threading.ThreadPool.SetMinThreads(16, 16);
            var random = new System.Random(7);
            foreach (var name in new[] { "main.cvd", "bytecode.cvd", "daily.cld" })
            {
                // 4 << 20 is 4,194,304 bytes (4 MiB) per file. Random(7) gives the same data on
                // every run.
                byte[] data = new byte[4 << 20];
                random.NextBytes(data);
                File.WriteAllBytes(Path.Combine(TestEnvironment.DatabaseDir, name), data);
            }
            // Deleted before the downloads and again before the locked request, so neither request
            // starts with a file left at this path.
            string package = Path.Combine(Path.GetTempPath(), "Kavach_Pro_LAN_Package.kavup");
            File.Delete(package);
            int port = FreePort();
            var server = LanUpdateServer.Instance;
            server.Start("127.0.0.1", port);
            try
            {
                using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new System.Uri($"http://127.0.0.1:{port}") };

                var downloads = Enumerable.Range(0, 6).Select(_ => http.GetByteArrayAsync("/updates/Kavach_Pro_Update.kavup"));
                foreach (byte[] bytes in await Task.WhenAll(downloads))
                {
                    using var zip = new ZipArchive(new MemoryStream(bytes));
                    // Each of the six zips must hold all three entries at full length, showing
                    // that no client received a partly written package.
                    Assert.All(new[] { "main.cvd", "bytecode.cvd", "daily.cld" }, n => Assert.Equal(4 << 20, zip.GetEntry(n)!.Length));
                }

                File.Delete(package);
                // FileShare.None blocks every other open of main.cvd, so the server cannot read it
                // while the package request runs and must answer 404.
                using (new FileStream(Path.Combine(TestEnvironment.DatabaseDir, "main.cvd"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    var locked = await http.GetAsync("/updates/Kavach_Pro_Update.kavup");
                    Assert.Equal(HttpStatusCode.NotFound, locked.StatusCode);
                }
            }
            finally
            {
                server.Stop();
                // Only the two large files are removed; daily.cld stays in the database folder.
                foreach (var name in new[] { "main.cvd", "bytecode.cvd" }) File.Delete(Path.Combine(TestEnvironment.DatabaseDir, name));
            }
        }
    }
}
