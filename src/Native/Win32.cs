/*
 * Declares the user32 imports and flags that other code uses for foreground hooks and hotkeys, and
 * wraps display enumeration into a list of attached devices. The Windows build number is read from
 * the registry and falls back to Environment.OSVersion.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ColorTuner.Native
{
    /// <summary>The user32 calls behind focus tracking, hotkeys and the display list.</summary>
    internal static class Win32
    {
        public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
        /// <summary>
        /// Out-of-context callbacks run in this process and need the hooking thread to pump
        /// messages.
        /// </summary>
        public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
        /// <summary>
        /// Modifier flags for RegisterHotKey; MOD_NOREPEAT keeps a held key from firing repeatedly.
        /// </summary>
        public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008, MOD_NOREPEAT = 0x4000;
        public const int WM_HOTKEY = 0x0312;

        const uint DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1;
        const uint DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;

        /// <summary>
        /// Whoever passes this delegate to SetWinEventHook must keep it referenced while the hook
        /// lives, or the garbage collector can free it under the native callback.
        /// </summary>
        public delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        /// <summary>
        /// An idProcess and idThread of 0 hook events from every process and thread.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventDelegate proc, uint idProcess, uint idThread, uint flags);
        [DllImport("user32.dll")] public static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        /// <summary>
        /// The W import with Unicode marshalling matches the struct's Unicode strings.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplayDevicesW(string device, uint devNum, ref DISPLAY_DEVICE info, uint flags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DISPLAY_DEVICE
        {
            /// <summary>
            /// Must hold the struct's size before each call, or the call fails.
            /// </summary>
            public int cb;
            /// <summary>
            /// These fixed buffer sizes must match the native struct's layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public uint StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        public sealed class DisplayAdapter
        {
            public string DeviceName;   // e.g. \\.\DISPLAY1
            public string AdapterName;  // the adapter's description, e.g. the GPU's name
            public bool IsPrimary;
        }

        /// <summary>The display devices attached to the desktop, in Windows' order.</summary>
        public static List<DisplayAdapter> GetActiveDisplays()
        {
            var list = new List<DisplayAdapter>();
            var d = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
            // A null device enumerates adapters by index; the loop ends at the first index the
            // call rejects.
            for (uint i = 0; EnumDisplayDevicesW(null, i, ref d, 0); i++)
            {
                // Devices not attached to the desktop are skipped.
                if ((d.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0)
                    list.Add(new DisplayAdapter { DeviceName = d.DeviceName, AdapterName = d.DeviceString,
                                                  IsPrimary = (d.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0 });
                // A fresh struct for each call, keeping only cb, so no strings from the previous
                // device carry over.
                d = new DISPLAY_DEVICE { cb = d.cb };
            }
            return list;
        }

        /// <summary>
        /// The real build number. Environment.OSVersion says 9200 on Windows 10 and 11 unless the
        /// exe carries a compatibility manifest, so the registry is asked instead.
        /// </summary>
        public static int WindowsBuild
        {
            get
            {
                try
                {
                    var v = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", null) as string;
                    // A missing or non-numeric value fails TryParse and falls through to the
                    // fallback.
                    if (int.TryParse(v, out int build)) return build;
                }
                catch { }
                // Also used when reading the registry throws.
                return Environment.OSVersion.Version.Build;
            }
        }
    }
}
