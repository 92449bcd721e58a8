/*
 * Loads per-module symbol tables from files in SymbolsDir and rewrites `module!0x<rva>` tokens
 * into symbol names. Reload parses every file with a known extension and merges files that
 * normalise to the same module. It then swaps in the whole table under a lock, so readers see
 * either the old set or the new one. Resolve takes one module's arrays under that lock and
 * binary-searches them outside it, which relies on Reload replacing arrays rather than changing
 * them.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CallHook;

/// Static .sym data resolution: sorted arrays per module + binary search.
/// .sym line format: `hex_rva space demangled_name`, `#`/`*`/`;`/`//` comments. Module-relative so ASLR doesn't matter.
public sealed class SymbolStore
{
    public static SymbolStore Instance { get; } = new();
    /// <summary>
    /// When false, Resolve returns every token unchanged.
    /// </summary>
    public bool Enabled { get; set; } = true;

    private static readonly string[] SymExts = { ".sym", ".txt", ".map", ".symbols" };
    private static readonly string[] BinExts = { ".dll", ".exe" };

    /// <summary>
    /// Per module: RVAs in ascending order, with names at the same index. Keys are lowercase module
    /// names with extensions stripped by NormModule.
    /// </summary>
    private readonly Dictionary<string,(ulong[] Rvas, string[] Names)> _mods =
        new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>
    /// The symbols folder beside the executable, or beside the app base when the process path is
    /// unknown; SymbolDownloader writes its files here.
    /// </summary>
    public static string SymbolsDir =>
        Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)
                     ?? AppContext.BaseDirectory, "symbols");

    public int ModuleCount { get { lock (_gate) return _mods.Count; } }

    /// <summary>
    /// Returns the number of modules loaded. A file that throws or yields no entries is skipped,
    /// and an unreadable folder leaves the store empty after the swap.
    /// </summary>
    public int Reload()
    {
        var staged = new Dictionary<string,(ulong[], string[])>(StringComparer.Ordinal);
        try
        {
            Directory.CreateDirectory(SymbolsDir);
            foreach (var f in Directory.EnumerateFiles(SymbolsDir))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (Array.IndexOf(SymExts, ext) < 0) continue;
                try
                {
                    var pairs = ParseFile(f);
                    if (pairs.Count == 0) continue;
                    string mod = NormModule(Path.GetFileName(f));
                    // Example: foo.sym and foo.txt both map to module foo; on shared RVAs the
                    // entry from the file enumerated later wins, and the earlier file adds the
                    // rest.
                    if (staged.TryGetValue(mod, out var prev))
                        foreach (var (k, v) in Zip(prev)) pairs.TryAdd(k, v);   // earlier files only fill gaps
                    var rvas = new List<ulong>(pairs.Keys);
                    // Resolve's binary search depends on this ascending order.
                    rvas.Sort();
                    var names = new string[rvas.Count];
                    for (int i = 0; i < rvas.Count; i++) names[i] = pairs[rvas[i]];
                    staged[mod] = (rvas.ToArray(), names);
                }
                catch { /* skip malformed file */ }
            }
        }
        catch { /* symbols dir missing/unreadable -> empty store */ }

        lock (_gate)
        {
            // Modules absent from this reload are dropped.
            _mods.Clear();
            foreach (var kv in staged) _mods[kv.Key] = kv.Value;
        }
        return staged.Count;
    }

    /// <summary>
    /// Turns a staged pair of arrays back into RVA/name pairs for merging.
    /// </summary>
    private static IEnumerable<KeyValuePair<ulong,string>> Zip((ulong[] Rvas, string[] Names) t)
    {
        for (int i = 0; i < t.Rvas.Length; i++)
            yield return new KeyValuePair<ulong,string>(t.Rvas[i], t.Names[i]);
    }

    /// Token `<module>!0x<hex>` -> `<module>!<name>` or `<module>!<name>+0x<hex>`; unknown tokens pass through.
    public string Resolve(string? token)
    {
        // A null or empty token is returned as is.
        if (!Enabled || string.IsNullOrEmpty(token)) return token!;

        int bang = token.IndexOf('!');
        // Requires a non-empty module name and at least one character after "!0x"; only a
        // lowercase x is accepted.
        if (bang <= 0 || bang + 3 >= token.Length) return token;
        if (token[bang + 1] != '0' || token[bang + 2] != 'x') return token;

        // Hex digits = the whole tail; a trailing `+0x<int-hex>` would read as huge, so stop at the first non-hex char.
        int hexStart = bang + 3;
        string hexPart = token[hexStart..];
        int hexLen = 0;
        while (hexLen < hexPart.Length && Uri.IsHexDigit(hexPart[hexLen])) hexLen++;
        if (hexLen == 0 ||
            !ulong.TryParse(hexPart.AsSpan(0, hexLen), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out ulong rva))
            return token;

        string module = token[..bang];
        ulong[]? rvas; string[]? names;
        lock (_gate)
        {
            // Lookup goes through NormModule, so case and .dll/.exe or symbol-file extensions in
            // the token do not matter.
            if (!_mods.TryGetValue(NormModule(module), out var pair)) return token;
            rvas = pair.Rvas; names = pair.Names;
        }
        if (rvas.Length == 0) return token;

        // Finds the last RVA not above the target. Example: RVAs 0x1000, 0x1a20 and 0x2000 with
        // target 0x1a30 give best=1 and delta 0x10, so the result is "mod!Name+0x10".
        int lo = 0, hi = rvas.Length - 1, best = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (rvas[mid] <= rva) { best = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        // A target below the first known symbol is left unresolved.
        if (best < 0) return token;

        ulong delta = rva - rvas[best];
        return delta == 0
            ? $"{module}!{names[best]}"
            : $"{module}!{names[best]}+0x{delta:x}";
    }

    /// <summary>
    /// At most one symbol-file extension is stripped, then at most one binary extension, so "
    /// Foo.DLL.sym " becomes "foo".
    /// </summary>
    private static string NormModule(string name)
    {
        name = name.Trim().ToLowerInvariant();
        foreach (var e in SymExts) if (name.EndsWith(e, StringComparison.Ordinal)) { name = name[..^e.Length]; break; }
        foreach (var e in BinExts) if (name.EndsWith(e, StringComparison.Ordinal)) { name = name[..^e.Length]; break; }
        return name;
    }

    [DllImport("dbghelp.dll", CharSet = CharSet.Ansi)]
    private static extern uint UnDecorateSymbolName(string name, StringBuilder outBuf, uint maxLen, uint flags);
    private const uint UNDNAME_NAME_ONLY = 0x1000;

    /// <summary>
    /// Reads lines of a hex address (0x optional) followed by a name. The name ends at the next
    /// whitespace, so trailing fields are ignored, and a repeated RVA keeps the last line's name.
    /// </summary>
    private static Dictionary<ulong,string> ParseFile(string path)
    {
        var d = new Dictionary<ulong,string>();
        foreach (var raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == '*' || line[0] == ';' ||
                line.StartsWith("//", StringComparison.Ordinal)) continue;

            int ws = IndexOfWs(line);
            // A negative result means the line has no whitespace: an address with no name, so the
            // line is skipped.
            if (ws <= 0) continue;

            string addr = line[..ws];
            if (addr.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) addr = addr[2..];
            if (addr.Length == 0) continue;
            if (!ulong.TryParse(addr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong rva)) continue;

            string rest = line[ws..].TrimStart();
            if (rest.Length == 0) continue;

            int nameEnd = IndexOfWs(rest);
            string name = nameEnd < 0 ? rest : rest[..nameEnd];
            if (name.Length == 0) continue;

            // Data symbols (??_C@ string literals, ??_7/??_8 vftables, ??_R RTTI) are not code;
            // drop them at load so only executable symbols remain.
            if (IsDataSymbol(name)) continue;

            d[rva] = Demangle(name);
        }
        return d;
    }

    private static bool IsDataSymbol(string n) =>
        n.StartsWith("??_C", StringComparison.Ordinal) || n.StartsWith("??_7", StringComparison.Ordinal) ||
        n.StartsWith("??_8", StringComparison.Ordinal) || n.StartsWith("??_R", StringComparison.Ordinal);

    /// dbghelp name-only demangle -> bare `Class::Method`; non-`?` names pass through.
    private static string Demangle(string name)
    {
        if (name.Length == 0 || name[0] != '?') return name;
        try
        {
            var buf = new StringBuilder(2048);
            if (UnDecorateSymbolName(name, buf, (uint)buf.Capacity, UNDNAME_NAME_ONLY) > 0
                && buf.Length > 0)
            {
                return buf.ToString();   // spaces stay, e.g. "operator new"; the name is not re-parsed
            }
        }
        catch { }
        return name;   // not a decorated name, or dbghelp unavailable
    }

    /// <summary>
    /// Returns -1 when s contains no whitespace.
    /// </summary>
    private static int IndexOfWs(string s)
    {
        for (int i = 0; i < s.Length; i++) if (char.IsWhiteSpace(s[i])) return i;
        return -1;
    }
}
