/*
 * Builds per-module symbol files for a fixed list of system DLLs, plus any .NET runtime and
 * Framework DLLs found on disk. Run walks the list from TargetDlls. For each native image,
 * ReadPdbId pulls the CodeView PDB name and key, and DownloadPdb fetches that PDB from the public
 * symbol server into a temp cache unless it is already there. EnumModule then loads the image
 * through dbghelp and writes sorted rva/name lines into SymbolStore.SymbolsDir. All dbghelp calls
 * share one session handle opened in Run and one fixed load base, so modules are loaded,
 * enumerated and unloaded one at a time. SymCleanup runs even when a module fails or the run is
 * cancelled.
 */
using System.IO;
using System.Net.Http;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Text;

namespace CallHook;

/// Pre-fetch Microsoft public symbols for the system/.NET core DLLs the target graph imports.
/// PDBs are cached under %TEMP%/callhook-pdbcache MS-symbol-server format; each module is
/// loaded in dbghelp and flattened with SymEnumSymbols into symbols\<module>.sym when public
/// names enumerate.
public static class SymbolDownloader
{
    /// <summary>
    /// Symbol-server root; DownloadPdb appends &lt;pdb&gt;/&lt;key&gt;/&lt;pdb&gt; to it.
    /// </summary>
    private const string Server = "https://msdl.microsoft.com/download/symbols";

    private const uint SYMOPT_DEFERRED_LOADS  = 0x00000004;
    private const uint SYMOPT_AUTO_PUBLICS    = 0x00010000;
    private const uint SYMOPT_FAVOR_COMPRESSED = 0x00800000;
    private const uint UNDNAME_NAME_ONLY = 0x1000;

