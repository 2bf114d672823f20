/*
 * A dialog that takes an email address and asks the reset service to send a password reset. It
 * reports progress and results in a colored status band and in a message box. The email
 * constructor chains to the parameterless one, so the XAML controls exist before it fills the text
 * box. On success the dialog closes with DialogResult true. On failure or an exception it stays
 * open and re-enables its buttons so the user can retry, while Cancel closes it with DialogResult
 * false.
 */
using System;
using System.Windows;
using System.Windows.Media;
using BrimeVo.Services;

namespace BrimeVo
{
    public partial class ForgotPasswordWindow : Window
    {
        public ForgotPasswordWindow()
        {
            InitializeComponent();
        }

        public ForgotPasswordWindow(string email)
            : this()
        {
            // A null email becomes empty, and selecting the text lets typing replace a prefilled
            // address.
            txtEmail.Text = email ?? "";
            txtEmail.SelectAll();
            txtEmail.Focus();
        }

        private void ShowStatus(string message, bool success, bool working = false)
        {
            statusBorder.Visibility = Visibility.Visible;

            // The working flag takes precedence over success, giving blue while waiting, green on
            // success and red otherwise.
            statusBorder.Background = new SolidColorBrush(
                working
                    ? Color.FromRgb(30, 64, 175)
                    : success
                        ? Color.FromRgb(22, 101, 52)
                        : Color.FromRgb(127, 29, 29));

            txtStatus.Foreground = Brushes.White;
            txtStatus.FontWeight = FontWeights.Bold;
            txtStatus.FontSize = 15;
            txtStatus.Text = message ?? "";
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            var email = txtEmail.Text.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                ShowStatus("Lütfen e-posta adresinizi yazın.", false);
                return;
            }

            // Both buttons stay disabled during the request, so the send cannot be repeated or the
            // dialog cancelled mid-call, and the finally block restores them.
            btnSend.IsEnabled = false;
            btnCancel.IsEnabled = false;

            ShowStatus("Sunucuya bağlanılıyor, lütfen bekleyin...", false, working: true);

            try
            {
                var result = await ForgotPasswordService.SendResetAsync(email);

                if (result.Success)
                {
                    ShowStatus(result.Message, true);

                    MessageBox.Show(
                        result.Message,
                        "U-CREW - Şifre Sıfırlama",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    DialogResult = true;
                    Close();
                    return;
                }

                // A failed result with no message falls back to a generic failure text.
                var errorMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? "Şifre sıfırlama işlemi başarısız oldu."
                    : result.Message;

                ShowStatus(errorMessage, false);

                MessageBox.Show(
                    errorMessage,
                    "U-CREW - Şifre Sıfırlama Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                var unexpected = "Beklenmeyen hata: " + ex.Message;
                ShowStatus(unexpected, false);
                MessageBox.Show(
                    unexpected,
                    "U-CREW - Şifre Sıfırlama Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                btnSend.IsEnabled = true;
                btnCancel.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
