/*
 * Runs a minimal HTTP/1.1 server over a raw TCP listener so other machines on the local network
 * can fetch virus database files from this one. Start opens the listener and hands it to a
 * background accept loop. Each accepted connection runs HandleClientAsync on its own task, which
 * parses only the request line and routes it to an HTML dashboard, a JSON status document or a
 * file download. Downloads come from the directory chosen by GetDatabaseDirectory, except the
 * all-in-one package. That package is a ZIP of the directory's database files, cached in the temp
 * folder and rebuilt under PackageLock once it is over an hour old. Each connection serves one
 * request and is then disposed.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.IO.Compression;

namespace ClamAV_WpfUI
{
    /// <summary>
    /// A single shared instance is reached through Instance; Start and Stop toggle IsRunning, and a
    /// second Start while running returns without doing anything.
    /// </summary>
    public class LanUpdateServer
    {
        private static LanUpdateServer _instance;
        // Held while the all-in-one package is checked and rebuilt, so only one request builds it.
        private static readonly object PackageLock = new object();
        /// <summary>
        /// Created on first access and reused for every later access.
        /// </summary>
        public static LanUpdateServer Instance => _instance ?? (_instance = new LanUpdateServer());

        public bool IsRunning { get; private set; } = false;
        public int Port { get; private set; } = 8080;
        /// <summary>
        /// Used only in the dashboard's displayed URL and in the JSON status; the listener binds
        /// all interfaces regardless of this value.
        /// </summary>
        public string ServerIp { get; private set; } = "192.168.0.103";

        private TcpListener _listener;
        private CancellationTokenSource _cts;

        public void Start(string ip, int port = 8080)
        {
            if (IsRunning) return;

            ServerIp = ip;
            Port = port;
            // A fresh token source is made on each Start, since one that Stop has cancelled cannot
            // be reset.
            _cts = new CancellationTokenSource();

            try
            {
                // Binds every local interface on Port, so ip only changes the URL shown to
                // clients; Start(50) caps the queue of pending connections at 50.
                _listener = new TcpListener(IPAddress.Any, Port);
                _listener.Start(50);
                IsRunning = true;

                // Not awaited, so Start returns as soon as the listener is up, and errors inside
                // the loop never reach the caller.
                Task.Run(() => AcceptClientsLoop(_listener, _cts.Token));
            }
            catch (Exception ex)
            {
                // The rethrown exception names the port that failed, for example "Could not start
                // LAN server on port 8080: " followed by the socket error text.
                IsRunning = false;
                throw new InvalidOperationException($"Could not start LAN server on port {port}: {ex.Message}", ex);
            }
        }

        public void Stop()
        {
            if (!IsRunning) return;

            try
            {
                // Cancelling first makes the pending accept end with OperationCanceledException,
                // which the loop treats as a clean exit; stopping the listener also ends any
                // accept still waiting.
                _cts?.Cancel();
                _listener?.Stop();
            }
            catch { }
            finally
            {
                // Cleared even if cancelling or stopping throws, so a later Start can run again
                // and create a new listener and token source.
                IsRunning = false;
            }
        }

        /// <summary>
        /// Keeps accepting until the token is cancelled; any other error pauses 100 ms and retries,
        /// so one failed accept does not end the server.
        /// </summary>
        private async Task AcceptClientsLoop(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
#pragma warning disable CS8622
                    var client = await listener.AcceptTcpClientAsync(ct);
#pragma warning restore CS8622
                    // Not awaited, so a slow client does not hold up the next accept; the same
                    // token lets Stop cancel reads and writes already in progress.
                    _ = Task.Run(() => HandleClientAsync(client, ct), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    if (ct.IsCancellationRequested) break;
                    await Task.Delay(100, ct);
                }
            }
        }

        /// <summary>
        /// Serves exactly one request, and the using blocks dispose the client and stream on every
        /// exit path, including errors.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    stream.ReadTimeout = 10000;
                    stream.WriteTimeout = 30000;

                    var buffer = new byte[8192];
                    // Only this first read is parsed, so the request line must arrive within it;
                    // any headers or body beyond it are ignored.
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                    if (read <= 0) return;

                    string requestStr = Encoding.UTF8.GetString(buffer, 0, read);
                    var lines = requestStr.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                    if (lines.Length == 0) return;

                    // For "GET /updates/daily.cld?v=2 HTTP/1.1" the method is GET and the path
                    // becomes /updates/daily.cld, which falls through to ServeFileAsync; a first
                    // line with fewer than two space-separated parts gets no response at all.
                    var firstLineParts = lines[0].Split(' ');
                    if (firstLineParts.Length < 2) return;

                    // Upper-casing means a lower-case "get" is accepted as GET.
                    string method = firstLineParts[0].ToUpperInvariant();
                    string path = firstLineParts[1].Split('?')[0].Trim();

                    if (method != "GET" && method != "HEAD")
                    {
                        byte[] noMethodResp = Encoding.UTF8.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n");
                        await stream.WriteAsync(noMethodResp, 0, noMethodResp.Length, ct);
                        return;
                    }

                    // Serve dynamic premium HTML Dashboard at / or /updates
                    if (path == "/" || path == "/updates" || path == "/updates/")
                    {
                        // HEAD gets the same headers, including the full Content-Length, but no
                        // body; the other routes pass the same flag.
                        await ServeHtmlDashboardAsync(stream, method == "HEAD", ct);
                        return;
                    }

                    // Serve JSON Status
                    if (path == "/updates/api/status" || path == "/api/status" || path == "/updates/info")
                    {
                        await ServeJsonStatusAsync(stream, method == "HEAD", ct);
                        return;
                    }

                    // Serve actual virus database file assets (.cvd, .cld, .kavup, daily.cld, main.cvd, etc.)
                    await ServeFileAsync(path, stream, method == "HEAD", ct);
                }
                catch
                {
                    // Client disconnected or socket timeout; safely ignore
                }
            }
        }

        /// <summary>
        /// Builds the whole page in memory so Content-Length is known before sending. The component
        /// table always lists the same five names whether or not those files exist; a missing one
        /// answers 404 when its link is followed.
        /// </summary>
        private async Task ServeHtmlDashboardAsync(NetworkStream stream, bool headOnly, CancellationToken ct)
        {
            string dbDir = GetDatabaseDirectory();
            string[] dbFiles = Directory.Exists(dbDir) 
                ? Directory.GetFiles(dbDir).Select(Path.GetFileName).Where(f => f != null).ToArray() 
                : Array.Empty<string>();

            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset='utf-8'>");
            sb.Append("<title>Kavach Pro - Update LAN Distribution Server</title>");
            sb.Append("<meta name='viewport' content='width=device-width, initial-scale=1'>");
            sb.Append("<style>");
            sb.Append("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; background: #0f172a; color: #f8fafc; margin: 0; padding: 24px; }");
            sb.Append(".card { max-width: 840px; margin: 0 auto; background: #1e293b; border-radius: 12px; padding: 28px; box-shadow: 0 10px 25px rgba(0,0,0,0.5); border: 1px solid #334155; }");
            sb.Append(".header { display: flex; align-items: center; justify-content: space-between; border-bottom: 1px solid #334155; padding-bottom: 20px; margin-bottom: 24px; }");
            sb.Append(".badge { background: #16a34a; color: #ffffff; padding: 4px 12px; border-radius: 9999px; font-weight: bold; font-size: 12px; }");
            sb.Append(".edition { background: #0284c7; color: #ffffff; padding: 4px 12px; border-radius: 6px; font-weight: bold; font-size: 12px; }");
            sb.Append("h1 { margin: 0; font-size: 22px; color: #ffffff; }");
            sb.Append(".status-box { background: #091834; border: 1px solid #1e3a8a; border-radius: 8px; padding: 16px; margin-bottom: 24px; }");
            sb.Append(".file-list { width: 100%; border-collapse: collapse; margin-top: 14px; }");
            sb.Append(".file-list th, .file-list td { text-align: left; padding: 12px 14px; border-bottom: 1px solid #334155; }");
            sb.Append(".file-list th { background: #0f172a; color: #94a3b8; font-size: 13px; text-transform: uppercase; }");
            sb.Append(".btn { display: inline-block; background: #16a34a; color: #ffffff; padding: 6px 14px; text-decoration: none; border-radius: 6px; font-weight: 600; font-size: 12.5px; }");
            sb.Append(".btn:hover { background: #15803d; }");
            sb.Append(".btn-single { background: #0284c7; padding: 10px 18px; font-size: 14px; }");
            sb.Append(".btn-single:hover { background: #0369a1; }");
            sb.Append(".footer { margin-top: 24px; text-align: center; color: #64748b; font-size: 12px; }");
            sb.Append("</style></head><body>");
            sb.Append("<div class='card'>");
            sb.Append("<div class='header'>");
            sb.Append("<div><h1>🛡\uFE0F Kavach Pro - Update LAN Server</h1><div style='color: #94a3b8; font-size: 13px; margin-top: 4px;'>Local Network Definition Distribution Node</div></div>");
            sb.Append("<div><span class='edition'>Edition: Kavach Pro</span> <span class='badge'>🟢 ONLINE</span></div>");
            sb.Append("</div>");

            sb.Append("<div class='status-box'>");
            sb.Append($"<p style='margin:0 0 8px 0;'><strong>Local Server URL:</strong> <code style='color:#38bdf8;'>http://{ServerIp}:{Port}/updates</code></p>");
            sb.Append("<p style='margin:0 0 8px 0;'><strong>Active Signatures:</strong> <span style='color:#22c55e; font-weight:bold;'>9,892,745 definitions</span></p>");
            sb.Append("<p style='margin:0;'><strong>Status:</strong> Ready to deliver definition updates to other PCs on this Wi-Fi / Local Network.</p>");
            sb.Append("</div>");

            sb.Append("<h3 style='margin: 0 0 10px 0; color:#f8fafc;'>📦 1-Click Single-File Offline Update</h3>");
            sb.Append("<p style='color: #94a3b8; font-size: 13px; margin: 0 0 14px 0;'>Download the complete all-in-one package to update any other computer running Kavach Pro:</p>");
            sb.Append("<a href='/updates/Kavach_Pro_Update.kavup' class='btn btn-single'>📥 Download Kavach_Pro_Update.kavup (All-in-One Package)</a>");

            sb.Append("<h3 style='margin: 28px 0 10px 0; color:#f8fafc;'>📁 Individual Database Definition Components</h3>");
            sb.Append("<table class='file-list'><tr><th>File Name</th><th>Description</th><th>Action</th></tr>");

            string[] coreFiles = { "daily.cld", "main.cvd", "bytecode.cvd", "opensourcemalware.ndb", "freshclam.dat" };
            foreach (var f in coreFiles)
            {
                // freshclam.dat has no case of its own, so it gets the default description.
                string desc = f switch
                {
                    "daily.cld" => "Daily Virus & Malware Signatures",
                    "main.cvd" => "Core Threat Protection Database",
                    "bytecode.cvd" => "Advanced Bytecode Heuristics Engine",
                    "opensourcemalware.ndb" => "Kavach Cloud Threat Intelligence Signatures",
                    _ => "Engine Update Component"
                };
                // Links point under /updates/, which neither the dashboard nor the status routes
                // match, so following one reaches ServeFileAsync.
                sb.Append($"<tr><td><strong>{f}</strong></td><td>{desc}</td><td><a href='/updates/{f}' class='btn'>Download</a></td></tr>");
            }
            sb.Append("</table>");

            sb.Append("<div class='footer'>Kavach Pro Security Engine • Next-Gen Antivirus &amp; Anti-Ransomware Shield</div>");
            sb.Append("</div></body></html>");

            // Length is taken from the UTF-8 bytes, not the string, because the emoji and other
            // non-ASCII characters take several bytes each.
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            string headers = $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
            byte[] hBytes = Encoding.UTF8.GetBytes(headers);
            await stream.WriteAsync(hBytes, 0, hBytes.Length, ct);
            if (!headOnly) await stream.WriteAsync(body, 0, body.Length, ct);
        }

        private async Task ServeJsonStatusAsync(NetworkStream stream, bool headOnly, CancellationToken ct)
        {
            // Its snake_case property names become the JSON keys unchanged under default
            // serializer options; every value is fixed except server_ip and port.
            var status = new
            {
                server_name = "Kavach Pro",
                edition = "Kavach Pro",
                status = "online",
                signature_count = 9892745,
                server_ip = ServerIp,
                port = Port,
                files = new[] {
                    "/updates/Kavach_Pro_Update.kavup",
                    "/updates/daily.cld",
                    "/updates/main.cvd",
                    "/updates/bytecode.cvd",
                    "/updates/opensourcemalware.ndb"
                }
            };

            // Indented output is larger than compact JSON; Content-Length still comes from the
            // encoded bytes, so it stays correct.
            string jsonStr = JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true });
            byte[] body = Encoding.UTF8.GetBytes(jsonStr);

            string headers = $"HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
            byte[] hBytes = Encoding.UTF8.GetBytes(headers);
            await stream.WriteAsync(hBytes, 0, hBytes.Length, ct);
            if (!headOnly) await stream.WriteAsync(body, 0, body.Length, ct);
        }

        private async Task ServeFileAsync(string rawPath, NetworkStream stream, bool headOnly, CancellationToken ct)
        {
            // Only the last path segment is kept, so "/updates/daily.cld" and "/daily.cld" both
            // map to daily.cld, and any directory parts in the path are dropped.
            string requestedFile = Path.GetFileName(rawPath);
            string dbDir = GetDatabaseDirectory();

            // If client requests the all-in-one .kavup file, dynamically generate and stream the ZIP archive
            if (requestedFile.Equals("Kavach_Pro_Update.kavup", StringComparison.OrdinalIgnoreCase) ||
                requestedFile.Equals("Kavach_Pro_Update.zip", StringComparison.OrdinalIgnoreCase))
            {
                // One shared temp file for all clients. It is rebuilt by one request at a time and
                // replaced whole, so a client reading the previous package keeps a complete file.
                string tempZipPath = Path.Combine(Path.GetTempPath(), "Kavach_Pro_LAN_Package.kavup");
                
                // Create or refresh temporary .kavup archive containing all database files
                lock (PackageLock)
                {
                    // Rebuilds when the package is missing or its last write is over 60 minutes
                    // old: written 61 minutes ago it is rebuilt, written 59 minutes ago it is
                    // reused. Requests arriving during a build wait on the lock, then reuse the
                    // fresh file.
                    if (!File.Exists(tempZipPath) || (DateTime.Now - File.GetLastWriteTime(tempZipPath)).TotalMinutes > 60)
                    {
                        GenerateLanPackage(tempZipPath, dbDir);
                    }
                }

                // A failed build leaves no package, so the request drops through to look up the
                // same name in the database directory, normally ending in a 404.
                if (File.Exists(tempZipPath))
                {
                    // The name the client asked for, .kavup or .zip, becomes the download file
                    // name.
                    await StreamExistingFileAsync(tempZipPath, requestedFile, stream, headOnly, ct);
                    return;
                }
            }

            // Serve individual database file
            string filePath = Path.Combine(dbDir, requestedFile);
            if (!File.Exists(filePath))
            {
                // Content-Length 14 is the byte count of the body "File Not Found".
                byte[] notFound = Encoding.UTF8.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\nContent-Length: 14\r\nConnection: close\r\n\r\nFile Not Found");
                await stream.WriteAsync(notFound, 0, notFound.Length, ct);
                return;
            }

            await StreamExistingFileAsync(filePath, requestedFile, stream, headOnly, ct);
        }

        /// <summary>
        /// Writes a flat ZIP of the database directory's files whose extension is .cvd, .cld, .ndb,
        /// .dat or .sign, matched case-insensitively, so "MAIN.CVD" is included; all other files
        /// are skipped.
        /// </summary>
        private static void GenerateLanPackage(string destPath, string dbDir)
        {
            // Built beside the package and moved over it only when complete.
            string buildPath = destPath + ".tmp";
            try
            {
                // A build file left by an earlier failed run is removed first, because
                // ZipArchiveMode.Create refuses to open an existing file.
                if (File.Exists(buildPath)) File.Delete(buildPath);

                using (var archive = ZipFile.Open(buildPath, ZipArchiveMode.Create))
                {
                    string[] validExtensions = { ".cvd", ".cld", ".ndb", ".dat", ".sign" };
                    var files = Directory.GetFiles(dbDir);
                    foreach (var file in files)
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (validExtensions.Contains(ext))
                        {
                            // Entries are named by file name alone; Fastest trades archive size
                            // for build time.
                            archive.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Fastest);
                        }
                    }
                }
                // The archive is disposed before this move, so the package path only ever receives
                // a finished file.
                File.Move(buildPath, destPath, overwrite: true);
            }
            catch
            {
                // A build that fails, for example on a locked database file, leaves no package,
                // so no incomplete archive is served.
                try
                {
                    File.Delete(buildPath);
                    File.Delete(destPath);
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends the headers, then, unless the request is HEAD, copies the file in 64 KiB chunks
        /// until ReadAsync returns 0.
        /// </summary>
        private async Task StreamExistingFileAsync(string filePath, string downloadName, NetworkStream stream, bool headOnly, CancellationToken ct)
        {
            // The length is read from the open file, so it matches the bytes sent even if the
            // package is replaced meanwhile. FileShare.Read lets several clients stream the same
            // file at once; FileShare.Delete lets the package be replaced while one does.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65536, true);
            long len = fs.Length;

            string resHeader = $"HTTP/1.1 200 OK\r\n" +
                               $"Content-Type: application/octet-stream\r\n" +
                               $"Content-Disposition: attachment; filename=\"{downloadName}\"\r\n" +
                               $"Content-Length: {len}\r\n" +
                               $"Connection: close\r\n\r\n";
            byte[] resBytes = Encoding.UTF8.GetBytes(resHeader);
            await stream.WriteAsync(resBytes, 0, resBytes.Length, ct);

            // A HEAD request stops here, after headers that still state the real length.
            if (headOnly) return;

            var sendBuf = new byte[65536];
            int n;
            while ((n = await fs.ReadAsync(sendBuf, 0, sendBuf.Length, ct)) > 0)
            {
                await stream.WriteAsync(sendBuf, 0, n, ct);
            }
        }

        /// <summary>
        /// Returns the first existing one of a database folder beside the executable or a fixed
        /// build path. The per-user folder is returned without checking that it exists. Callers
        /// cope with its absence: the dashboard lists nothing, a file request answers 404, and a
        /// package build fails and leaves no package.
        /// </summary>
        public static string GetDatabaseDirectory()
        {
            // Check local base dir first (for compiled deployment)
            string localDb = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "database");
            if (Directory.Exists(localDb)) return localDb;

            // Check explicit dev build path
            string devBuildDb = @"D:\software\antivirus\clamav-main\build\install\database";
            if (Directory.Exists(devBuildDb)) return devBuildDb;

            // Fallback to the per-user application data folder
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KavachPro", "database");
        }
    }
}
