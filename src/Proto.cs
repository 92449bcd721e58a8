namespace Proto;

/// Capture mode. Iat is the default; settings.json stores the names.
public enum Mode { Iat, SingleStep }

/// One entry of GlobalSettings.WatchList.
public sealed class WatchRule
{
    public WatchRule Clone() => (WatchRule)MemberwiseClone();
}
