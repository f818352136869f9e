/*
 * Exercises QuarantineManager's actions on ThreatItem files: quarantine then restore, purge,
 * repair, exclusion and delete, plus each action's branch for a file that is not on disk.
 * NewThreat writes every sample into its own new folder, so tests never share a file, and Record
 * finds a quarantine entry by the item's Id. Archives land as Id plus ".qf" in
 * TestEnvironment.QuarantineDir, which is also linked beside the test binaries. The tests check
 * the manager's results, its messages, the files on disk and the item's Status, CanAct and
 * ActionTaken values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClamAV_WpfUI;
using Xunit;

namespace KavachPro.Tests
{
    public class QuarantineTests
    {
        /// <summary>
        /// Default content of each sample; the quarantine test compares its length and bytes with
        /// the stored and the restored copies.
        /// </summary>
        private static readonly byte[] Payload = { 0x4D, 0x5A, 0x90, 0x00, 0x03, 0x5A, 0xFF, 0x10 };

        private static ThreatItem NewThreat(string fileName, byte[]? content = null)
        {
            string path = Path.Combine(TestEnvironment.NewFolder(), fileName);
            File.WriteAllBytes(path, content ?? Payload);
            return new ThreatItem { FilePath = path, ThreatName = "Win.Test.EICAR_HDB-1", Severity = "High", Status = "Active Threat" };
        }

        /// <summary>
        /// Returns null once the record is gone, which is how restore and purge are shown to drop
        /// it.
        /// </summary>
        private static QuarantineRecord? Record(string id) => QuarantineManager.GetQuarantinedItems().FirstOrDefault(r => r.Id == id);

        [Fact]
        public void QuarantineEncodesFileListsItAndRestoreBringsSameBytesBack()
        {
            var item = NewThreat("invoice.exe");
            var changed = new List<string?>();
            // Records each property name raised, so the test can confirm Status and CanAct
            // notifications were sent.
            item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            Assert.True(QuarantineManager.QuarantineFile(item, out string message));

            Assert.Equal("File successfully neutralized and moved to Quarantine Vault.", message);
            Assert.False(File.Exists(item.FilePath));
            string qFile = Path.Combine(TestEnvironment.QuarantineDir, item.Id + ".qf");
            byte[] stored = File.ReadAllBytes(qFile);
            Assert.Equal(Payload.Length, stored.Length);
            // Same length but different bytes means the archive holds transformed content, which
            // restore must turn back byte for byte.
            Assert.NotEqual(Payload, stored);
            var record = Record(item.Id);
            Assert.NotNull(record);
            Assert.Equal("invoice.exe", record!.FileName);
            Assert.Equal(item.FilePath, record.OriginalPath);
            // Once quarantined, the item no longer offers further actions.
            Assert.False(item.CanAct);
            Assert.Contains("Status", changed);
            Assert.Contains("CanAct", changed);

            Assert.True(QuarantineManager.RestoreQuarantined(record, out _));

            Assert.Equal(Payload, File.ReadAllBytes(item.FilePath));
            Assert.False(File.Exists(qFile));
            Assert.Null(Record(item.Id));
        }

        [Fact]
        public void PurgeRemovesArchiveAndRecord()
        {
            var item = NewThreat("dropper.dll");
            QuarantineManager.QuarantineFile(item, out _);
            var record = Record(item.Id)!;

            Assert.True(QuarantineManager.PermanentlyDeleteQuarantined(record, out string message));

            Assert.Equal("Quarantined threat permanently purged.", message);
            Assert.False(File.Exists(record.QuarantinePath));
            Assert.Null(Record(item.Id));
            // With the .qf file already purged, restore fails with the missing-archive message
            // instead of recreating the file.
            Assert.False(QuarantineManager.RestoreQuarantined(record, out string restoreMessage));
            Assert.Equal("Quarantine archive file (.qf) not found on disk.", restoreMessage);
        }

        [Fact]
        public void RepairSanitizesScriptsAndZeroesBinaryHeadersKeepingBackups()
        {
            var script = NewThreat("payload.bat", System.Text.Encoding.UTF8.GetBytes("del /s /q C:\\*"));
            var binary = NewThreat("tool.bin", Enumerable.Repeat((byte)0xAB, 200).ToArray());

            Assert.True(QuarantineManager.RepairFile(script, out string message));
            Assert.True(QuarantineManager.RepairFile(binary, out _));

            Assert.Equal("Infected payload disinfected and neutralized. Safe backup created.", message);
            Assert.StartsWith("# [KAVACH Pro Disinfected]", File.ReadAllText(script.FilePath));
            byte[] repaired = File.ReadAllBytes(binary.FilePath);
            // Of the 200 bytes, the first 128 are zeroed and the other 72 keep their 0xAB value.
            Assert.All(repaired.Take(128), b => Assert.Equal(0, b));
            Assert.All(repaired.Skip(128), b => Assert.Equal(0xAB, b));
            // The backup is named after the item Id and the original file name and holds the
            // script text as it was before repair.
            string backup = Path.Combine(TestEnvironment.QuarantineDir, "backup", script.Id + "_payload.bat.bak");
            Assert.Equal("del /s /q C:\\*", File.ReadAllText(backup));
            Assert.Equal("Repaired", binary.ActionTaken);
        }

        [Fact]
        public void ExcludeAddsToWhitelistOnceAndRemoveDropsIt()
        {
            var item = NewThreat("keygen.exe");

            Assert.True(QuarantineManager.ExcludeFile(item, out string message));
            // A second exclusion of the same path must not add a duplicate, as Assert.Single shows
            // below.
            QuarantineManager.ExcludeFile(item, out _);

            Assert.Equal("File added to Antivirus Exclusion Whitelist.", message);
            Assert.Single(QuarantineManager.GetExclusions(), e => e.Path == item.FilePath);
            Assert.True(File.Exists(item.FilePath));

            // The upper-cased path still matches, so removal compares paths without regard to
            // case.
            Assert.True(QuarantineManager.RemoveExclusion(item.FilePath.ToUpperInvariant()));
            Assert.DoesNotContain(QuarantineManager.GetExclusions(), e => e.Path == item.FilePath);
        }

        [Fact]
        public void DeleteRemovesFile()
        {
            var item = NewThreat("worm.vbs");

            Assert.True(QuarantineManager.DeleteFile(item, out string message));

            Assert.Equal("Infected file permanently deleted from system.", message);
            Assert.False(File.Exists(item.FilePath));
            Assert.Equal("Deleted", item.ActionTaken);
        }

        [Fact]
        public void MissingFileTakesItsOwnBranchInEachAction()
        {
            // The folder is new and empty and the file is never written.
            var item = new ThreatItem { FilePath = Path.Combine(TestEnvironment.NewFolder(), "gone.exe"), ThreatName = "Gone" };

            Assert.False(QuarantineManager.RepairFile(item, out string repairMessage));
            Assert.Equal("File does not exist on disk.", repairMessage);
            // A failed repair leaves the item actionable.
            Assert.True(item.CanAct);

            // Quarantining a missing file still reports success and marks it removed, but no vault
            // record is created.
            Assert.True(QuarantineManager.QuarantineFile(item, out string quarantineMessage));
            Assert.StartsWith("File does not exist on disk", quarantineMessage);
            Assert.Equal("✔ Quarantined (Removed)", item.Status);
            Assert.Null(Record(item.Id));

            // Deleting a missing file through a bare item also succeeds.
            Assert.True(QuarantineManager.DeleteFile(new ThreatItem { FilePath = item.FilePath }, out _));
        }
    }
}
