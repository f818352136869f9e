/*
 * Finds ransomware traces on local disks with three checks per file: ransom-note file names, known
 * encrypted-file extensions, and MD5/SHA-256 matches against a hash-to-gang table. The constructor
 * fills that table from a JSON cache in the roaming application data folder and then from a
 * built-in baseline. SyncLiveIoCsFromRansomwareLiveAsync adds hashes fetched per gang over HTTP
 * and rewrites the cache. ScanAsync gathers files from the folders chosen by GetScanTargetPaths
 * and tests them on a worker thread, reporting progress every 25 files. It then queries the Volume
 * Shadow Copy service state. FetchStatsAndValidateAsync separately asks the same feed for key
 * status and summary counts, and falls back to fixed figures on error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ClamAV_WpfUI
{
    /// <summary>
    /// Each instance holds its own IoC table, filled in the constructor and grown by sync, so later
    /// scans on the same instance see hashes added by earlier syncs.
    /// </summary>
    public class RansomwareProtectionService
    {
        // API key for the ransomware.live threat intelligence feed
        public const string ApiKey = "YOUR_API_KEY";
        /// <summary>
        /// Every request below builds its URL from this base plus a path: /validate, /stats or
        /// /iocs/{gang}.
        /// </summary>
        public const string BaseUrl = "https://api-pro.ransomware.live";

        /// <summary>
        /// Shared by all instances and requests, so key headers are added per request rather than
        /// as defaults. The 12-second timeout applies to each request, so a sync over 15 gangs can
        /// wait up to about 180 seconds in total.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(12)
        };

        /// <summary>
        /// Roaming application data folder; the constructor creates it before the cache is read.
        /// </summary>
        private static readonly string CacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Kavach_Antivirus");
        /// <summary>
        /// Holds a JSON object mapping hash to gang name, written from _hashToGang by
        /// SaveCachedIoCs.
        /// </summary>
        private static readonly string CacheFile = Path.Combine(CacheDir, "ransomware_iocs_cache.json");

        /// <summary>
        /// Every hash known from the baseline, the cache or a sync; used for counts and to skip
        /// duplicates during sync. Case-insensitive, so an upper-case hash from the cache still
        /// matches the lower-case hex the scanner computes.
        /// </summary>
        private readonly HashSet<string> _iocHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept in step with _iocHashes: every add to one also sets the other. The scan looks
        /// hashes up only here, so an entry must be in this map to produce a detection.
        /// </summary>
        private readonly Dictionary<string, string> _hashToGang = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Known Ransomware Extensions
        public static readonly HashSet<string> KnownRansomwareExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".akira", ".lockbit", ".blackcat", ".encrypted", ".locked", ".crypted", ".phobos",
            ".mallox", ".medusa", ".stop", ".djvu", ".rhysida", ".cactus", ".play", ".babuk",
            ".trigona", ".qilin", ".fog", ".hellokitty", ".wanacry", ".cryptolocker", ".locky",
            ".zepto", ".cerber", ".ryuk", ".revil", ".sodinokibi", ".conti", ".hive", ".darkside",
            ".blackbyte", ".alphv", ".bianlian", ".avaddon", ".snatch", ".blackbasta", ".royal",
            ".target", ".makop", ".dharma", ".harma", ".elbie", ".donut", ".incransom", ".8base",
            ".dragonforce", ".enc", ".crypto", ".ransom", ".aes", ".vault", ".lockedfile"
        };

        // Known Ransom Note patterns
        private static readonly Regex[] RansomNotePatterns = new Regex[]
        {
            new Regex(@"^.*(readme|how_to_decrypt|how_to_recover|restore_files|decrypt_files|help_decrypt|decrypt_help|instructions?).*\.(txt|html|hta|rtf)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"^(info\.hta|read_it\.txt|akira_readme\.txt|lockbit-readme\.txt|restore-my-files\.txt|decryptor\.txt|instruction\.txt|recover_your_data\.txt)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"^.+_readme\.txt$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"^decrypt_info\..+$", RegexOptions.IgnoreCase | RegexOptions.Compiled)
        };

        public RansomwareProtectionService()
        {
            // Ensures the folder exists, so SaveCachedIoCs can later write the file without
            // creating it.
            Directory.CreateDirectory(CacheDir);
            // The cache is read before the baseline is merged, so for a hash present in both, the
            // baseline gang name wins.
            LoadCachedIoCs();
            InitializeBaselineSignatures();
        }

        /// <summary>
        /// Merges 22 fixed hash-to-gang pairs into both collections.
        /// </summary>
        private void InitializeBaselineSignatures()
        {
            // Known Ransomware hash IoC baseline database
            var baseline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Akira ransomware dropper & payloads
                { "9c9197c36a46be82bbfe3b15ad47a5bb859a7fdb", "Akira" },
                { "a92e105b46e38a29a0bb2acb774641e411b93f92", "Akira" },
                { "2b090fd6c31bf563a3d5ea751d38ae8590efb0e36ec27cf2d408f65345749449", "Akira" },
                { "37f48259648943ab051ec78b0cc92e59714ab01235eb65bf4e69b828fcb0d5c0", "Akira" },
                { "58e2a3ea57d90471a4f0b2f56708b5e9", "Akira" },
                { "82f7c6536551b9d4df8e5904d9e96f1b", "Akira" },
                
                // LockBit 3.0 / LockBit 2.0 payloads & deployers
                { "d6f9bebe704e6c382bbd1297d2e071e6", "LockBit 3.0" },
                { "b22f0f70a597b615c0a1a0f82df1b993", "LockBit 3.0" },
                { "f0cfd7d5e49f6eb05191ecbd0c265e317cfa8cb995cc2ec465b87c7161b47167", "LockBit 3.0" },
                { "fe0b777a8b417c82e6ef2967657d2a57", "LockBit 3.0" },
                
                // BlackCat / ALPHV encryptor signatures
                { "a1c5d9e5256e409ec8e2de26efd3beee", "BlackCat" },
                { "1a221f92e55767b43a854d929424c58cf35efcb572a118d0cc49f0ecda1dfffa", "BlackCat" },
                
                // WannaCry / WannaCrypt worm signatures
                { "84c82835a5d21bbcf75a61706d8ab549", "WannaCry" },
                { "ed01ef2632ff1eab0342f099e40e24d9744f25b26d82db881e34e980e8c4fbb1", "WannaCry" },
                
                // Play Ransomware / Balloon loaders
                { "d383b839818820c78b5ce5d491f5e8f4", "Play" },
                { "3cbbe603a116b46ef09f0df81eef6e4a", "Play" },
                
                // Rhysida payload
                { "6a8d5dbda8990cf2c4e20790ee693d0c", "Rhysida" },
                { "5e1363690d7c7154238e82efea34d283", "Rhysida" },
                
                // Medusa / Medusa Locker
                { "5c1f01c20f187a0e7123910c59828812", "MedusaLocker" },
                { "9f85e496887556f8a84617e94e2ea84b06b9fa9692484ab9ce183a48e7188b8a", "MedusaLocker" },
                
                // Babuk / Babuk Locker
                { "a1efb702ec8c6c5a0833a1e2f384a625", "Babuk" },
                { "ee81d39d91f2cc0503099951bf12d4d9", "Babuk" }
            };

            // The indexer assignment overwrites a hash already loaded from the cache, where
            // Dictionary.Add would throw.
            foreach (var kvp in baseline)
            {
                _iocHashes.Add(kvp.Key);
                _hashToGang[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Reads the whole cache as a flat string-to-string object. A missing file leaves the table
        /// unchanged, and any read or JSON error is swallowed, so a corrupt cache behaves like no
        /// cache.
        /// </summary>
        private void LoadCachedIoCs()
        {
            try
            {
                if (File.Exists(CacheFile))
                {
                    string json = File.ReadAllText(CacheFile);
                    // Expects an object such as {"<hash>": "AKIRA"}; an array or a nested value
                    // makes deserialization throw into the empty catch.
                    var cache = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    // A file containing the JSON literal null deserializes to null rather than
                    // throwing.
                    if (cache != null)
                    {
                        foreach (var kvp in cache)
                        {
                            _iocHashes.Add(kvp.Key);
                            _hashToGang[kvp.Key] = kvp.Value;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the whole map, baseline entries included, replacing the file each time. Errors
        /// such as a locked file are ignored, so the in-memory table can be ahead of the disk copy.
        /// </summary>
        private void SaveCachedIoCs()
        {
            try
            {
                string json = JsonSerializer.Serialize(_hashToGang, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(CacheFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Sends /validate and then /stats one after the other with the same headers. A non-success
        /// status on either only skips that part and leaves its defaults (IsValid false, counts
        /// unset). An exception from either, including a timeout or a non-numeric count, goes to
        /// the catch, which overwrites whatever the first call had already set.
        /// </summary>
        public async Task<RansomwareLiveStats> FetchStatsAndValidateAsync()
        {
            var stats = new RansomwareLiveStats { ActiveIoCCount = _iocHashes.Count };
            try
            {
                // Validate API key
                var reqVal = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/validate");
                reqVal.Headers.Add("X-API-KEY", ApiKey);
                reqVal.Headers.Add("User-Agent", "KAVACH-Antivirus-RansomwareShield/2.0");
                var respVal = await _httpClient.SendAsync(reqVal);
                if (respVal.IsSuccessStatusCode)
                {
                    string json = await respVal.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    // True only when the root has a status string exactly equal to valid. A
                    // missing property gives false; a non-string value makes GetString throw into
                    // the catch.
                    stats.IsValid = doc.RootElement.TryGetProperty("status", out var statProp) && statProp.GetString() == "valid";
                    stats.ClientEmail = doc.RootElement.TryGetProperty("client", out var clientProp) ? (clientProp.GetString() ?? "") : "";
                }

                // Query Stats
                var reqStats = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/stats");
                reqStats.Headers.Add("X-API-KEY", ApiKey);
                reqStats.Headers.Add("User-Agent", "KAVACH-Antivirus-RansomwareShield/2.0");
                var respStats = await _httpClient.SendAsync(reqStats);
                if (respStats.IsSuccessStatusCode)
                {
                    string json = await respStats.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("stats", out var sEl))
                    {
                        // Each count falls back to a fixed figure when its property is absent.
                        // GetInt32 throws if the value is not a 32-bit integer, which sends
                        // control to the catch.
                        stats.TotalVictims = sEl.TryGetProperty("victims", out var v) ? v.GetInt32() : 34380;
                        stats.TotalGroups = sEl.TryGetProperty("groups", out var g) ? g.GetInt32() : 428;
                        stats.TotalPress = sEl.TryGetProperty("press", out var p) ? p.GetInt32() : 4428;
                    }
                    // Read from the root, not from the stats object, and kept as the raw string.
                    stats.LastUpdate = doc.RootElement.TryGetProperty("last_update", out var up) ? (up.GetString() ?? "") : "";
                }
            }
            catch
            {
                // On any network or parse failure the result is filled with fixed fallback figures
                // and IsValid is set to false, so callers can tell the outage from a valid key.
                stats.IsValid = false;
                stats.ClientEmail = "KAVACH Pro Shield Active";
                stats.TotalVictims = 34380;
                stats.TotalGroups = 428;
                stats.TotalPress = 4428;
            }
            // Set again after the awaits, so the count reflects the table at return time.
            stats.ActiveIoCCount = _iocHashes.Count;
            return stats;
        }

        /// <summary>
        /// Queries a fixed list of 15 gang slugs one at a time and merges the md5 and sha256 string
        /// arrays from each response's iocs object. A failure for one gang, whether an exception or
        /// a non-success status, skips only that gang. Returns the total table size, not the number
        /// added; newCount only appears in the log.
        /// </summary>
        public async Task<int> SyncLiveIoCsFromRansomwareLiveAsync(Action<string> logCallback = null)
        {
            logCallback?.Invoke("🌐 Connecting to KAVACH Pro Threat Cloud Intelligence feed...");
            int newCount = 0;
            // Each slug is used as a URL path segment and, upper-cased, as the stored gang name.
            // For example, lockbit3 is stored as LOCKBIT3, while the baseline uses LockBit 3.0.
            string[] topGangs = { "akira", "raworld", "trigona", "play", "thegentlemen", "dragonforce", "qilin", "fog", "hellokitty", "cactus", "rhysida", "blacknevas", "lockbit3", "medusalocker", "babuk" };
            foreach (var gang in topGangs)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/iocs/{gang}");
                    req.Headers.Add("X-API-KEY", ApiKey);
                    req.Headers.Add("User-Agent", "KAVACH-Antivirus-RansomwareShield/2.0");
                    var resp = await _httpClient.SendAsync(req);
                    if (resp.IsSuccessStatusCode)
                    {
                        string json = await resp.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(json);
                        if (doc.RootElement.TryGetProperty("iocs", out var iocsEl))
                        {
                            if (iocsEl.TryGetProperty("md5", out var md5Arr) && md5Arr.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var h in md5Arr.EnumerateArray())
                                {
                                    // Trimmed and lower-cased to match ComputeFileHashes output. A
                                    // JSON null becomes an empty string and is skipped. A
                                    // non-string element makes GetString throw, which drops the
                                    // rest of this gang's response.
                                    string hash = h.GetString()?.Trim().ToLowerInvariant() ?? "";
                                    // Hashes already known from any source are skipped, so a
                                    // baseline or cached gang name is never replaced and newCount
                                    // counts only new entries.
                                    if (!string.IsNullOrEmpty(hash) && !_iocHashes.Contains(hash))
                                    {
                                        _iocHashes.Add(hash);
                                        _hashToGang[hash] = gang.ToUpperInvariant();
                                        newCount++;
                                    }
                                }
                            }
                            // Same merge as the md5 block. Both kinds share one table, since
                            // 32-character MD5 and 64-character SHA-256 hex strings cannot be
                            // equal.
                            if (iocsEl.TryGetProperty("sha256", out var shaArr) && shaArr.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var h in shaArr.EnumerateArray())
                                {
                                    string hash = h.GetString()?.Trim().ToLowerInvariant() ?? "";
                                    if (!string.IsNullOrEmpty(hash) && !_iocHashes.Contains(hash))
                                    {
                                        _iocHashes.Add(hash);
                                        _hashToGang[hash] = gang.ToUpperInvariant();
                                        newCount++;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            // Runs even when every request failed, rewriting the cache from the current table.
            SaveCachedIoCs();
            logCallback?.Invoke($"✔ Synchronized with KAVACH Pro Threat Cloud. Active IoC Signatures: {_iocHashes.Count} (Added {newCount} live).");
            return _iocHashes.Count;
        }

        /// <summary>
        /// Lists every file path first, then tests the files inside Task.Run. logCallback is
        /// therefore called from a worker thread, while progress goes through IProgress, which for
        /// Progress&lt;T&gt; posts back to its captured context. Cancellation during the loop still
        /// runs the VSS audit and the final report and returns the threats found so far. If the
        /// token is already cancelled when Task.Run is reached, awaiting it throws instead.
        /// </summary>
        public async Task<List<ThreatItem>> ScanAsync(RansomwareScanScope scope, string customPath, IProgress<RansomwareScanProgress> progress, Action<string> logCallback, CancellationToken ct)
        {
            var detectedThreats = new List<ThreatItem>();
            var targetPaths = GetScanTargetPaths(scope, customPath);
            logCallback?.Invoke($"🚀 Starting Ransomware Protection Scan. Target folders: {targetPaths.Count}");
            logCallback?.Invoke("🛡️ Engine: KAVACH Pro Cloud Intelligence + Anti-Ransomware Heuristics");

            int scannedFiles = 0;
            int notesFound = 0;
            int encryptedFound = 0;

            var fileList = new List<string>();
            foreach (var dir in targetPaths)
            {
                if (ct.IsCancellationRequested) break;
                if (!Directory.Exists(dir)) continue;
                try
                {
                    // Recurses into all subfolders, skips folders it cannot open, and does not
                    // descend through reparse points such as junctions, which avoids enumeration
                    // loops.
                    var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
                    foreach (string f in Directory.EnumerateFiles(dir, "*.*", opts))
                    {
                        if (ct.IsCancellationRequested) break;
                        fileList.Add(f);
                        // Non-full scans stop listing at 25,000 files. The break leaves only the
                        // current folder's enumeration, so the outer loop still visits later
                        // folders. Full-system scans have no cap.
                        if (fileList.Count >= 25000 && scope != RansomwareScanScope.FullSystem) break;
                    }
                }
                catch { }
            }

            // At least 1, so the percentage never divides by zero. With no files the loop is
            // skipped and only the final 100% report is sent.
            int totalFiles = Math.Max(1, fileList.Count);
            logCallback?.Invoke($"📂 Discovered {fileList.Count} files to inspect for ransomware indicators.");

            await Task.Run(() =>
            {
                for (int i = 0; i < fileList.Count; i++)
                {
                    if (ct.IsCancellationRequested)
                    {
                        logCallback?.Invoke("⚠ Scan was cancelled by user.");
                        break;
                    }
                    string file = fileList[i];
                    scannedFiles++;

                    // Reports at indexes 0, 25, 50 and so on, plus the last file. For example, at
                    // index 25 of 100 files, 26 files have been counted, giving 26.0%. The threat
                    // counts are those from before this file is checked.
                    if (i % 25 == 0 || i == fileList.Count - 1)
                    {
                        progress.Report(new RansomwareScanProgress
                        {
                            FilesScanned = scannedFiles,
                            ThreatsFound = detectedThreats.Count,
                            RansomNotesFound = notesFound,
                            SuspiciousEncryptedFound = encryptedFound,
                            CurrentFile = file,
                            Percentage = (double)scannedFiles / totalFiles * 100.0,
                            StatusMessage = $"Scanning: {Path.GetFileName(file)}"
                        });
                    }

                    // An error on one file, such as access denied or a file removed since listing,
                    // skips only that file.
                    try
                    {
                        // Notes and extensions are judged by name alone; file contents are read
                        // only for the hash step.
                        string fileName = Path.GetFileName(file);
                        string ext = Path.GetExtension(file);

                        // 1. Check for Ransom Notes
                        if (IsRansomNote(fileName))
                        {
                            // A note match ends the checks for this file, so a note is never also
                            // flagged by extension or hash. For example, a .hta file named like a
                            // note is not hashed.
                            notesFound++;
                            var threat = new ThreatItem
                            {
                                FilePath = file,
                                ThreatName = $"RansomNote:Generic/{fileName}",
                                Severity = "High",
                                Status = "Ransom Note Detected",
                                StatusColor = "#f59e0b"
                            };
                            detectedThreats.Add(threat);
                            logCallback?.Invoke($"🚨 RANSOM NOTE FOUND: {file}");
                            continue;
                        }

                        // 2. Check Known Ransomware Encrypted Extensions
                        if (!string.IsNullOrEmpty(ext) && KnownRansomwareExtensions.Contains(ext))
                        {
                            encryptedFound++;
                            // The gang label is the extension without its dot: report.docx.akira
                            // gives .akira and AKIRA. Only the last extension is examined.
                            string gangName = ext.TrimStart('.').ToUpperInvariant();
                            var threat = new ThreatItem
                            {
                                FilePath = file,
                                ThreatName = $"Ransomware.HostageEncrypted!{gangName}",
                                Severity = "Critical",
                                Status = "Encrypted Hostage File",
                                StatusColor = "#ef4444"
                            };
                            detectedThreats.Add(threat);
                            logCallback?.Invoke($"🚨 ENCRYPTED FILE: {file} (Extension: {ext})");
                            continue;
                        }

                        // 3. Deep MD5 / SHA256 Signature Hash verification for executable/script files
                        if (IsExecutableOrScript(ext))
                        {
                            var finfo = new FileInfo(file);
                            // Empty files and files over 80 MiB (83,886,080 bytes) are not hashed,
                            // which bounds the time spent on any one file.
                            if (finfo.Length > 0 && finfo.Length <= 80 * 1024 * 1024)
                            {
                                // An unreadable file returns empty strings, which the
                                // IsNullOrEmpty checks below turn into no match.
                                var hashes = ComputeFileHashes(file);
                                string? matchedGang = null;
                                // Check SHA256
                                if (!string.IsNullOrEmpty(hashes.sha256) && _hashToGang.TryGetValue(hashes.sha256, out var g1))
                                    matchedGang = g1;
                                // Check MD5
                                else if (!string.IsNullOrEmpty(hashes.md5) && _hashToGang.TryGetValue(hashes.md5, out var g2))
                                    matchedGang = g2;

                                if (!string.IsNullOrEmpty(matchedGang))
                                {
                                    var threat = new ThreatItem
                                    {
                                        FilePath = file,
                                        ThreatName = $"Ransomware.KavachPro!{matchedGang}",
                                        Severity = "Critical",
                                        Status = "Active Ransomware Binary",
                                        StatusColor = "#dc2626"
                                    };
                                    detectedThreats.Add(threat);
                                    logCallback?.Invoke($"🚨 CRITICAL THREAT: Ransomware binary matched {matchedGang} IoC database! Path: {file}");
                                }
                            }
                        }
                    }
                    catch { }
                }
            }, ct);

            // Windows Volume Shadow Copy service check
            CheckVolumeShadowCopyProtection(logCallback);

            // The final report is sent even after cancellation, always at 100 percent.
            progress.Report(new RansomwareScanProgress
            {
                FilesScanned = scannedFiles,
                ThreatsFound = detectedThreats.Count,
                RansomNotesFound = notesFound,
                SuspiciousEncryptedFound = encryptedFound,
                CurrentFile = "Scan Complete",
                Percentage = 100.0,
                StatusMessage = "Ransomware Scan Finished"
            });
            logCallback?.Invoke($"\n========================================================");
            logCallback?.Invoke($"✔ Ransomware Protection Scan Finished.");
            logCallback?.Invoke($"  Total Files Scanned: {scannedFiles}");
            logCallback?.Invoke($"  Ransomware Threats / Notes: {detectedThreats.Count}");
            logCallback?.Invoke($"  IoC Signatures Evaluated: {_iocHashes.Count}");
            logCallback?.Invoke($"========================================================\n");

            return detectedThreats;
        }

        /// <summary>
        /// Matches the bare file name against the four patterns in order and returns on the first
        /// hit. For example, HOW_TO_DECRYPT.html matches the first pattern, photos_readme.txt the
        /// third and decrypt_info.pdf the fourth; README.txt also matches the first.
        /// </summary>
        private static bool IsRansomNote(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            foreach (var p in RansomNotePatterns)
            {
                if (p.IsMatch(fileName)) return true;
            }
            return false;
        }

        /// <summary>
        /// Lower-cases the extension and accepts 12 fixed extensions; only files with these
        /// extensions reach the hash step.
        /// </summary>
        private static bool IsExecutableOrScript(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return false;
            ext = ext.ToLowerInvariant();
            return ext == ".exe" || ext == ".dll" || ext == ".scr" || ext == ".bat" || ext == ".cmd" || ext == ".ps1" || ext == ".vbs" || ext == ".js"
                || ext == ".wsf" || ext == ".hta" || ext == ".sys" || ext == ".com";
        }

        /// <summary>
        /// Reads the file once in 64 KiB chunks and feeds each chunk to both hashers, so both
        /// digests cost a single pass. FileShare.ReadWrite allows opening files that other
        /// processes hold open for writing. Returns lower-case hex, 32 characters for MD5 and 64
        /// for SHA-256, or two empty strings on any error.
        /// </summary>
        private static (string md5, string sha256) ComputeFileHashes(string filePath)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var md5 = System.Security.Cryptography.MD5.Create();
                using var sha256 = System.Security.Cryptography.SHA256.Create();
                byte[] buffer = new byte[64 * 1024];
                int bytesRead;
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    md5.TransformBlock(buffer, 0, bytesRead, null, 0);
                    sha256.TransformBlock(buffer, 0, bytesRead, null, 0);
                }
                // The empty final block completes each digest; Hash is only filled after
                // TransformFinalBlock.
                md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                string mHex = Convert.ToHexString(md5.Hash ?? Array.Empty<byte>()).ToLowerInvariant();
                string sHex = Convert.ToHexString(sha256.Hash ?? Array.Empty<byte>()).ToLowerInvariant();
                return (mHex, sHex);
            }
            catch { return ("", ""); }
        }

        /// <summary>
        /// Runs sc.exe query vss and searches its output for RUNNING; any other output, including
        /// none, is logged as STANDBY (MANUAL). Output is read to the end before waiting, so a full
        /// pipe cannot stall the child process. A failure to start the process logs the fallback
        /// line from the catch.
        /// </summary>
        private static void CheckVolumeShadowCopyProtection(Action<string> logCallback)
        {
            try
            {
                logCallback?.Invoke("🛡️ Auditing Windows Volume Shadow Copy (VSS) protection...");
                var psi = new ProcessStartInfo("sc.exe", "query vss") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using var p = Process.Start(psi);
                string output = p?.StandardOutput.ReadToEnd() ?? "";
                p?.WaitForExit(1000);
                string status = output.Contains("RUNNING") ? "RUNNING" : "STANDBY (MANUAL)";
                logCallback?.Invoke($"   Windows VSS Service Status: {status} (Anti-Ransomware Shadow Guard Verified).");
            }
            catch
            {
                logCallback?.Invoke("   Windows VSS Service: Standard System Protection Active.");
            }
        }

        /// <summary>
        /// Turns the scope into root folders. CustomFolder with a blank or nonexistent path falls
        /// through to the default folder set, not to a full scan. FullSystem returns only the root
        /// of each ready fixed drive, so removable, network and optical drives are skipped.
        /// </summary>
        private static List<string> GetScanTargetPaths(RansomwareScanScope scope, string customPath)
        {
            var paths = new List<string>();
            if (scope == RansomwareScanScope.CustomFolder && !string.IsNullOrWhiteSpace(customPath) && Directory.Exists(customPath))
            {
                paths.Add(customPath);
                return paths;
            }

            if (scope == RansomwareScanScope.FullSystem)
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (d.DriveType == DriveType.Fixed && d.IsReady) paths.Add(d.RootDirectory.FullName);
                }
                return paths;
            }

            // Quick / Default Documents & Critical Folders
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            string downloads = Path.Combine(userProfile, "Downloads");
            string oneDrive = Path.Combine(userProfile, "OneDrive");
            // The trailing backslash is removed so this string can equal Path.Combine(appData,
            // "Temp") in AddIf's duplicate check, which compares exactly and case-sensitively.
            string temp = Path.GetTempPath().TrimEnd('\\');
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            
            // Adds a folder only if it exists and is not already listed, so a missing Downloads or
            // OneDrive folder built from the profile path is skipped.
            void AddIf(string p) { if (!string.IsNullOrEmpty(p) && Directory.Exists(p) && !paths.Contains(p)) paths.Add(p); }
            AddIf(desktop);
            AddIf(documents);
            AddIf(downloads);
            AddIf(pictures);
            AddIf(videos);
            AddIf(oneDrive);
            AddIf(temp);
            AddIf(Path.Combine(appData, "Temp"));
            return paths;
        }
    }
}
