/*
 * Shows the current licence, customer and dealer details as three text blocks and renews the
 * licence with a new key. The details are built once in the constructor. A renewal resends the
 * stored customer, dealer and engineer data unchanged through
 * RenewRegistrationWindow.ActivateAsync, so the empty-key check, button disabling, messages and
 * close-on-success behave the same as in that window.
 */
using System;
using System.Windows;

namespace ClamAV_WpfUI
{
    /// <summary>
    /// Licence details and renewal for an activated, expired or revoked licence. A renewal keeps
    /// the customer and dealer details already stored.
    /// </summary>
    public partial class RenewWindow : Wpf.Ui.Controls.FluentWindow
    {
        private readonly LicenseManager _licenseManager;
        private readonly Action _onActivated;

        /// <summary>
        /// isForcedRenew only controls the banner's visibility; the rest of the window behaves the
        /// same either way.
        /// </summary>
        public RenewWindow(LicenseManager licenseManager, Action onActivated, bool isForcedRenew)
        {
            InitializeComponent();
            _licenseManager = licenseManager;
            _onActivated = onActivated;

            ForcedRenewBanner.Visibility = isForcedRenew ? Visibility.Visible : Visibility.Collapsed;
            ShowLicenseDetails();
        }

        /// <summary>
        /// The expiry line combines the stored expiry string with a days-left text, and the Valid
        /// Until line comes from a separate LicenseManager call, so the two can be formatted
        /// differently.
        /// </summary>
        private void ShowLicenseDetails()
        {
            var lic = _licenseManager.GetFullLicenseInfo();
            TxtLicenseInfo.Text =
                $"License Key: {lic.key}\n" +
                $"Activation Code: {lic.localHwid}\n" +
                $"Product: {lic.productName}\n" +
                $"Version: {lic.version}\n" +
                $"Expiry Date: {lic.expiryDateStr} {lic.daysLeftText}\n" +
                $"Valid Until: {_licenseManager.GetCurrentExpiryDateFormatted()}";

            var c = _licenseManager.GetFullCustomerInfo();
            TxtCustomerInfo.Text =
                $"Name: {c.name}\n" +
                $"Email: {c.email}\n" +
                $"Mobile: {c.mobile}\n" +
                $"Host Name: {c.hostname}\n" +
                $"User: {c.username}\n" +
                $"IP Address: {c.ip}\n" +
                $"Location: {c.location}\n" +
                $"Office / Home: {c.officeHome}";

            var dealer = _licenseManager.GetDealerInfo();
            // An empty or null dealer value is shown as "-"; for example, a licence with no dealer
            // code gives "Dealer Code: -".
            TxtDealerInfo.Text =
                $"Dealer Code: {(string.IsNullOrEmpty(dealer.Code) ? "-" : dealer.Code)}\n" +
                $"Dealer Firm: {(string.IsNullOrEmpty(dealer.Firm) ? "-" : dealer.Firm)}\n" +
                $"Dealer Mobile: {(string.IsNullOrEmpty(dealer.Mobile) ? "-" : dealer.Mobile)}\n" +
                $"Processor: {LicenseManager.GetProcessorName()}";
        }

        private async void BtnRenew_Click(object sender, RoutedEventArgs e)
        {
            // The stored data is read at click time, before the key check, and the lambda captures
            // this snapshot, so every detail is sent exactly as stored. Only the key comes from
            // the form.
            var d = _licenseManager.GetData();
            await RenewRegistrationWindow.ActivateAsync(this, BtnRenew, TxtNewKey.Text.Trim(), _onActivated, key =>
                _licenseManager.ActivateWithServerAsync(key,
                    d.customer_name, d.office_home, d.customer_email, d.customer_phone,
                    d.country, d.state, d.district, d.city,
                    d.dealer_code, d.dealer_firm, d.dealer_mobile,
                    d.engineer_name, d.engineer_mobile));
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
