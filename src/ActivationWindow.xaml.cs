/*
 * Shows a license dialog whose result is read from DialogResult. Activate stores the trimmed key
 * in LicenseKey and closes with true. Cancel closes with false. Purchase opens the purchase page
 * in the default browser.
 */
using System;
using System.Windows;
using System.Diagnostics;

namespace GeminiSubtitleTranslator
{
    /// <summary>
    /// ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : Window
    {
        private const string PurchaseUrl = "https://shop.example";
        
        /// <summary>
        /// Set only by Activate, so it stays null after a cancel; read it only when the dialog
        /// returned true.
        /// </summary>
        public string? LicenseKey { get; set; }

        public ActivationWindow()
        {
            InitializeComponent();
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtLicenseKey.Text))
            {
                LicenseKey = txtLicenseKey.Text.Trim();
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Please enter a valid license key.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnPurchase_Click(object sender, RoutedEventArgs e)
        {
            // The address must parse as absolute and use http or https before the shell is asked
            // to open it; either failure shows the same message.
            if (Uri.TryCreate(PurchaseUrl, UriKind.Absolute, out Uri? uriResult))
            {
                if (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps)
                {
                    try
                    {
                        // UseShellExecute lets the system open the URL in the default browser; a
                        // launch failure is shown to the user rather than thrown.
                        Process.Start(new ProcessStartInfo(uriResult.ToString()) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error opening purchase page: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show("Invalid purchase URL", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Invalid purchase URL", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
