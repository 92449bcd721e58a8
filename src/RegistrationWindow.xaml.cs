/*
 * Dialog for starting a trial or registering an email and key through the shared license manager,
 * with the current license status shown colour-coded. Both actions disable buttons and await the
 * manager. They then show the returned message in gold on success or red on failure, refresh the
 * status, and close with a true dialog result when they succeed.
 */
using System.Windows;
using System.Windows.Media;
using CallHook.Licensing;
namespace CallHook
{
    public partial class RegistrationWindow : Window
    {
        public RegistrationWindow()
        {
            InitializeComponent();
            ThemeHelper.EnableDarkTitleBar(this);

            // Prefills the email from the current license; a null email becomes an empty box.
            EmailBox.Text = LicenseManager.Current.Email ?? "";
            ShowStatus();
        }

        private void ShowStatus()
        {
            var lm = LicenseManager.Current;
            StatusText.Text = lm.Message;
            StatusText.Foreground = lm.State switch
            {
                LicenseState.Licensed => (Brush)FindResource("Gold"),
                LicenseState.Trial    => (Brush)FindResource("Accent"),
                _                     => (Brush)FindResource("Fg")
            };
            // The trial button stays usable until a full license exists; during a trial it offers
            // to refresh instead.
            TrialBtn.IsEnabled = !lm.IsLicensed;
            TrialBtn.Content = lm.State == LicenseState.Trial ? "Refresh trial" : "Start 7-day trial";
        }

        private async void OnStartTrial(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled while the request runs so neither action can start twice;
            // only the register button is re-enabled directly, while ShowStatus decides the trial
            // button.
            TrialBtn.IsEnabled = RegisterBtn.IsEnabled = false;
            ResultText.Foreground = (Brush)FindResource("SubFg");
            ResultText.Text = "Starting your 7-day trial…";
            var (ok, msg) = await LicenseManager.Current.RegisterTrialAsync();
            ResultText.Text = msg;
            ResultText.Foreground = ok ? (Brush)FindResource("Gold")
                                       : ActivationsWindow.Red;
            ShowStatus();
            RegisterBtn.IsEnabled = true;
            if (ok) { DialogResult = true; Close(); }
        }

        private async void OnRegister(object sender, RoutedEventArgs e)
        {
            RegisterBtn.IsEnabled = false;
            ResultText.Foreground = (Brush)FindResource("SubFg");
            ResultText.Text = "Contacting the license server…";
            var (ok, msg) = await LicenseManager.Current.RegisterAsync(EmailBox.Text, KeyBox.Text);
            ResultText.Text = msg;
            ResultText.Foreground = ok ? (Brush)FindResource("Gold")
                                       : ActivationsWindow.Red;
            ShowStatus();
            RegisterBtn.IsEnabled = true;
            if (ok) { DialogResult = true; Close(); }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
