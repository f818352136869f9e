/*
 * Collects a licence key plus customer, dealer and engineer details for activation during a trial
 * and hands them to LicenseManager.ActivateWithServerAsync. The constructor fills the customer
 * fields from the stored licence data. Leaving the dealer-code box looks the dealer up and fills
 * the firm and mobile fields. ActivateAsync is the shared activation flow, and RenewWindow calls
 * it too: it checks the key, disables the button while the server call runs, reports the result,
 * and on success runs the caller's callback and closes the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace ClamAV_WpfUI
{
    /// <summary>
    /// Activation with registration while in trial: the licence key and the customer, dealer and
    /// engineer details go to LicenseManager.ActivateWithServerAsync.
    /// </summary>
    public partial class RenewRegistrationWindow : Wpf.Ui.Controls.FluentWindow
    {
        private readonly LicenseManager _licenseManager;
        private readonly Action _onActivated;

        /// <summary>
        /// onActivated may be null; ActivateAsync invokes it with ?. so a missing callback is
        /// skipped.
        /// </summary>
        public RenewRegistrationWindow(LicenseManager licenseManager, Action onActivated)
        {
            InitializeComponent();
            _licenseManager = licenseManager;
            _onActivated = onActivated;

            // Trial status text and activation code are read once here and are not refreshed while
            // the window is open.
            TxtTrialStatus.Text = _licenseManager.GetStatus().Display;
            RunActivationCode.Text = _licenseManager.GetActivationCode();

            // Only the customer fields are prefilled; the dealer and engineer fields start empty
            // and are filled by the user or by the dealer lookup.
            var d = _licenseManager.GetData();
            TxtName.Text = d.customer_name;
            TxtOfficeHome.Text = d.office_home;
            TxtEmail.Text = d.customer_email;
            TxtPhone.Text = d.customer_phone;
            TxtCountry.Text = d.country;
            TxtState.Text = d.state;
            TxtDistrict.Text = d.district;
            TxtCity.Text = d.city;
        }

        /// <summary>
        /// Runs on every focus loss, so the dealer is fetched again each time the field is left
        /// with a non-empty code.
        /// </summary>
        private async void TxtDealerCode_LostFocus(object sender, RoutedEventArgs e)
        {
            string code = TxtDealerCode.Text.Trim();
            if (string.IsNullOrEmpty(code)) return;

            var dealer = await _licenseManager.FetchDealerInfoAsync(code);
            // On a failed lookup nothing is touched, so any firm and mobile already typed or
            // fetched earlier stay in place.
            if (dealer.succeeded)
            {
                TxtDealerFirm.Text = dealer.firm;
                TxtDealerMobile.Text = dealer.mobile;
            }
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // The lambda reads the form fields only when ActivateAsync calls it, which is after
            // the key check, so the values sent are those present at that moment. The argument
            // order must match ActivateWithServerAsync: customer fields, then location, then
            // dealer, then engineer.
            await ActivateAsync(this, BtnActivate, TxtKey.Text.Trim(), _onActivated, key =>
                _licenseManager.ActivateWithServerAsync(key,
                    TxtName.Text.Trim(), TxtOfficeHome.Text.Trim(), TxtEmail.Text.Trim(), TxtPhone.Text.Trim(),
                    TxtCountry.Text.Trim(), TxtState.Text.Trim(), TxtDistrict.Text.Trim(), TxtCity.Text.Trim(),
                    TxtDealerCode.Text.Trim(), TxtDealerFirm.Text.Trim(), TxtDealerMobile.Text.Trim(),
                    TxtEngineerName.Text.Trim(), TxtEngineerMobile.Text.Trim()));
        }

        /// <summary>
        /// Activation as both licence windows do it: an empty key is refused and nothing is called;
        /// on success the message is shown, onActivated runs and the window closes; on failure the
        /// message is shown and the window stays open.
        /// </summary>
        internal static async Task ActivateAsync(Window window, UIElement button, string key, Action onActivated,
            Func<string, Task<(bool success, string message)>> activate)
        {
            // Both callers pass a trimmed key, so a key of only spaces also ends here and activate
            // is never called.
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show("Please enter your license key.", "License Key Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled for the whole await, so a second click cannot start a
            // parallel activation.
            button.IsEnabled = false;
            try
            {
                var (success, message) = await activate(key);
                if (success)
                {
                    MessageBox.Show(message, "Activation Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The callback runs before Close, so the owner can refresh its state while
                    // this window still exists.
                    onActivated?.Invoke();
                    window.Close();
                }
                else
                {
                    MessageBox.Show(message, "Activation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // Runs even if activate throws; the exception still propagates to the calling
                // click handler, and the window stays open.
                button.IsEnabled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
