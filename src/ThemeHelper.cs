using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CallHook;

public static class ThemeHelper
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// Asks DWM for a dark title bar. Older Windows refuses the attribute; that is ignored.
    public static void EnableDarkTitleBar(Window window)
    {
        int on = 1;
        try { DwmSetWindowAttribute(new WindowInteropHelper(window).EnsureHandle(), DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int)); }
        catch { }
    }
}
