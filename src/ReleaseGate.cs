using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;

namespace CallHook.Approval;

/// The release record at {GlobalSettings.Server}/release: the latest version, the oldest one still
/// approved, and the download page.
internal sealed record Release(string? Latest, string? Minimum, string? Url)
{
    /// A short timeout, since startup waits on it.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// The program's own version as x.y.z, the form the record uses.
    public static readonly Version Running = ThreeParts(typeof(Release).Assembly.GetName().Version!);

    /// Throws when the server cannot be reached or the record cannot be read.
    public static async Task<Release> FetchAsync() =>
        await Http.GetFromJsonAsync<Release>(GlobalSettings.Instance.Server.TrimEnd('/') + "/release").ConfigureAwait(false)
        ?? throw new FormatException("The release record is empty.");

    /// Throws FormatException or ArgumentException when the text is not a version.
    public static Version Parse(string? text) => ThreeParts(Version.Parse(text ?? ""));

    private static Version ThreeParts(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}

public static class ReleaseGate
{
    /// A running version below the record's minimum is a withdrawn release: the user is told where
    /// the latest one is and the process ends. Without a readable record, startup goes on.
    public static void EnforceAtStartup(string product)
    {
        Release release;
        try
        {
            release = Task.Run(Release.FetchAsync).GetAwaiter().GetResult();
            if (Release.Running >= Release.Parse(release.Minimum)) return;
        }
        catch { return; }
        ShowWithdrawn(product, release.Url);
        Environment.Exit(95);
    }

    private static void ShowWithdrawn(string product, string? url) =>
        MessageBox.Show($"This version of {product} ({Release.Running}) has been withdrawn.\n\n" +
                        $"Download the latest version from {url}",
            $"{product} - version withdrawn", MessageBoxButton.OK, MessageBoxImage.Stop);
}
