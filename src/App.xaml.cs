/*
 * Starts the application. It first routes unhandled UI-thread exceptions to a message box, then
 * runs the release gate and initializes licensing. It exits with code 94 when the state is
 * Tampered and AntiAnalysisBlock is set; otherwise it shows a startup notice for the license state
 * and may start an update check. The notice reads State, so it must run after InitializeAsync has
 * finished.
 */
using System.Windows;
using CallHook.Approval;
using CallHook.Licensing;

namespace CallHook;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;

        ReleaseGate.EnforceAtStartup("CallHook");

        // Initialization failures are swallowed, so startup goes on with whatever State
        // LicenseManager holds.
        try { await LicenseManager.Current.InitializeAsync(); } catch { }

        // Tampered without the block flag falls through to NotifyLicenseOnLaunch, which offers
        // registration instead of exiting.
        if (LicenseManager.Current.State == LicenseState.Tampered && LicenseManager.Current.AntiAnalysisBlock)
        {
            MessageBox.Show(LicenseManager.Current.Message + "\n\nCallHook will now close.",
                "CallHook - integrity check failed", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(94);
        }

        NotifyLicenseOnLaunch();

        if (GlobalSettings.Instance.AutoUpdate)
        {
            // Called without await, so startup does not wait for the update check.
            try { UpdateChecker.CheckAsync(Current?.MainWindow, background: true); } catch { }
        }
    }

    /// <summary>
    /// Shows at most one notice, chosen by license state; any other state shows nothing. Owner can
    /// be null when no main window exists yet, so an unowned box is used then.
    /// </summary>
    private static void NotifyLicenseOnLaunch()
    {
        var lic = LicenseManager.Current;
        var owner = Current?.MainWindow;

        if (lic.State == LicenseState.Trial)
        {
            int days = lic.DaysLeft;
            // Gives "1 day remaining" but "0 days" or "5 days".
            string plural = days == 1 ? "" : "s";
            string msg =
                $"You are using a CallHook trial.\n\n" +
                $"{days} day{plural} remaining.\n\n" +
                $"Trial limitations:\n" +
                $"  • only the MAIN thread of the target is monitored\n" +
                $"  • each trace is capped at 100 events\n" +
                $"  • traces cannot be saved to a file\n\n" +
                $"Register a license key (Help ▸ Register) to monitor all threads, capture unlimited events, and export traces.";
            if (owner != null)
                MessageBox.Show(owner, msg, "CallHook - Trial", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(msg, "CallHook - Trial", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (lic.State == LicenseState.Expired)
        {
            const string msg = "Your CallHook trial has ended and no valid license key was entered.\n\n" +
                               "CallHook is now locked until you register. Enter your license key to continue.\n\n" +
                               "Open registration now?";
            var result = owner != null
                ? MessageBox.Show(owner, msg, "CallHook - Trial expired", MessageBoxButton.YesNo, MessageBoxImage.Error)
                : MessageBox.Show(msg, "CallHook - Trial expired", MessageBoxButton.YesNo, MessageBoxImage.Error);
            // Only Yes opens registration; No leaves the app in the locked state the message
            // describes.
            if (result == MessageBoxResult.Yes) lic.ShowRegistration(owner);
        }
        else if (lic.State == LicenseState.Tampered)
        {
            string msg = lic.Message + "\n\nCallHook is locked, but you can still enter a license key or update to the latest version.\n\nOpen registration now?";
            var result = owner != null
                ? MessageBox.Show(owner, msg, "CallHook - License required", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                : MessageBox.Show(msg, "CallHook - License required", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes) lic.ShowRegistration(owner);
        }
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(e.Exception.Message, "CallHook - unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the message, rather than
        // letting it terminate.
        e.Handled = true;
    }
}
