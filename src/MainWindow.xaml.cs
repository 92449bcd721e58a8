using System.Windows;
using CallHook.Approval;
using CallHook.Licensing;

namespace CallHook;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        ThemeHelper.EnableDarkTitleBar(this);
        Loaded += (_, _) => ApplySymbols();
        GlobalSettings.Changed += ApplySymbols;
        // The license check finishes after this window opens, and a closed dialog hands activation
        // back here, so the license line is read again on every activation.
        Activated += (_, _) => LicenseText.Text = LicenseManager.Current.Message;
    }

    private void ApplySymbols()
    {
        SymbolStore.Instance.Enabled = GlobalSettings.Instance.LoadSymbols;
        if (SymbolStore.Instance.Enabled) SymbolStore.Instance.Reload();
        SymbolsText.Text = SymbolStore.Instance.Enabled
            ? $"{SymbolStore.Instance.ModuleCount} symbol modules loaded"
            : "Symbols off";
    }

    private void OnSettings(object sender, RoutedEventArgs e) => new SettingsWindow { Owner = this }.ShowDialog();

    /// Runs off the UI thread; the menu item stays off until it ends, since dbghelp serves one run at a time.
    private async void OnDownloadSymbols(object sender, RoutedEventArgs e)
    {
        DownloadItem.IsEnabled = false;
        var progress = new Progress<string>(line => SymbolsText.Text = line);
        try
        {
            var r = await Task.Run(() => SymbolDownloader.Run(progress, CancellationToken.None));
            SymbolStore.Instance.Reload();
            SymbolsText.Text = $"{r.Modules} modules, {r.Symbols} symbols ({r.Downloaded} downloaded, {r.Skipped} skipped, {r.Failed} failed)";
        }
        catch (Exception ex) { SymbolsText.Text = ex.Message; }
        finally { DownloadItem.IsEnabled = true; }
    }

    private void OnRegister(object sender, RoutedEventArgs e) => LicenseManager.Current.ShowRegistration(this);

    private void OnActivations(object sender, RoutedEventArgs e) => new ActivationsWindow { Owner = this }.Show();

    private async void OnCheckUpdates(object sender, RoutedEventArgs e) => await UpdateChecker.CheckAsync(this, background: false);
}
