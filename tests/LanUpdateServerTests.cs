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
            File.WriteAllText(Path.Combine(TestEnvironment.DatabaseDir, "notes.log"), "not a database file");
            int port = FreePort();
            var server = LanUpdateServer.Instance;
            server.Start("127.0.0.1", port);
            try
            {
                using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new System.Uri($"http://127.0.0.1:{port}") };

                using var status = JsonDocument.Parse(await http.GetStringAsync("/api/status"));
                Assert.Equal("online", status.RootElement.GetProperty("status").GetString());
                Assert.Equal(port, status.RootElement.GetProperty("port").GetInt32());

                Assert.Contains("Kavach_Pro_Update.kavup", await http.GetStringAsync("/updates"));
                Assert.Equal("daily signatures", await http.GetStringAsync("/updates/daily.cld"));

                byte[] package = await http.GetByteArrayAsync("/updates/Kavach_Pro_Update.kavup");
                using (var zip = new ZipArchive(new MemoryStream(package)))
                {
                    Assert.Equal(new[] { "daily.cld", "opensourcemalware.ndb" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                }

                var missing = await http.GetAsync("/updates/main.cvd");
                Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
                var post = await http.PostAsync("/updates/daily.cld", new StringContent("x"));
                Assert.Equal(HttpStatusCode.MethodNotAllowed, post.StatusCode);
            }
            finally
            {
                server.Stop();
            }
            Assert.False(server.IsRunning);
        }
    }
}
