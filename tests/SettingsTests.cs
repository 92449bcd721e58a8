/*
 * Checks GlobalSettings and InjectedTracker. A missing file loads defaults, and one Save raises
 * Changed once, stores Mode by name and reads out-of-range values back clamped. A broken settings
 * file loads defaults and is kept as a .bad copy. InjectedTracker keeps its snapshot and
 * injected.json in step.
 */
using System.Text.Json;
using CallHook;

namespace Program.Tests;

public class SettingsTests
{
    private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "settings.json");

    [Fact]
    public void Load_gives_defaults_and_Save_keeps_clamped_edits()
    {
        // With no file present, Load must give the defaults.
        File.Delete(SettingsFile);
        var fresh = GlobalSettings.Load();
        Assert.Equal(GlobalSettings.DefaultModules, fresh.GlobalModules);
        Assert.Equal(Proto.Mode.Iat, fresh.Mode);
        Assert.Equal(10.5, fresh.TraceFontSize);

        int changed = 0;
        Action count = () => changed++;
        GlobalSettings.Changed += count;
        try
        {
            var s = fresh.Clone();
            s.Mode = Proto.Mode.SingleStep;
            s.TraceFontSize = 99;
            s.MaxRows = 5;
            s.Save();
        }
        finally { GlobalSettings.Changed -= count; }
        // One Save raises Changed exactly once.
        Assert.Equal(1, changed);

        var back = GlobalSettings.Load();
        Assert.Equal(Proto.Mode.SingleStep, back.Mode);
        // Out-of-range edits read back clamped: font size 99 becomes 20, and MaxRows 5 becomes
        // 1000.
        Assert.Equal(20, back.TraceFontSize);
        Assert.Equal(1000u, back.MaxRows);
        Assert.Contains("\"SingleStep\"", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void Unreadable_settings_fall_back_to_defaults()
    {
        // The old copy is removed first so the assertion sees this run's copy.
        File.Delete(SettingsFile + ".bad");
        File.WriteAllText(SettingsFile, "{ not json");
        var s = GlobalSettings.Load();
        Assert.Equal(20000u, s.MaxRows);
        Assert.Equal(GlobalSettings.DefaultModules, s.GlobalModules);
        Assert.Equal("{ not json", File.ReadAllText(SettingsFile + ".bad"));   // kept, not written over
    }

    [Fact]
    public void InjectedTracker_keeps_Snapshot_and_file_in_step()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "injected.json");
        int[] Saved() => JsonSerializer.Deserialize<int[]>(File.ReadAllText(file))!;

        InjectedTracker.Add(4242);
        // Adding the same id twice keeps a single entry, both in memory and in the file.
        InjectedTracker.Add(4242);
        Assert.Single(InjectedTracker.Snapshot(), 4242);
        Assert.Equal(new[] { 4242 }, Saved());

        InjectedTracker.Remove(4242);
        Assert.DoesNotContain(4242, InjectedTracker.Snapshot());
        Assert.DoesNotContain(4242, Saved());
    }
}
