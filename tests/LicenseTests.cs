/*
 * Runs the shared LicenseManager against FakeServer through these cases: refused and unreachable
 * registration, a trial that counts down and then expires, a hand-edited license file, and the
 * activations answer. Because Lm is the one shared instance, each test first resets it through
 * StartUnlicensed or relies only on the answers it sets up.
 */
using System.Text.Json.Nodes;
using CallHook.Licensing;

namespace Program.Tests;

public class LicenseTests
{
    private static readonly string LicenseFile = Path.Combine(AppContext.BaseDirectory, "license.json");
    private static readonly LicenseManager Lm = LicenseManager.Current;

    private static async Task StartUnlicensed()
    {
        File.Delete(LicenseFile);
        await Lm.InitializeAsync();
        Assert.Equal(LicenseState.Unlicensed, Lm.State);
    }

    /// <summary>
    /// Builds a trialEnds the given number of days from now in round-trip form; 3.5 means three and
    /// a half days ahead.
    /// </summary>
    private static string TrialAnswer(double days) =>
        $"{{\"trialEnds\": \"{DateTime.UtcNow.AddDays(days):O}\"}}";

    [Fact]
    public async Task Register_needs_both_fields_and_keeps_the_state_on_refusal()
    {
        await StartUnlicensed();
        using var server = new FakeServer(_ => (403, "{\"error\": \"This key was revoked.\"}"));

        Assert.False((await Lm.RegisterAsync("", "KEY")).ok);
        Assert.False((await Lm.RegisterAsync("a@b.c", " ")).ok);
        // Empty fields are refused before any request reaches the server.
        Assert.Equal(0, server.Requests);

        var (ok, message) = await Lm.RegisterAsync("a@b.c", "KEY");
        Assert.False(ok);
        Assert.Equal("This key was revoked.", message);
        // The request body uses camelCase names from the web serializer defaults.
        Assert.Contains("\"email\":\"a@b.c\"", server.LastBody);
        Assert.Equal(LicenseState.Unlicensed, Lm.State);
        // A refusal writes no license file.
        Assert.False(File.Exists(LicenseFile));
    }

    [Fact]
    public async Task Register_reports_an_unreachable_server()
    {
        await StartUnlicensed();
        FakeServer.PointAt(FakeServer.Unreachable());
        var (ok, message) = await Lm.RegisterAsync("a@b.c", "KEY");
        Assert.False(ok);
        Assert.StartsWith("Could not reach the license server: ", message);
        Assert.Equal(LicenseState.Unlicensed, Lm.State);
    }

    [Fact]
    public async Task Trial_counts_days_then_expires_and_a_changed_file_is_tampered()
    {
        await StartUnlicensed();
        double days = 3.5;
        using var server = new FakeServer(_ => (200, TrialAnswer(days)));

        Assert.True((await Lm.RegisterTrialAsync()).ok);
        await Lm.InitializeAsync();
        Assert.Equal(LicenseState.Trial, Lm.State);
        // 3.5 days remaining round up to 4.
        Assert.Equal(4, Lm.DaysLeft);

        days = -1;
        // An end date already past is stored but reported as failure, and InitializeAsync then
        // reads Expired.
        Assert.False((await Lm.RegisterTrialAsync()).ok);
        await Lm.InitializeAsync();
        Assert.Equal(LicenseState.Expired, Lm.State);

        var stored = JsonNode.Parse(File.ReadAllText(LicenseFile))!;
        // Only trialEnds changes, so the stored Check no longer matches the recomputed hash.
        stored["trialEnds"] = DateTime.UtcNow.AddDays(30);   // a trial lengthened by hand
        File.WriteAllText(LicenseFile, stored.ToJsonString());
        await Lm.InitializeAsync();
        Assert.Equal(LicenseState.Tampered, Lm.State);
        Assert.Contains("changed", Lm.Message);
    }

    [Fact]
    public async Task Activations_are_parsed_or_refused()
    {
        string answer = """
            {"used": 3, "max": 2, "email": "a@b.c", "contact": "sales@example.com",
             "activations": [{"device": "PC1", "activated": "2026-01-02T03:04:05Z"}]}
            """;
        int status = 200;
        using var server = new FakeServer(_ => (status, answer));

        var info = await Lm.GetActivationsAsync();
        Assert.True(info.Reached && info.Ok);
        // Left clamps at zero: Max 2 minus Used 3 gives 0.
        Assert.Equal((3, 2, 0), (info.Used, info.Max, info.Left));
        Assert.Equal("PC1", Assert.Single(info.Activations).Device);

        status = 403;
        answer = "{\"error\": \"Unknown key.\"}";
        info = await Lm.GetActivationsAsync();
        Assert.True(info.Reached);
        Assert.False(info.Ok);
        Assert.Equal("Unknown key.", info.Error);

        FakeServer.PointAt(FakeServer.Unreachable());
        // With nothing listening, the request throws and Reached is false.
        Assert.False((await Lm.GetActivationsAsync()).Reached);
    }
}
