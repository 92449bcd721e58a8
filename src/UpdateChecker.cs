using System.Diagnostics;
using System.Windows;

namespace CallHook.Approval;

public static class UpdateChecker
{
    public static Task CheckAsync(Window? owner, bool background) => CheckCoreAsync(owner, background);

    /// Offers the latest release when it is newer than the running one. A background check says
    /// nothing unless an update is there; nothing is thrown out of it. The owner is passed on as an
    /// object: a method whose signature names a WPF type cannot be compiled where WPF is missing,
    /// and this one is to run in the tests.
    internal static async Task CheckCoreAsync(object? owner, bool background)
    {
        Release release;
        Version latest;
        try
        {
            release = await Release.FetchAsync();
            latest = Release.Parse(release.Latest);
        }
        catch (Exception ex)
        {
            if (!background) Tell(owner, "Could not check for updates: " + ex.Message, failed: true);
            return;
        }
        if (latest <= Release.Running)
        {
            if (!background) Tell(owner, $"This is the latest version ({Release.Running}).", failed: false);
            return;
        }
        if (!AskToOpen(owner, $"Version {latest} is available (this is {Release.Running}).\n\nOpen the download page?")) return;
        try { Process.Start(new ProcessStartInfo(release.Url!) { UseShellExecute = true }); }
        catch (Exception ex) { Tell(owner, "Could not open the download page: " + ex.Message, failed: true); }
    }

    private static bool AskToOpen(object? owner, string msg) =>
        (owner is Window w
            ? MessageBox.Show(w, msg, "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information)
            : MessageBox.Show(msg, "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information))
        == MessageBoxResult.Yes;

    /// Takes a bool, not a MessageBoxImage, for the same reason as CheckCoreAsync takes an object.
    private static void Tell(object? owner, string msg, bool failed)
    {
        var image = failed ? MessageBoxImage.Warning : MessageBoxImage.Information;
        if (owner is Window w) MessageBox.Show(w, msg, "Check for updates", MessageBoxButton.OK, image);
        else MessageBox.Show(msg, "Check for updates", MessageBoxButton.OK, image);
    }
}
