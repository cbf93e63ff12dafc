using System;
using System.Runtime.InteropServices;

namespace ColorTuner.Native;

// Dark title bar and rounded corners, plus the acrylic system backdrop on Windows 11 22H2+ (build 22621).
// On older Windows it returns false and the app keeps its flat theme - no crash, just no visible backdrop.
internal static class Dwm
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMWCP_ROUND = 2;
    private const int DWMSBT_TRANSIENTWINDOW = 3; // acrylic-like

    [StructLayout(LayoutKind.Sequential)] private struct MARGINS { public int Left, Right, Top, Bottom; }

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

    public static bool TryEnableAcrylic(IntPtr hwnd)
    {
        try
        {
            // Dark title bar and rounded corners are requested on every build; their results are
            // ignored.
            int dark = 1; DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
            int round = DWMWCP_ROUND; DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
            // Build 22621 is the first that supports the system backdrop attribute.
            if (Win32.WindowsBuild < 22621) return false;
            // Margins of -1 extend the frame over the whole client area so the backdrop shows
            // behind the content.
            var m = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(hwnd, ref m);
            int backdrop = DWMSBT_TRANSIENTWINDOW;
            // Only this call's result decides the return value.
            return DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, 4) == 0;
        }
        catch { return false; }
    }
}
