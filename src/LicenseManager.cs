/*
 * Keeps this device's license state in a JSON file and confirms it with the license server. The
 * file carries a SHA-256 over its fields and the machine name. InitializeAsync reads and checks
 * the file, then either validates a stored key with the server or falls back to the stored trial
 * end date. RegisterAsync, RegisterTrialAsync and GetActivationsAsync each post one server action
 * through PostAsync. State, Message and DaysLeft are shared results, set through SetLicensed,
 * SetUnlicensed and ApplyTrial. _stored holds the last file content read or written and feeds the
 * later requests, and Store rewrites the whole file with a fresh check.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace CallHook.Licensing;

/// Unlicensed is the state with nothing registered on this device.
public enum LicenseState { Unlicensed, Trial, Expired, Licensed, Tampered }

/// One activated device, as the server lists it.
public sealed record Activation(string Device, DateTime Activated);

/// The server's answer on activations. Reached is false when no answer came at all; Ok is false
/// when the server refused. Error holds the reason in both cases.
public sealed class ActivationsInfo
{
    public bool Reached { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public int Used { get; set; }
    public int Max { get; set; }
    /// <summary>
    /// Clamped at zero, so Used 3 with Max 2 gives 0 rather than -1.
    /// </summary>
    public int Left => Math.Max(0, Max - Used);
    public string? Email { get; set; }
    public string? Contact { get; set; }
    public List<Activation> Activations { get; set; } = new();
}

/// Client side of licensing. The state is kept in license.json beside the executable and checked
/// against the license server at {GlobalSettings.Server}/license/….
public sealed class LicenseManager
{
    /// <summary>
    /// One shared instance, so every caller reads the same State and Message.
    /// </summary>
    public static LicenseManager Current { get; } = new();

    /// <summary>
    /// Static readonly, so the path is combined once when the type loads.
    /// </summary>
    private static readonly string FilePath = Path.Combine(GlobalSettings.Dir, "license.json");
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the file and the requests
    /// use "email", "key" and "trialEnds".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client for all requests; a timeout after 20 seconds throws inside PostAsync and comes
    /// back as "not reached".
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Both the file's check and every request include the machine name, so the same file read on
    /// another machine fails the hash and gives Tampered.
    /// </summary>
    private static string Device => Environment.MachineName;

    /// What license.json holds. Check is a SHA-256 of the other three with the machine name.
    private sealed record Stored(string? Email, string? Key, DateTime? TrialEnds, string? Check = null)
    {
        /// <summary>
        /// Email, Key and TrialEnds (round-trip "O" form, empty when null) are joined with the
        /// device by newlines and hashed to upper-case hex. Check is not part of the hash, so
        /// hashing a saved record reproduces its Check.
        /// </summary>
        public string Hash() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Email}\n{Key}\n{TrialEnds:O}\n{Device}")));
    }

    private sealed record ErrorAnswer(string? Error);
    private sealed record TrialAnswer(DateTimeOffset? TrialEnds);

    private const string NoLicense = "No license registered on this device.";
    /// <summary>
    /// Null until a readable, matching file is read or Store runs; InitializeAsync clears it first.
    /// </summary>
    private Stored? _stored;

    public LicenseState State { get; private set; }
    public bool IsLicensed => State == LicenseState.Licensed;
    public string? Email => _stored?.Email;
    public string Message { get; private set; } = NoLicense;
    public int DaysLeft { get; private set; }
    /// <summary>
    /// Read fresh on each access; true while a debugger is attached.
    /// </summary>
    public bool AntiAnalysisBlock => Debugger.IsAttached;

    public async Task InitializeAsync()
    {
        // Cleared first, so a missing or changed file leaves no Email from an earlier read.
        _stored = null;
        if (!File.Exists(FilePath)) { SetUnlicensed(NoLicense); return; }
        Stored? s = null;
        // Only JSON errors are caught; an unparsable file leaves s null and counts as changed, not
        // as absent. A read error still propagates.
        try { s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath), Json); } catch (JsonException) { }
        // A file without Check also fails here, since null never equals the hash.
        if (s is null || s.Check != s.Hash())
        {
            State = LicenseState.Tampered;
            Message = "The license data on this device was changed and is no longer valid.";
            return;
        }
        _stored = s;
        if (!string.IsNullOrEmpty(s.Key))
        {
            // A stored key takes precedence over any trial date, and a failed validation does not
            // fall back to the trial. Any 2xx answer counts as valid; its body is not read.
            var (reached, body, error) = await PostAsync("validate", new { email = s.Email, key = s.Key, device = Device });
            if (body != null) SetLicensed();
            else SetUnlicensed(Failure(reached, error));
            return;
        }
        ApplyTrial();
    }

    public async Task<(bool ok, string message)> RegisterAsync(string email, string key)
    {
        // Trimmed before the check, so a key of " " counts as empty and no request is made.
        email = email.Trim(); key = key.Trim();
        if (email.Length == 0 || key.Length == 0) return (false, "Enter both your e-mail and your license key.");
        var (reached, body, error) = await PostAsync("activate", new { email, key, device = Device });
        if (body is null) return (false, Failure(reached, error));
        // The file is written only after the server accepts, and any earlier trial end is kept.
        Store(new Stored(email, key, _stored?.TrialEnds));
        SetLicensed();
        return (true, $"Registered to {email}.");
    }

    public async Task<(bool ok, string message)> RegisterTrialAsync()
    {
        var (reached, body, error) = await PostAsync("trial", new { device = Device });
        if (body is null) return (false, Failure(reached, error));
        DateTimeOffset? ends;
        try { ends = JsonSerializer.Deserialize<TrialAnswer>(body, Json)?.TrialEnds; }
        catch (JsonException) { ends = null; }
        if (ends is null) return (false, "The license server sent no trial end date.");
        // Keeps any stored email and key. ApplyTrial then judges the date alone, so an end date
        // already past is still stored but returns ok false with the expiry message.
        Store(new Stored(_stored?.Email, _stored?.Key, ends.Value.UtcDateTime));
        ApplyTrial();
        return (State == LicenseState.Trial, Message);
    }

    public async Task<ActivationsInfo> GetActivationsAsync()
    {
        // Both fields are null when no file was read; the server's answer decides.
        var (reached, body, error) = await PostAsync("activations", new { email = _stored?.Email, key = _stored?.Key });
        if (body is null) return new ActivationsInfo { Reached = reached, Error = error };
        try
        {
            var info = JsonSerializer.Deserialize<ActivationsInfo>(body, Json) ?? throw new JsonException();
            // Reached and Ok are not taken from the answer but set here once it parses.
            info.Reached = info.Ok = true;
            return info;
        }
        catch (JsonException) { return new ActivationsInfo { Reached = true, Error = "The license server sent an unreadable answer." }; }
    }

    public void ShowRegistration(Window? owner) => new RegistrationWindow { Owner = owner }.ShowDialog();

    private void Store(Stored s)
    {
        // Check is always recomputed over the new fields, replacing any value passed in.
        _stored = s with { Check = s.Hash() };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_stored, Json));
    }

    private void SetLicensed()
    {
        State = LicenseState.Licensed;
        Message = $"Licensed to {Email}.";
    }

    private void SetUnlicensed(string message)
    {
        State = LicenseState.Unlicensed;
        Message = message;
    }

    /// Trial while TrialEnds lies ahead, with DaysLeft the whole days left rounded up; Expired after.
    private void ApplyTrial()
    {
        if (_stored?.TrialEnds is not { } ends) { SetUnlicensed(NoLicense); return; }
        // Example: an end 3.5 days ahead gives ceiling 4; 0.2 days gives 1. A past end gives zero
        // or less, clamped to 0, which means Expired.
        DaysLeft = Math.Max(0, (int)Math.Ceiling((ends - DateTime.UtcNow).TotalDays));
        State = DaysLeft > 0 ? LicenseState.Trial : LicenseState.Expired;
        Message = State == LicenseState.Trial
            ? $"Trial: {DaysLeft} day{(DaysLeft == 1 ? "" : "s")} left."
            : "The trial has ended. Register a license key to continue.";
    }

    /// <summary>
    /// When reached, PostAsync has always filled error, at least with the status-code text.
    /// </summary>
    private static string Failure(bool reached, string? error) =>
        reached ? error! : "Could not reach the license server: " + error;

    /// Body is the answer's text on a 2xx answer and null otherwise. Error is the server's "error"
    /// text on a refusal (reached), or the reason when no answer came.
    private static async Task<(bool reached, string? body, string? error)> PostAsync(string action, object request)
    {
        HttpResponseMessage resp;
        try { resp = await Http.PostAsJsonAsync($"{GlobalSettings.Instance.Server.TrimEnd('/')}/license/{action}", request, Json); }
        catch (Exception ex) { return (false, null, ex.Message); }
        using (resp)
        {
            string text = await resp.Content.ReadAsStringAsync();
            // Even an empty body is returned as text; callers test only for null.
            if (resp.IsSuccessStatusCode) return (true, text, null);
            string? error = null;
            // Falls back to the status-code text when the body has no readable "error", e.g.
            // "(403)".
            try { error = JsonSerializer.Deserialize<ErrorAnswer>(text, Json)?.Error; } catch (JsonException) { }
            return (true, null, error ?? $"The license server refused the request ({(int)resp.StatusCode}).");
        }
    }
}
