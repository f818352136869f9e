/*
 * Checks two things against the test environment's folders. The first is that a boot-scan schedule
 * file appears when scheduled and disappears when cleared. The second is that the installed
 * signature count follows the lines of the .ndb file in the database folder.
 */
using System.IO;
using ClamAV_WpfUI;
using Xunit;

namespace KavachPro.Tests
{
    public class BootScanTests
    {
        [Fact]
        public void BootScanIsScheduledSeenAndCleared()
        {
            // Clears first, so a schedule left by an earlier run cannot make the first assertion
            // fail.
            BootScanManager.ClearBootScan();
            Assert.False(BootScanManager.IsBootScanScheduled());

            BootScanManager.ScheduleForNextRestart("UserInitiated");

            Assert.True(BootScanManager.IsBootScanScheduled());
            // The schedule file must be in the test config folder and start with boot_scan.
            Assert.NotEmpty(Directory.GetFiles(TestEnvironment.ConfigDir, "boot_scan*"));

            BootScanManager.ClearBootScan();
            Assert.False(BootScanManager.IsBootScanScheduled());
        }

        [Fact]
        public void SignatureCountReadsInstalledNdbLines()
        {
            string ndb = Path.Combine(TestEnvironment.DatabaseDir, "opensourcemalware.ndb");
            if (File.Exists(ndb)) File.Delete(ndb);
            // A missing file must count as zero rather than throw.
            Assert.Equal(0, OpenSourceMalwareService.GetInstalledSignatureCount());

            // Four lines, one of them empty: the expected count of 3 shows that empty lines are
            // not counted as signatures.
            File.WriteAllText(ndb, "Sig.A:0:*:4d5a\nSig.B:0:*:cafe\n\nSig.C:0:*:beef\n");

            Assert.Equal(3, OpenSourceMalwareService.GetInstalledSignatureCount());
        }
    }
}
