/*
 * Writes a .sym file and checks Resolve on exact hits, offsets from the nearest lower symbol, an
 * address below every symbol, another module, plain text and a disabled store. Parallel runs are
 * disabled because these tests share settings, license and symbol files and singletons.
 */
using CallHook;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

public class SymbolStoreTests
{
    [Fact]
    public void Reload_then_Resolve_names_addresses_and_passes_the_rest_through()
    {
        Directory.CreateDirectory(SymbolStore.SymbolsDir);
        File.WriteAllLines(Path.Combine(SymbolStore.SymbolsDir, "Demo.DLL.sym"), new[]
        {
            "# comment", "; comment", "// comment",
            "0x1000 Open extra-column",
            "1200 Close",
            "1300 ??_7Widget@@6B@",
        });
        var store = SymbolStore.Instance;
        store.Enabled = true;
        Assert.True(store.Reload() >= 1);

        Assert.Equal("demo!Open", store.Resolve("demo!0x1000"));
        // Module names match regardless of case and are kept as written; 0x1234 minus Close at
        // 0x1200 gives +0x34.
        Assert.Equal("Demo.dll!Close+0x34", store.Resolve("Demo.dll!0x1234"));
        // The ??_7 entry at 0x1300 is not used, so Close at 0x1200 is the nearest, at +0x100.
        Assert.Equal("demo!Close+0x100", store.Resolve("demo!0x1300"));   // the vftable is dropped
        Assert.Equal("demo!0xfff", store.Resolve("demo!0xfff"));
        Assert.Equal("other!0x1000", store.Resolve("other!0x1000"));
        Assert.Equal("not a token", store.Resolve("not a token"));

        store.Enabled = false;
        Assert.Equal("demo!0x1000", store.Resolve("demo!0x1000"));
        store.Enabled = true;
    }
}
