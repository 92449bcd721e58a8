/*
 * Edits, persists and tracks application-wide settings kept as JSON files beside the executable.
 * SettingsWindow copies GlobalSettings.Instance into its controls. On save it fills a clone from
 * them, which Save clamps, writes to settings.json, installs as the new Instance and announces
 * through Changed. GlobalSettings loads once, falling back to a legacy file and then to defaults.
 * InjectedTracker keeps a lock-guarded set of process ids mirrored to injected.json after each
 * change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Proto;
namespace CallHook
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Reflects the apply checkbox at save time; stays false when the dialog is cancelled or
        /// closed without saving.
        /// </summary>
        public bool ApplyNow { get; private set; }

        public SettingsWindow()
        {
            InitializeComponent();
            ThemeHelper.EnableDarkTitleBar(this);
            LoadFrom(GlobalSettings.Instance);
        }

        private void LoadFrom(GlobalSettings s)
        {
            // A mode other than Iat or SingleStep leaves both radios unchecked, and saving then
            // stores Iat.
            ModeIatRadio.IsChecked = s.Mode == Proto.Mode.Iat;
            ModeSsRadio.IsChecked = s.Mode == Proto.Mode.SingleStep;
            CaptureOnAttachChk.IsChecked = s.CaptureOnAttach;
            AllThreadsChk.IsChecked = s.AllThreads;
            FollowChildrenChk.IsChecked = s.FollowChildren;
            CaptureArgsChk.IsChecked = s.CaptureArgs;
            LoaderHooksChk.IsChecked = s.LoaderHooks;
            LoadSymbolsChk.IsChecked = s.LoadSymbols;
            FontSizeBox.Text = s.TraceFontSize.ToString(CultureInfo.InvariantCulture);
            MaxRowsBox.Text = s.MaxRows.ToString(CultureInfo.InvariantCulture);
            MaxSessionsBox.Text = s.MaxSessions.ToString(CultureInfo.InvariantCulture);
            AutoSaveChk.IsChecked = s.AutoSaveSessions;
            AutoUpdateChk.IsChecked = s.AutoUpdate;
            SuppressedModulesBox.Text = string.Join(Environment.NewLine, s.SuppressedModules);
        }

        /// <summary>
        /// Splits on line breaks, commas and semicolons, then trims, lower-cases and strips one
        /// trailing .dll, dropping blanks and duplicates in first-seen order; for example
        /// "Kernel32.DLL, user32;kernel32" yields kernel32 and user32.
        /// </summary>
        private List<string> ParseSuppressedModules()
        {
            var list = new List<string>();
            foreach (var t in SuppressedModulesBox.Text.Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var x = t.Trim().ToLowerInvariant();
                if (x.EndsWith(".dll", StringComparison.Ordinal)) x = x[..^4];
                if (x.Length > 0 && !list.Contains(x)) list.Add(x);
            }
            return list;
        }

        private void OnRestore(object sender, RoutedEventArgs e) => LoadFrom(new GlobalSettings());
        private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Starting from a clone carries over fields with no control here, such as watch rules,
            // global modules and the server, and leaves the live Instance unchanged until Save
            // replaces it.
            var s = GlobalSettings.Instance.Clone();
            s.Mode = ModeSsRadio.IsChecked == true ? Proto.Mode.SingleStep : Proto.Mode.Iat;
            s.CaptureOnAttach = CaptureOnAttachChk.IsChecked == true;
            s.AllThreads = AllThreadsChk.IsChecked == true;
            s.FollowChildren = FollowChildrenChk.IsChecked == true;
            s.CaptureArgs = CaptureArgsChk.IsChecked == true;
            s.LoaderHooks = LoaderHooksChk.IsChecked == true;
            s.LoadSymbols = LoadSymbolsChk.IsChecked == true;
            s.AutoSaveSessions = AutoSaveChk.IsChecked == true;
            s.AutoUpdate = AutoUpdateChk.IsChecked == true;
            s.SuppressedModules = ParseSuppressedModules();
            // Unparsable numbers keep the previous value; Save clamps font size and row limit, so
            // 50 becomes 20 and 500 rows becomes 1000, while MaxSessions is stored as typed.
            if (double.TryParse(FontSizeBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var fs)) s.TraceFontSize = fs;
            if (uint.TryParse(MaxRowsBox.Text.Trim(), out var mr)) s.MaxRows = mr;
            if (uint.TryParse(MaxSessionsBox.Text.Trim(), out var ms)) s.MaxSessions = ms;
            ApplyNow = ApplyChk.IsChecked == true;
            // Save runs before the dialog result is set, so a write failure throws out of this
            // handler before the dialog reports success.
            s.Save();
            DialogResult = true;
            Close();
        }
    }

    public sealed class GlobalSettings
    {
        /// <summary>
        /// The base directory is the fallback when the process path yields no directory.
        /// </summary>
        internal static readonly string Dir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        private static readonly string FilePath = Path.Combine(Dir, "settings.json");
        /// <summary>
        /// Read only when settings.json is absent; every write goes to FilePath, so the legacy file
        /// is never updated.
        /// </summary>
        private static readonly string LegacyFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvdaLin", "CallHook", "settings.json");

        /// <summary>
        /// Enums are written as names, null values are omitted, and output is indented.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };

        public bool CaptureOnAttach { get; set; } = true;

        public Proto.Mode Mode { get; set; }
        public bool AllThreads { get; set; } = false;
        public bool LoaderHooks { get; set; } = true;
        public bool CaptureArgs { get; set; } = true;
        public bool AutoSaveSessions { get; set; } = true;
        public bool AutoUpdate { get; set; } = true;
        public double TraceFontSize { get; set; } = 10.5;
        public uint MaxRows { get; set; } = 20000;
        public uint MaxSessions { get; set; } = 20;
        public bool FollowChildren { get; set; } = true;
        public bool LoadSymbols { get; set; } = true;
        public bool WatchEnabled { get; set; }
        public List<WatchRule> WatchList { get; set; } = new();
        public List<string> SuppressedModules { get; set; } = new();
        public List<string> GlobalModules { get; set; } = new();
        /// Base address of the licence and release server.
        public string Server { get; set; } = "http://localhost:5077";
        public static readonly string[] DefaultModules = {
            "ntdll","kernel32","kernelbase","user32","gdi32","advapi32","ole32","oleaut32",
            "combase","shell32","shlwapi","comctl32","comdlg32","ws2_32","wininet","rpcrt4",
            "msvcrt","ucrtbase","crypt32","secur32","bcrypt","setupapi","version","winmm",
            "gdiplus","dbghelp","psapi","imm32"
        };
        /// <summary>
        /// Created by Load when the type's statics initialize, then replaced by each Save.
        /// </summary>
        public static GlobalSettings Instance { get; private set; } = Load();
        public static event Action? Changed;
        public static GlobalSettings Load()
        {
            try
            {
                var src = File.Exists(FilePath) ? FilePath : (File.Exists(LegacyFilePath) ? LegacyFilePath : "");
                if (src.Length > 0)
                {
                    var loaded = JsonSerializer.Deserialize<GlobalSettings>(File.ReadAllText(src), JsonOpts);
                    if (loaded != null) { loaded.Clamp(); loaded.EnsureModuleDefaults(); return loaded; }
                }
            }
            // An unreadable file is kept as settings.json.bad before the defaults are written over it.
            catch { try { File.Copy(FilePath, FilePath + ".bad", true); } catch { } }
            // Defaults come from the property initializers; EnsureModuleDefaults then fills the
            // module list and writes the file, so a missing or unreadable settings.json is
            // replaced on startup.
            var d = new GlobalSettings(); d.EnsureModuleDefaults(); return d;
        }

        /// <summary>
        /// Bounds only font size to 7–20 and row limit to 1000–200000; for example 25 becomes 20
        /// and 0 rows becomes 1000.
        /// </summary>
        private void Clamp()
        {
            if (TraceFontSize < 7) TraceFontSize = 7;
            if (TraceFontSize > 20) TraceFontSize = 20;
            if (MaxRows < 1000) MaxRows = 1000;
            if (MaxRows > 200000) MaxRows = 200000;
        }

        public void Save()
        {
            Clamp();
            // Unlike EnsureModuleDefaults, write failures are not caught, so they reach the caller
            // before Instance changes.
            Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
            Instance = this;
            Changed?.Invoke();
        }

        /// <summary>
        /// Lists are copied and each watch rule goes through its own Clone, so adding or removing
        /// items in the clone's lists leaves the original's lists untouched.
        /// </summary>
        public GlobalSettings Clone() => new()
        {
            CaptureOnAttach = CaptureOnAttach, Mode = Mode, AllThreads = AllThreads,
            LoaderHooks = LoaderHooks, CaptureArgs = CaptureArgs, AutoSaveSessions = AutoSaveSessions,
            AutoUpdate = AutoUpdate, TraceFontSize = TraceFontSize, MaxRows = MaxRows, MaxSessions = MaxSessions,
            FollowChildren = FollowChildren, LoadSymbols = LoadSymbols, WatchEnabled = WatchEnabled,
            WatchList = WatchList.Select(r => r.Clone()).ToList(),
            SuppressedModules = new List<string>(SuppressedModules),
            GlobalModules = new List<string>(GlobalModules),
            Server = Server
        };

        private void EnsureModuleDefaults()
        {
            // A non-empty list is kept as is; only an empty list is reset to DefaultModules and
            // saved, with write failures swallowed.
            if (GlobalModules.Count > 0) return;
            GlobalModules = new List<string>(DefaultModules);
            try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts)); } catch { }
        }
    }

    public static class InjectedTracker
    {
        private static readonly string Dir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        private static readonly string FilePath = Path.Combine(Dir, "injected.json");
        private static readonly object Gate = new();
        /// <summary>
        /// Loaded once at type initialization; a missing, unreadable or null file gives an empty
        /// set.
        /// </summary>
        private static readonly HashSet<int> Pids = Load();

        private static HashSet<int> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var l = JsonSerializer.Deserialize<List<int>>(File.ReadAllText(FilePath));
                    if (l != null) return new HashSet<int>(l);
                }
            }
            catch { }
            return new HashSet<int>();
        }
        private static void Save() { try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, JsonSerializer.Serialize(Pids.ToList())); } catch { } }
        /// <summary>
        /// Saves only when the set actually changed, so a repeated pid causes no write; saving
        /// inside the lock keeps file writes ordered.
        /// </summary>
        public static void Add(int pid) { lock (Gate) { if (Pids.Add(pid)) Save(); } }
        public static void Remove(int pid) { lock (Gate) { if (Pids.Remove(pid)) Save(); } }
        /// <summary>
        /// Returns a copy so callers can iterate without holding the lock.
        /// </summary>
        public static int[] Snapshot() { lock (Gate) return Pids.ToArray(); }
    }
}
