/*
 * Runs RansomwareProtectionService on a prepared folder and against an unreachable stats endpoint.
 * The scan test seeds an indicator cache in the config folder, keyed by SHA-256 hex, and gathers
 * progress through Collect. It then checks the three expected threat names and a final report of
 * 100 percent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ClamAV_WpfUI;
using Xunit;

namespace KavachPro.Tests
{
    public class RansomwareScanTests
    {
        /// <summary>
        /// Progress collector for the scan.
        /// </summary>
        private sealed class Collect<T> : IProgress<T>
        {
            public readonly List<T> Reports = new();
            /// <summary>
            /// Report runs under a lock on the list, so calls made at the same time cannot corrupt
            /// it.
            /// </summary>
            public void Report(T value) { lock (Reports) Reports.Add(value); }
        }

        [Fact]
        public async Task CustomFolderScanFindsNoteEncryptedFileAndIoCBinary()
        {
            string folder = TestEnvironment.NewFolder();
            File.WriteAllText(Path.Combine(folder, "HOW_TO_DECRYPT.txt"), "Your files are encrypted.");
            File.WriteAllText(Path.Combine(folder, "report.docx.lockbit"), "encrypted");
            byte[] binary = Encoding.UTF8.GetBytes("ransomware binary under test");
            File.WriteAllBytes(Path.Combine(folder, "svchost32.exe"), binary);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "clean");
            File.WriteAllBytes(Path.Combine(folder, "clean.exe"), Encoding.UTF8.GetBytes("clean binary"));

            // Lowercase hex of the binary's hash is the cache key; its value "TestGang" shows up
            // in the expected threat name.
            string sha256 = Convert.ToHexString(SHA256.HashData(binary)).ToLowerInvariant();
            Directory.CreateDirectory(TestEnvironment.ConfigDir);
            File.WriteAllText(Path.Combine(TestEnvironment.ConfigDir, "ransomware_iocs_cache.json"),
                JsonSerializer.Serialize(new Dictionary<string, string> { [sha256] = "TestGang" }));

            var progress = new Collect<RansomwareScanProgress>();
            var threats = await new RansomwareProtectionService()
                .ScanAsync(RansomwareScanScope.CustomFolder, folder, progress, _ => { }, CancellationToken.None);

            // Sorting makes the comparison independent of the order in which threats were found.
            var names = threats.Select(t => t.ThreatName).OrderBy(n => n).ToList();
            Assert.Equal(new[]
            {
                "RansomNote:Generic/HOW_TO_DECRYPT.txt",
                "Ransomware.HostageEncrypted!LOCKBIT",
                "Ransomware.KavachPro!TestGang",
            }, names);
            // All five files are scanned and three are flagged: the note by its name, the .lockbit
            // file by its extension and the binary by its hash; notes.txt and clean.exe are not.
            Assert.Contains(progress.Reports, p => p.Percentage == 100.0 && p.FilesScanned == 5 && p.ThreatsFound == 3);
        }

        [Fact]
        public async Task ThreatCloudOutageIsNotReportedAsAValidKey()
        {
            // TestEnvironment sends the tests' outbound HTTPS to a closed loopback port.
            var stats = await new RansomwareProtectionService().FetchStatsAndValidateAsync();

            // With HTTPS routed to the closed port, the fetch fails and must not count as a valid
            // key.
            Assert.False(stats.IsValid);
        }
    }
}
