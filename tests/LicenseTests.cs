/*
 * Checks license states against a license file in the temporary config folder: the fresh-install
 * trial, a refused key, a hand-edited file and an expired trial. Each test starts from NewInstall,
 * which removes the file so the constructor finds no saved state. A second LicenseManager is built
 * where a test must check what was saved to disk rather than held in memory.
 */
using System.IO;
using System.Threading.Tasks;
using ClamAV_WpfUI;
using Xunit;

namespace KavachPro.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// ConfigDir sits under XDG_CONFIG_HOME, which the module initializer points at a temporary
        /// folder.
        /// </summary>
        private static string LicenseFile => Path.Combine(TestEnvironment.ConfigDir, "license_status.dat");

        private static LicenseManager NewInstall()
        {
            // Tests run one after another against one shared root, so deleting the file first
            // keeps an earlier test's license from carrying over.
            if (File.Exists(LicenseFile)) File.Delete(LicenseFile);
            return new LicenseManager();
        }

        [Fact]
        public async Task NewInstallRunsSevenDayTrialInLocalMode()
        {
            var manager = NewInstall();

            var status = manager.GetStatus();
            Assert.Equal("TRIAL", status.Status);
            Assert.Equal(7, status.Days);
            Assert.Equal("Trial (7 Days Left)", status.Display);
            // Building the manager on a fresh install writes the file.
            Assert.True(File.Exists(LicenseFile));

            // Outbound HTTPS goes to a closed loopback port, so the heartbeat cannot reach the
            // server, and the reason is still expected to be TRIAL.
            var heartbeat = await manager.CheckServerLicenseStatusAsync();
            Assert.Equal("TRIAL", heartbeat.Reason);
        }

        [Fact]
        public async Task WrongKeyIsRefusedAndTrialStays()
        {
            var manager = NewInstall();

            var (success, message) = await manager.ActivateWithServerAsync("WRONG-KEY-0000", "Name", "Home", "a@b.example",
                "1", "India", "State", "District", "City", "", "", "", "", "");

            Assert.False(success);
            Assert.Contains("Invalid license key", message);
            Assert.Equal("TRIAL", manager.GetStatus().Status);
            // A new instance reads only the saved file, so this shows the refused key left nothing
            // activated on disk.
            Assert.False(new LicenseManager().GetData().is_activated);
        }

        [Fact]
        public void TamperedLicenseFileFallsBackToNewTrial()
        {
            NewInstall();
            // Only the flag text is changed; the reload is expected to reject the edited file and
            // start a fresh trial.
            string text = File.ReadAllText(LicenseFile).Replace("\"is_activated\": false", "\"is_activated\": true");
            File.WriteAllText(LicenseFile, text);

            var reloaded = new LicenseManager();

            Assert.False(reloaded.GetData().is_activated);
            Assert.Equal("TRIAL", reloaded.GetStatus().Status);
        }

        [Fact]
        public void ExpiredTrialReadsExpired()
        {
            var manager = NewInstall();

            // This key is accepted, yet the status reads EXPIRED both in memory and after a
            // reload.
            var (success, _) = manager.Activate("TEST-EXPIRE");

            Assert.True(success);
            Assert.Equal("EXPIRED", manager.GetStatus().Status);
            Assert.Equal("EXPIRED", new LicenseManager().GetStatus().Status);
            Assert.Equal("(Trial Expired)", manager.GetFullLicenseInfo().daysLeftText);
        }
    }
}
