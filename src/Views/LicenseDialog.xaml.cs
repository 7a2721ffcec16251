/*
 * Asks for a license key and passes it to LicenseService.ActivateAsync; on success it closes with
 * Licensed set, otherwise it shows the returned reason and the key can be tried again.
 */
using System.Windows;
using System.Windows.Input;
using PridaNix.Services;

namespace PridaNix.Views
{
    public partial class LicenseDialog : Window
    {
        public bool Licensed { get; private set; }

        public LicenseDialog()
        {
            InitializeComponent();
            Loaded += (_, _) => tbKey.Focus();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            var key = tbKey.Text.Trim();
            if (key.Length == 0)
            {
                tbMessage.Text = "Please enter a license key.";
                return;
            }

            // Both buttons stay disabled while the request runs, so neither a second activation
            // nor Quit can start.
            btnActivate.IsEnabled = btnQuit.IsEnabled = false;
            tbMessage.Text = "Activating…";
            var (ok, message) = await LicenseService.ActivateAsync(key);
            // The window may have closed during the await; then nothing is touched.
            if (!IsVisible) return;
            btnActivate.IsEnabled = btnQuit.IsEnabled = true;

            if (ok)
            {
                Licensed = true;
                DialogResult = true;
                Close();
                return;
            }
            tbMessage.Text = message;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
