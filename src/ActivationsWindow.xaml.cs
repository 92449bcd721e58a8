/*
 * Shows the device activations of the registered license. On load and on each Refresh click,
 * LoadAsync clears the view and asks LicenseManager.Current for activations. It then shows one of
 * three outcomes: a notice that no license is registered, a red error when the server is
 * unreachable or refuses, or the seat count with one grid row per activation.
 */
using System.Windows;
using System.Windows.Media;
using CallHook.Licensing;

namespace CallHook;

public partial class ActivationsWindow : Window
{
    internal static readonly Brush Red = new SolidColorBrush(Color.FromRgb(224, 108, 117));

    public ActivationsWindow()
    {
        InitializeComponent();
        ThemeHelper.EnableDarkTitleBar(this);
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (!LicenseManager.Current.IsLicensed)
        {
            SeatsText.Text = "No license registered on this device.";
            SeatsText.Foreground = (Brush)FindResource("Fg");
            EmailText.Text = LicenseManager.Current.State == LicenseState.Trial
                ? "You are on a trial. Register a license key (Help > Register) to activate this device."
                : "Register a license key (Help > Register) first.";
            Grid.ItemsSource = null;
            NoteText.Text = "";
            return;
        }

        // Clearing before the await stops rows and notes from an earlier load staying visible
        // while the server call runs.
        SeatsText.Text = "Loading…";
        SeatsText.Foreground = (Brush)FindResource("Fg");
        EmailText.Text = "";
        NoteText.Text = "";
        Grid.ItemsSource = null;

        var info = await LicenseManager.Current.GetActivationsAsync();

        // Reached is checked before Ok, so a network failure gets its own message, separate from a
        // server that answered without data.
        if (!info.Reached)
        {
            SeatsText.Text = "Could not reach the license server.";
            SeatsText.Foreground = Red;
            NoteText.Text = info.Error ?? "";
            return;
        }
        if (!info.Ok)
        {
            SeatsText.Text = "Activations unavailable.";
            SeatsText.Foreground = Red;
            NoteText.Text = info.Error ?? "";
            return;
        }

        Grid.ItemsSource = info.Activations;
        SeatsText.Text = $"{info.Used} of {info.Max} device(s) used - {info.Left} remaining";
        // Gold means slots remain; for example Used 3, Max 3, Left 0 turns this line red and
        // switches the note to the device-limit text naming Contact.
        SeatsText.Foreground = info.Left > 0 ? (Brush)FindResource("Gold") : Red;
        EmailText.Text = "Licensed to " + info.Email;
        NoteText.Text = info.Left > 0
            ? "Registering a new device uses one of the remaining slots."
            : "You have reached the device limit. To activate more devices, contact " + info.Contact + ".";
        NoteText.Foreground = info.Left > 0 ? (Brush)FindResource("SubFg") : Red;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadAsync();

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