    /// <summary>
    /// Every module is loaded at this same base, which works because each one is unloaded before
    /// the next loads; EnumModule subtracts it from each symbol address to get the RVA written to
    /// the .sym file.
    /// </summary>
    private const ulong Base = 0x10000000;

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool SymInitialize(nint hProcess, string? userPath, bool fInvadeProcess);
    [DllImport("dbghelp.dll")] private static extern uint SymSetOptions(uint options);
    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool SymSetSearchPath(nint hProcess, string searchPath);
    [DllImport("dbghelp.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern ulong SymLoadModuleEx(nint hProcess, nint hFile,
        string imageName, string? moduleName, ulong baseAddr, uint size, nint data, uint flags);
    [DllImport("dbghelp.dll")]
    private static extern bool SymEnumSymbols(nint hProcess, ulong baseAddr,
        string? mask, SymEnumProc cb, nint ctx);
    [DllImport("dbghelp.dll")]
    private static extern bool SymUnloadModule64(nint hProcess, ulong baseAddr);
    [DllImport("dbghelp.dll")]
    private static extern bool SymCleanup(nint hProcess);

    [DllImport("dbghelp.dll", CharSet = CharSet.Ansi)]
    private static extern uint UnDecorateSymbolName(string name, StringBuilder outBuf, uint maxLen, uint flags);

    /// <summary>
    /// Matches the decorated-name prefixes for string literals, vftables and RTTI; EnumModule drops
    /// these so only code addresses reach the .sym file.
    /// </summary>
    private static bool IsDataSymbol(string n) =>
        n.StartsWith("??_C", StringComparison.Ordinal) || n.StartsWith("??_7", StringComparison.Ordinal) ||
        n.StartsWith("??_8", StringComparison.Ordinal) || n.StartsWith("??_R", StringComparison.Ordinal);

    /// <summary>
    /// Only names starting with '?' are treated as decorated, and others return unchanged. Spaces
    /// in the undecorated name are removed because SymbolStore.ParseFile ends a name at the first
    /// whitespace, so "operator new" is written as "operatornew". A zero return, an empty buffer or
    /// an exception from the native call returns the original name.
    /// </summary>
    private static string Demangle(string name)
    {
        if (name.Length == 0 || name[0] != '?') return name;
        try
        {
            var buf = new StringBuilder(2048);
            if (UnDecorateSymbolName(name, buf, (uint)buf.Capacity, UNDNAME_NAME_ONLY) > 0
                && buf.Length > 0)
            {
                string u = buf.ToString();
                return u.IndexOf(' ') >= 0 ? u.Replace(" ", "") : u;
            }
        }
        catch { }
        return name;
    }

    /// <summary>
    /// Run totals: modules that produced a non-empty .sym, total lines written, PDBs fetched,
    /// images skipped (no PDB id or no code symbols) and images that failed.
    /// </summary>
    public sealed record Result(int Modules, long Symbols, int Downloaded, int Skipped, int Failed);

    /// <summary>
    /// Progress goes to log when given. Cancellation is checked before each module and during
    /// downloads, and OperationCanceledException propagates after SymCleanup; any other per-module
    /// exception only increments failed.
    /// </summary>
    public static Result Run(IProgress<string>? log, CancellationToken ct)
    {
        string outDir = SymbolStore.SymbolsDir;
        Directory.CreateDirectory(outDir);
        // The cache uses the symbol-server layout <cache>/<pdb>/<key>/<pdb>, so a PDB already
        // present is reused on later runs without downloading.
        string pdbCache = Path.Combine(Path.GetTempPath(), "callhook-pdbcache");
        Directory.CreateDirectory(pdbCache);

        var dlls = TargetDlls();
        log?.Report($"scanning {dlls.Count} modules…");

        int modules = 0, downloaded = 0, skipped = 0, failed = 0;
        long symbols = 0;
        // Value passed as the session handle to every dbghelp call in this run.
        nint h = new nint(0xCA11);

        // Set before SymInitialize so the options apply to the session opened below.
        SymSetOptions(SYMOPT_DEFERRED_LOADS | SYMOPT_AUTO_PUBLICS | SYMOPT_FAVOR_COMPRESSED);
        if (!SymInitialize(h, pdbCache, false))
            throw new InvalidOperationException("dbghelp SymInitialize failed (" +
                Marshal.GetLastWin32Error() + ").");

        try
        {
            foreach (var dll in dlls)
            {
                ct.ThrowIfCancellationRequested();
                string mod = Path.GetFileNameWithoutExtension(dll);
                try
                {
                    var id = ReadPdbId(dll);
                    if (id is null) { skipped++; continue; }

                    // Example: foo.pdb with key K is looked for at <cache>/foo.pdb/K/foo.pdb.
                    string pdbDir = Path.Combine(pdbCache, id.Pdb, id.Key);
                    string pdb = Path.Combine(pdbDir, id.Pdb);
                    if (!File.Exists(pdb))
                    {
                        log?.Report($"downloading {id.Pdb}…");
                        // A failed download counts as failed, and EnumModule is not called for
                        // that image.
                        if (!DownloadPdb(id, pdb, ct)) { failed++; continue; }
                        downloaded++;
                    }

                    int n = EnumModule(h, dll, pdbDir, outDir, mod);
                    // Zero written symbols (load failure, nothing enumerated, or only data
                    // symbols) counts as skipped, not failed.
                    if (n > 0) { modules++; symbols += n; log?.Report($"{mod}  {n} symbols"); }
                    else skipped++;
                }
                catch (OperationCanceledException) { throw; }
                catch { failed++; }
            }
        }
        finally { SymCleanup(h); }

        return new Result(modules, symbols, downloaded, skipped, failed);
    }

    /// <summary>
    /// Shape of dbghelp's enumeration callback: pSymInfo points to a SYMBOL_INFO record, and
    /// returning true continues enumeration.
    /// </summary>
    private delegate bool SymEnumProc(nint pSymInfo, uint symSize, nint ctx);

    /// Collects (rva, name) for real code symbols, writes a sorted `<mod>.sym`.
    private static int EnumModule(nint h, string dll, string pdbDir, string outDir, string mod)
    {
        // Narrowing the search path to this PDB's cache folder lets dbghelp find the file just
        // downloaded or cached.
        SymSetSearchPath(h, pdbDir);
        // A zero base means the image could not be loaded, so nothing is written.
        if (SymLoadModuleEx(h, 0, dll, null, Base, 0, 0, 0) == 0) return 0;

        // Keyed by RVA, so a repeated address keeps the last name enumerated and the file comes
        // out in ascending RVA order.
        var syms = new SortedDictionary<ulong, string>();
        try
        {
            SymEnumProc cb = (p, sz, ctx) =>
            {
                // Offsets 56, 76 and 84 are the Address, NameLen and Name fields of the 64-bit
                // SYMBOL_INFO layout.
                long addr = Marshal.ReadInt64(p, 56);
                int nameLen = Marshal.ReadInt32(p, 76);
                // Names with a length outside 1..4096 are skipped rather than read.
                if (nameLen <= 0 || nameLen > 4096) return true;
                string name = Marshal.PtrToStringAnsi(p + 84, nameLen) ?? "";
                if (name.Length == 0) return true;
                // Example: a symbol at 0x10001A20 gives RVA 0x1A20.
                ulong rva = (ulong)(addr - (long)Base);
                syms[rva] = name;
                return true;
            };
            // The "*" mask enumerates every symbol of the module loaded at Base.
            SymEnumSymbols(h, Base, "*", cb, 0);
        }
        finally { SymUnloadModule64(h, Base); }

        // No file is created when nothing was enumerated, so an existing .sym for that module
        // stays as it was.
        if (syms.Count == 0) return 0;

        // Overwrites any existing <mod>.sym, writing ASCII.
        using var sw = new StreamWriter(Path.Combine(outDir, mod + ".sym"), false, Encoding.ASCII);
        int n = 0;
        foreach (var (rva, name) in syms)
        {
            if (IsDataSymbol(name)) continue;                 // vftables/RTTI are not code -- noise
            // Each line is a lowercase hex RVA without 0x, a space and the name, e.g. "1a20
            // CFoo::Bar".
            sw.WriteLine($"{rva:x} {Demangle(name)}");
            n++;
        }
        // Counts written lines, not enumerated symbols, so a module with only data symbols returns
        // 0.
        return n;
    }

    /// CodeView GUID(32 hex, no dashes)+Age(hex) = symstore key; PDB filename = server path.
    private sealed record PdbId(string Pdb, string Key);

    /// <summary>
    /// Returns null for IL-only images, for images whose CodeView entries name no .pdb, and for any
    /// image that cannot be opened or parsed; only the first matching CodeView entry is used.
    /// </summary>
    private static PdbId? ReadPdbId(string dll)
    {
        try
        {
            using var fs = File.OpenRead(dll);
            using var pe = new PEReader(fs);
            // IL-only managed assemblies are skipped.
            if (pe.PEHeaders.CorHeader is { } cor && (cor.Flags & CorFlags.ILOnly) != 0) return null;
            foreach (var e in pe.ReadDebugDirectory())
            {
                if (e.Type != DebugDirectoryEntryType.CodeView) continue;
                var cv = pe.ReadCodeViewDebugDirectoryData(e);
                string name = Path.GetFileName(cv.Path);
                if (!name.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)) continue;
                // The GUID becomes 32 uppercase hex digits and the age is appended in hex, so age
                // 1 gives a 33-character key ending in "1".
                string key = cv.Guid.ToString("N").ToUpperInvariant() + cv.Age.ToString("X");
                return new PdbId(name, key);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Shared by all downloads; its 4-minute timeout surfaces as OperationCanceledException, which
    /// DownloadPdb treats as an ordinary failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(4) };

    /// <summary>
    /// Returns true only after the whole body has been copied to dest; any other outcome returns
    /// false.
    /// </summary>
    private static bool DownloadPdb(PdbId id, string dest, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            var url = $"{Server}/{id.Pdb}/{id.Key}/{id.Pdb}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.UserAgent.ParseAdd("Microsoft-Symbol-Server/10.0.0.0");
            // Completing on headers lets the body stream straight to disk instead of being
            // buffered in memory first.
            using var resp = Http.Send(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return false;
            using var srcStream = resp.Content.ReadAsStream(ct);
            using var dst = File.Create(dest);
            srcStream.CopyTo(dst);
            return true;
        }
        // Only the caller's cancellation escapes; the client's timeout is one failed download.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            // Deleting a partial PDB keeps the next run from taking it as cached.
            if (File.Exists(dest)) try { File.Delete(dest); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Collects the listed system DLLs that exist, then every DLL under the dotnet shared and
    /// host/fxr trees, the top-level dotnet folder, and both Framework v4.0.30319 folders. Missing
    /// files or folders add nothing, and duplicate paths are removed case-insensitively.
    /// </summary>
    private static List<string> TargetDlls()
    {
        var list = new List<string>();
        string win = Environment.GetFolderPath(Environment.SpecialFolder.System);
        string[] core =
        {
            "ntdll","kernel32","kernelbase","win32u","user32","gdi32","gdi32full","advapi32","sechost",
            "rpcrt4","combase","ole32","oleaut32","shell32","shlwapi","shcore","comctl32","comdlg32",
            "ws2_32","mswsock","iphlpapi","dnsapi","winhttp","wininet","urlmon","crypt32","bcrypt",
            "ncrypt","secur32","cryptbase","msvcrt","ucrtbase","psapi","version","setupapi","cfgmgr32",
            "powrprof","imm32","uxtheme","dwmapi","dxgi","d3d11","d2d1","gdiplus","winmm","propsys",
            "netapi32","userenv","wtsapi32","kernel.appcore","ntmarta","clbcatq","msctf","oleacc",
            "mscoree","mscoreei"
        };
        foreach (var c in core) Add(list, Path.Combine(win, c + ".dll"));

        string dotnet = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet");
        if (Directory.Exists(dotnet))
        {
            AddGlob(list, Path.Combine(dotnet, "shared"), "*.dll");
            AddGlob(list, Path.Combine(dotnet, "host", "fxr"), "*.dll");
            foreach (var d in SafeFiles(dotnet, "*.dll", SearchOption.TopDirectoryOnly)) Add(list, d);
        }
        foreach (var fw in new[]{ "Framework64", "Framework" })
            AddGlob(list, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Microsoft.NET", fw, "v4.0.30319"), "*.dll");

        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void Add(List<string> list, string path) { if (File.Exists(path)) list.Add(path); }

    private static void AddGlob(List<string> list, string root, string pat)
    {
        foreach (var f in SafeFiles(root, pat, SearchOption.AllDirectories)) list.Add(f);
    }

    /// <summary>
    /// Reading the listing into an array inside the try means access errors during enumeration
    /// yield an empty result instead of escaping.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string root, string pat, SearchOption opt)
    {
        try { return Directory.Exists(root) ? Directory.EnumerateFiles(root, pat, opt).ToArray() : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }
}
