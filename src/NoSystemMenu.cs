using System;
using System.Runtime.InteropServices;

namespace ColorTuner;

// Hides the stock window menu (the one that opens on right-click anywhere along the title bar).
internal static class NoSystemMenu
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern IntPtr Get(IntPtr h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern IntPtr Set(IntPtr h, int i, IntPtr v);

    /// <summary>
    /// -16 is GWL_STYLE and 0x00080000 is WS_SYSMENU; clearing only that bit keeps every other
    /// style flag as it was.
    /// </summary>
    public static void Apply(IntPtr hwnd) =>
        Set(hwnd, -16, new IntPtr(Get(hwnd, -16).ToInt64() & ~0x00080000L));
}
