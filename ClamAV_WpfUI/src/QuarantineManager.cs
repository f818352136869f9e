/*
 * Moves flagged files into a vault, repairs, deletes or allow-lists them, and keeps JSON indexes
 * of vault entries and exclusions. The vault directory is chosen afresh on each call by probing
 * candidate folders for write access. Reads merge the index files of every candidate folder, so
 * entries written under an earlier choice stay visible. Quarantine encodes the file bytes into
 * <Id>.qf in the chosen folder and deletes the original, and restore reverses that and then purges
 * the entry from each folder's index. The action methods update the passed ThreatItem's status
 * fields and report through an out message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using Wpf.Ui.Controls;

namespace ClamAV_WpfUI;

/// <summary>
/// Holds no state of its own: every path is recomputed per call, so a change in folder permissions
/// between calls can send reads and writes to different directories.
/// </summary>
public static class QuarantineManager
{
    /// <summary>
    /// Proves writability by creating the directory if needed, then writing and deleting a uniquely
    /// named temp file; any exception along the way, including from creating the directory, yields
    /// false.
    /// </summary>
    private static bool HasWriteAccess(string dirPath)
    {
        try
        {
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            string tempFile = Path.Combine(dirPath, $"__perm_test_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(tempFile, "test");
            File.Delete(tempFile);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first candidate that passes HasWriteAccess, in order: the app's own quarantine
    /// folder, the fixed local install folder, the machine-wide data folder, then the per-user
    /// local data folder. The first two must already exist, because the Directory.Exists check runs
    /// before the probe, which would otherwise create them; the machine-wide folder may be created
    /// by the probe itself. The per-user folder is returned without a write test, even when
    /// creating it fails.
    /// </summary>
    public static string GetQuarantineDirectory()
    {
        // 1. App Executable directory quarantine (portable production default)
        string appDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quarantine");
        if (Directory.Exists(appDir) && HasWriteAccess(appDir))
        {
            return appDir;
        }

        // 2. Local environment custom install path
        string localDir = @"D:\software\antivirus\clamav-main\build\install\quarantine";
        if (Directory.Exists(localDir) && HasWriteAccess(localDir))
        {
            return localDir;
        }

        // 3. System Common Application Data (ProgramData)
        string commonData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KavachPro", "Quarantine");
        if (HasWriteAccess(commonData))
        {
            return commonData;
        }

        // 4. Local Application Data (fallback for standard user permission restrictions)
        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KavachPro", "Quarantine");
        try
        {
            if (!Directory.Exists(appData)) Directory.CreateDirectory(appData);
        }
        catch { }
        return appData;
    }

    /// <summary>
    /// Both index paths follow the directory choice made at call time, so they can point to
    /// different folders on different calls.
    /// </summary>
    public static string GetIndexFile()
    {
        return Path.Combine(GetQuarantineDirectory(), "quarantine.json");
    }

    public static string GetExclusionsFile()
    {
        return Path.Combine(GetQuarantineDirectory(), "exclusions.json");
    }

    /// <summary>
    /// Merges the index of every candidate folder into one list keyed by Id, ignoring case. Folders
    /// are read in array order and a later file overwrites an earlier entry with the same Id, so a
    /// later folder's copy wins. The active directory appears first and again under its own
    /// candidate name; reading it twice only writes the same keys again.
    /// </summary>
    public static List<QuarantineRecord> GetQuarantinedItems()
    {
        var merged = new Dictionary<string, QuarantineRecord>(StringComparer.OrdinalIgnoreCase);

        var dirs = new[]
        {
            GetQuarantineDirectory(),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quarantine"),
            @"D:\software\antivirus\clamav-main\build\install\quarantine",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KavachPro", "Quarantine"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KavachPro", "Quarantine")
        };

        foreach (var dir in dirs)
        {
            LoadFromDir(dir, merged);
        }

        // Newest quarantine time first.
        return merged.Values.OrderByDescending(r => r.QuarantinedAt).ToList();
    }

    /// <summary>
    /// Adds this folder's index entries to dict in place. A missing folder or index file adds
    /// nothing, and a read or parse error is swallowed, so an unreadable index simply contributes
    /// nothing.
    /// </summary>
    private static void LoadFromDir(string dir, Dictionary<string, QuarantineRecord> dict)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
        string file = Path.Combine(dir, "quarantine.json");
        if (!File.Exists(file)) return;

        try
        {
            var json = File.ReadAllText(file);
            var items = JsonSerializer.Deserialize<List<QuarantineRecord>>(json);
            if (items != null)
            {
                foreach (var item in items)
                {
                    // The fresh Id is not written back here, so it differs on each load unless the
                    // merged list is later saved.
                    if (string.IsNullOrWhiteSpace(item.Id))
                    {
                        item.Id = Guid.NewGuid().ToString("N");
                    }
                    // When the recorded vault path no longer exists, look for <Id>.qf beside this
                    // index and repoint the entry if it is there; otherwise the recorded path is
                    // kept as is.
                    if (!File.Exists(item.QuarantinePath))
                    {
                        string expected = Path.Combine(dir, item.Id + ".qf");
                        if (File.Exists(expected))
                        {
                            item.QuarantinePath = expected;
                        }
                    }
                    // Indexer assignment rather than Add, so a duplicate Id within or across files
                    // replaces the earlier entry instead of throwing.
                    dict[item.Id] = item;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Replaces the active directory's index with the full list. It also mirrors the same JSON into
    /// the fixed local install folder when that folder exists and is not already the active one.
    /// Errors from either write are swallowed, so the caller gets no signal about what was saved.
    /// </summary>
    public static void SaveQuarantinedItems(List<QuarantineRecord> items)
    {
        try
        {
            string dir = GetQuarantineDirectory();
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "quarantine.json");
            var json = JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(file, json);

            string localDir = @"D:\software\antivirus\clamav-main\build\install\quarantine";
            // The comparison is on the raw strings ignoring case, so the same folder written with
            // a different separator style counts as different and receives a second write of the
            // same file.
            if (Directory.Exists(localDir) && !string.Equals(dir, localDir, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string localFile = Path.Combine(localDir, "quarantine.json");
                    File.WriteAllText(localFile, json);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads only the active directory's exclusions file; a missing file, a read or parse error, or
    /// JSON null all yield an empty list.
    /// </summary>
    public static List<ExclusionRecord> GetExclusions()
    {
        try
        {
            var file = GetExclusionsFile();
            if (File.Exists(file))
            {
                var json = File.ReadAllText(file);
                return JsonSerializer.Deserialize<List<ExclusionRecord>>(json) ?? new List<ExclusionRecord>();
            }
        }
        catch { }
        return new List<ExclusionRecord>();
    }

    public static void SaveExclusions(List<ExclusionRecord> items)
    {
        try
        {
            // Overwrites the whole file with items, creating the folder if needed; errors are
            // swallowed.
            var file = GetExclusionsFile();
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var json = JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(file, json);
        }
        catch { }
    }

    /// <summary>
    /// Needs item.Id and item.FilePath; the vault file name comes from item.Id. A file already gone
    /// from disk is reported as success and marked quarantined, with no index entry written.
    /// </summary>
    public static bool QuarantineFile(ThreatItem item, out string message)
    {
        try
        {
            if (!File.Exists(item.FilePath))
            {
                message = "File does not exist on disk (may have already been moved or cleaned).";
                item.Status = "✔ Quarantined (Removed)";
                item.StatusColor = "#d97706"; // Amber
                item.IsHandled = true;
                item.ActionTaken = "Quarantined";
                return true;
            }

            string qDir = GetQuarantineDirectory();
            // The .qf sits directly in the active directory, which is where LoadFromDir and
            // RestoreQuarantined look for <Id>.qf when the recorded path is missing.
            string qFile = Path.Combine(qDir, item.Id + ".qf");

            // Read original data
            byte[] data = File.ReadAllBytes(item.FilePath);

            // Obfuscate using XOR and write into .qf
            for (int i = 0; i < data.Length; i++)
            {
                // XOR with one fixed byte is its own inverse, so RestoreQuarantined recovers the
                // bytes by applying the same key a second time.
                data[i] ^= XorKey;
            }
            // Written before the original is deleted, so an interruption between the two leaves
            // both copies on disk rather than neither.
            File.WriteAllBytes(qFile, data);

            // The size must be read here while the original still exists; after the delete below,
            // FileInfo.Length would throw FileNotFoundException.
            long fileSize = new FileInfo(item.FilePath).Length;

            // Delete original file
            try
            {
                // Clears read-only so Delete does not fail on such files. If deletion still fails,
                // the .qf is removed again and the quarantine fails, as the threat is still on disk.
                File.SetAttributes(item.FilePath, FileAttributes.Normal);
                File.Delete(item.FilePath);
            }
            catch
            {
                // The rethrow lands in the outer catch, turning the failure into a false result
                // carrying the delete error's text.
                File.Delete(qFile);
                throw;
            }

            // Update index
            var records = GetQuarantinedItems();
            // Drops any older entry with the same Id or the same original path, so quarantining
            // one file again leaves a single record.
            records.RemoveAll(q => string.Equals(q.Id, item.Id, StringComparison.OrdinalIgnoreCase) || 
                                   string.Equals(q.OriginalPath, item.FilePath, StringComparison.OrdinalIgnoreCase));
            records.Add(new QuarantineRecord
            {
                Id = item.Id,
                OriginalPath = item.FilePath,
                ThreatName = item.ThreatName,
                QuarantinePath = qFile,
                QuarantinedAt = DateTime.Now,
                FileSize = fileSize,
                Status = "QUARANTINED"
            });
            // SaveQuarantinedItems swallows its own errors, so this step never changes the
            // returned result.
            SaveQuarantinedItems(records);

            item.Status = "✔ Quarantined";
            item.StatusColor = "#d97706";
            item.IsHandled = true;
            item.ActionTaken = "Quarantined";
            message = "File successfully neutralized and moved to Quarantine Vault.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Quarantine failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Keeps a backup under backup\&lt;Id&gt;_&lt;name&gt;.bak, then overwrites the file in place.
    /// A failed backup fails the repair and leaves the file untouched.
    /// </summary>
    public static bool RepairFile(ThreatItem item, out string message)
    {
        try
        {
            if (!File.Exists(item.FilePath))
            {
                message = "File does not exist on disk.";
                return false;
            }

            // Backup first
            string backupDir = Path.Combine(GetQuarantineDirectory(), "backup");
            if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);
            // For Id abc and C:\data\run.exe the backup is backup\abc_run.exe.bak under the active
            // directory; an existing backup of that name is overwritten.
            string backupFile = Path.Combine(backupDir, item.Id + "_" + Path.GetFileName(item.FilePath) + ".bak");
            try
            {
                File.Copy(item.FilePath, backupFile, true);
            }
            catch (Exception ex)
            {
                message = "Repair failed: no backup could be made, so the file was left unchanged. " + ex.Message;
                return false;
            }

            // Lowercased, so .BAT and .bat take the same branch.
            string ext = Path.GetExtension(item.FilePath).ToLowerInvariant();
            byte[] data = File.ReadAllBytes(item.FilePath);

            // Disinfect: For text and script files, replace the contents.
            // For binaries, zero out the header bytes.
            if (ext == ".txt" || ext == ".bat" || ext == ".cmd" || ext == ".ps1" || ext == ".vbs" || ext == ".js")
            {
                // Replace with clean safe script contents
                string sanitized = $"# [KAVACH Pro Disinfected]\n# Original Threat: {item.ThreatName}\n# Sanitized on: {DateTime.Now:u}\n";
                // Text and script files are replaced entirely, so their previous contents survive
                // only in the backup made above.
                File.WriteAllText(item.FilePath, sanitized);
            }
            else
            {
                // Overwrite magic bytes / headers to neutralize binary threat
                if (data.Length > 0)
                {
                    // Read-only is cleared before the write and set again after it, so the altered
                    // binary is left read-only.
                    File.SetAttributes(item.FilePath, FileAttributes.Normal);
                    // Zero-out the first 128 bytes
                    int clearCount = Math.Min(data.Length, 128);
                    // For a 50-byte file clearCount is 50 and every byte is zeroed; for a
                    // 4096-byte file bytes 128 onward keep their values.
                    for (int i = 0; i < clearCount; i++)
                    {
                        data[i] = 0x00;
                    }
                    File.WriteAllBytes(item.FilePath, data);
                    File.SetAttributes(item.FilePath, FileAttributes.ReadOnly);
                }
            }

            // Also reached for an empty binary, which is left unchanged but still marked repaired.
            item.Status = "✔ Repaired & Disinfected";
            item.StatusColor = "#16a34a"; // Green
            item.IsHandled = true;
            item.ActionTaken = "Repaired";

            message = "Infected payload disinfected and neutralized. Safe backup created.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Repair failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Adds item.FilePath to the exclusions once, matching paths ignoring case; an already listed
    /// path leaves the file as it is. The status is set to excluded either way, and the flagged
    /// file itself is neither moved nor changed.
    /// </summary>
    public static bool ExcludeFile(ThreatItem item, out string message)
    {
        try
        {
            var exclusions = GetExclusions();
            if (!exclusions.Any(e => e.Path.Equals(item.FilePath, StringComparison.OrdinalIgnoreCase)))
            {
                exclusions.Add(new ExclusionRecord
                {
                    Path = item.FilePath,
                    ThreatName = item.ThreatName,
                    AddedAt = DateTime.Now
                });
                SaveExclusions(exclusions);
            }

            item.Status = "⚪ Excluded (Allowed)";
            item.StatusColor = "#64748b"; // Slate
            item.IsHandled = true;
            item.ActionTaken = "Excluded";

            message = "File added to Antivirus Exclusion Whitelist.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Exclude failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A file already absent counts as a successful delete. When the direct delete fails, the file
    /// is moved to a uniquely named temp file and deleted there; if that also fails, the message
    /// carries the first error, not the fallback's.
    /// </summary>
    public static bool DeleteFile(ThreatItem item, out string message)
    {
        try
        {
            if (File.Exists(item.FilePath))
            {
                try
                {
                    File.SetAttributes(item.FilePath, FileAttributes.Normal);
                    File.Delete(item.FilePath);
                }
                catch (Exception ex)
                {
                    // Try moving to temp and deleting there if locked
                    try
                    {
                        string tempPath = Path.Combine(Path.GetTempPath(), $"del_{Guid.NewGuid():N}.tmp");
                        File.Move(item.FilePath, tempPath);
                        File.Delete(tempPath);
                    }
                    catch
                    {
                        message = "Cannot delete file: " + ex.Message;
                        return false;
                    }
                }
            }

            item.Status = "🗑 Deleted";
            item.StatusColor = "#6b7280"; // Gray
            item.IsHandled = true;
            item.ActionTaken = "Deleted";
            message = "Infected file permanently deleted from system.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Delete failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The single key shared by quarantine encoding and restore decoding; changing it makes
    /// existing .qf files restore to different bytes.
    /// </summary>
    private static readonly byte XorKey = 0x5A;

    /// <summary>
    /// Decodes the vault file back to rec.OriginalPath, overwriting any file now at that path, then
    /// removes the vault file and every index entry matching rec. The record's own vault path is
    /// tried first, then &lt;Id&gt;.qf in each candidate folder in order.
    /// </summary>
    public static bool RestoreQuarantined(QuarantineRecord rec, out string message)
    {
        try
        {
            string qFile = rec.QuarantinePath;
            
            // 1. Resolve physical quarantine file on disk
            if (!File.Exists(qFile))
            {
                string[] searchDirs = new[]
                {
                    GetQuarantineDirectory(),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quarantine"),
                    @"D:\software\antivirus\clamav-main\build\install\quarantine",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KavachPro", "Quarantine"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KavachPro", "Quarantine")
                };

                bool found = false;
                foreach (var dir in searchDirs)
                {
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                    string candidate = Path.Combine(dir, rec.Id + ".qf");
                    if (File.Exists(candidate))
                    {
                        qFile = candidate;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    message = "Quarantine archive file (.qf) not found on disk.";
                    return false;
                }
            }

            // 2. Ensure original directory exists
            string originalDir = Path.GetDirectoryName(rec.OriginalPath) ?? "";
            // Recreates the original folder chain if it no longer exists, so the write below can
            // succeed.
            if (!string.IsNullOrEmpty(originalDir) && !Directory.Exists(originalDir))
            {
                Directory.CreateDirectory(originalDir);
            }

            // 3. Read and decrypt
            byte[] data = File.ReadAllBytes(qFile);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= XorKey;
            }

            // 4. Write back to original location
            File.WriteAllBytes(rec.OriginalPath, data);

            // 5. Delete from quarantine (handle potential read-only attributes)
            try 
            { 
                // A failure here is ignored because the restore has already succeeded, and
                // PermanentlyDeleteQuarantined below tries the same deletion again.
                File.SetAttributes(qFile, FileAttributes.Normal);
                File.Delete(qFile); 
            } 
            catch { }

            // 6. Remove from unified register across ALL registries
            var allRegs = GetQuarantinedItems();
            // An entry matches when any non-empty field of rec equals the entry's field ignoring
            // case, so a record with no Id is still removed by its paths.
            allRegs.RemoveAll(q =>
                (!string.IsNullOrEmpty(rec.Id) && string.Equals(q.Id, rec.Id, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(rec.QuarantinePath) && string.Equals(q.QuarantinePath, rec.QuarantinePath, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(rec.OriginalPath) && string.Equals(q.OriginalPath, rec.OriginalPath, StringComparison.OrdinalIgnoreCase))
            );

            // Rewrites only the active and fixed local indexes, and copies the surviving entries
            // gathered from the other folders into them.
            SaveQuarantinedItems(allRegs);
            // Other directories' index files drop their copies too, so GetQuarantinedItems cannot
            // bring the restored entry back.
            PermanentlyDeleteQuarantined(rec, out _);

            message = "File successfully restored to:\n" + rec.OriginalPath;
            return true;
        }
        catch (Exception ex)
        {
            message = "Restore failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Removes every trace of rec: the vault file at its recorded path, any &lt;Id&gt;.qf in each
    /// candidate folder, matching entries in each folder's own index, and finally the matching
    /// entries in the merged list saved to the active index. Each file step swallows its errors, so
    /// success is reported unless building the paths or the merged list throws.
    /// </summary>
    public static bool PermanentlyDeleteQuarantined(QuarantineRecord rec, out string message)
    {
        try
        {
            // Delete physical .qf file
            if (!string.IsNullOrWhiteSpace(rec.QuarantinePath) && File.Exists(rec.QuarantinePath))
            {
                try
                {
                    File.SetAttributes(rec.QuarantinePath, FileAttributes.Normal);
                    File.Delete(rec.QuarantinePath);
                }
                catch { }
            }

            // Scan ALL possible directories, delete physical files, and remove from their individual index files
            var dirs = new[]
            {
                GetQuarantineDirectory(),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quarantine"),
                @"D:\software\antivirus\clamav-main\build\install\quarantine",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KavachPro", "Quarantine"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KavachPro", "Quarantine")
            };

            foreach (var dir in dirs)
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;

                // Delete physical file
                string target = Path.Combine(dir, rec.Id + ".qf");
                if (File.Exists(target))
                {
                    try
                    {
                        File.SetAttributes(target, FileAttributes.Normal);
                        File.Delete(target);
                    }
                    catch { }
                }

                // Remove from local JSON config file inside this folder
                string indexPath = Path.Combine(dir, "quarantine.json");
                if (File.Exists(indexPath))
                {
                    try
                    {
                        string json = File.ReadAllText(indexPath);
                        var list = JsonSerializer.Deserialize<List<QuarantineRecord>>(json);
                        if (list != null)
                        {
                            int removed = list.RemoveAll(q =>
                                (!string.IsNullOrEmpty(rec.Id) && string.Equals(q.Id, rec.Id, StringComparison.OrdinalIgnoreCase)) ||
                                (!string.IsNullOrEmpty(rec.QuarantinePath) && string.Equals(q.QuarantinePath, rec.QuarantinePath, StringComparison.OrdinalIgnoreCase)) ||
                                (!string.IsNullOrEmpty(rec.OriginalPath) && string.Equals(q.OriginalPath, rec.OriginalPath, StringComparison.OrdinalIgnoreCase))
                            );
                            // The index is rewritten only when something matched, so folders with
                            // no match keep their files untouched.
                            if (removed > 0)
                            {
                                File.WriteAllText(indexPath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
                            }
                        }
                    }
                    catch { }
                }
            }

            // Final unified save
            var allRegs = GetQuarantinedItems();
            // Uses the same match rule on the merged list, which also catches entries from a
            // folder whose own rewrite above failed, and the result replaces the active index.
            allRegs.RemoveAll(q =>
                (!string.IsNullOrEmpty(rec.Id) && string.Equals(q.Id, rec.Id, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(rec.QuarantinePath) && string.Equals(q.QuarantinePath, rec.QuarantinePath, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(rec.OriginalPath) && string.Equals(q.OriginalPath, rec.OriginalPath, StringComparison.OrdinalIgnoreCase))
            );

            SaveQuarantinedItems(allRegs);

            message = "Quarantined threat permanently purged.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Delete failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Drops every exclusion whose path equals the given one ignoring case and rewrites the file
    /// even when nothing matched; false comes only from an exception escaping the read or the
    /// match.
    /// </summary>
    public static bool RemoveExclusion(string path)
    {
        try
        {
            var exclusions = GetExclusions();
            exclusions.RemoveAll(e => e.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            SaveExclusions(exclusions);
            return true;
        }
        catch { return false; }
    }
}
