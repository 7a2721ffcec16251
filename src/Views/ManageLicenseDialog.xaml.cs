/*
 * Shows the current license edition and status read from LicenseService.Current, and lets the user
 * replace the license through LicenseDialog or deactivate it. Both actions call
 * RefreshLicenseStatus afterwards so the labels always match what the service now holds.
 */
using System.Windows;
using System.Windows.Media;

namespace PridaNix.Views
{
    public partial class ManageLicenseDialog : Window
    {
        public ManageLicenseDialog()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it writes to the named XAML elements
            // that are only created there.
            RefreshLicenseStatus();
        }

        private void RefreshLicenseStatus()
        {
            var lic = Services.LicenseService.Current;
            // A null Current means no license is active; the else branch shows that with its own
            // text and a third brush.
            if (lic != null)
            {
                LicEdition.Text = lic.EditionDisplay;
                LicStatus.Text = lic.IsExpired ? "EXPIRED" : $"Active — {lic.DaysRemaining} day(s) remaining";
                LicStatus.Foreground = new SolidColorBrush(lic.IsExpired
                    ? Color.FromRgb(244, 67, 54)
                    : Color.FromRgb(76, 175, 80));
            }
            else
            {
                LicEdition.Text = "None";
                LicStatus.Text = "Not activated";
                LicStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            }
        }

        private void ChangeLicense_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new LicenseDialog { Owner = this };
            // ShowDialog returns a nullable bool, so only an explicit true refreshes; cancelling
            // or closing the window leaves the labels unchanged.
            if (dlg.ShowDialog() == true)
            {
                RefreshLicenseStatus();
            }
        }

        private void Deactivate_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                this,
                "Are you sure you want to deactivate your license?\nYou will need to re-enter a license key to continue using the tool.",
                "Deactivate License",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Services.LicenseService.Deactivate();
                // Refreshing before the confirmation box means the dialog already shows the
                // deactivated state while the message is open.
                RefreshLicenseStatus();
                MessageBox.Show(this, "License deactivated.", "Done", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
