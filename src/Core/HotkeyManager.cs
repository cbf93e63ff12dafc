/*
 * Registers system-wide hotkeys for a WPF window and runs the matching action when WM_HOTKEY
 * arrives through a hook on the window's HwndSource. Combos are strings such as "Ctrl+Alt+V":
 * TryParse turns them into modifier flags and a virtual key, and Describe builds the same form
 * from captured keys. Ids are chosen by the caller, and registering an id again replaces its
 * binding. Dispose unregisters each id still bound and removes the hook.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Interop;
using ColorTuner.Native;

namespace ColorTuner.Core
{
    public sealed class HotkeyManager : IDisposable
    {
        readonly IntPtr _hwnd;
        readonly Dictionary<int, Action> _actions = new Dictionary<int, Action>();
        readonly HwndSource _source;

        public HotkeyManager(IntPtr hwnd)
        {
            _hwnd = hwnd;
            _source = HwndSource.FromHwnd(hwnd);
            _source.AddHook(WndProc);
        }

        public bool Register(int id, string combo, Action action)
        {
            // Unregistering first lets an id be rebound; if the new combo fails to parse or
            // register, the id is left with no binding.
            Win32.UnregisterHotKey(_hwnd, id);
            _actions.Remove(id);

            if (!TryParse(combo, out uint mods, out uint vk)) return false;
            // MOD_NOREPEAT stops a held combo from firing the action again and again.
            if (!Win32.RegisterHotKey(_hwnd, id, mods | Win32.MOD_NOREPEAT, vk)) return false;
            _actions[id] = action;
            return true;
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only ids bound here are marked handled; all other messages pass on.
            if (msg == Win32.WM_HOTKEY && _actions.TryGetValue(wParam.ToInt32(), out var a))
            {
                handled = true;
                a();
            }
            return IntPtr.Zero;
        }

        public static bool TryParse(string combo, out uint mods, out uint vk)
        {
            mods = 0; vk = 0;
            if (string.IsNullOrWhiteSpace(combo)) return false;
            foreach (var part in combo.Split('+'))
            {
                var t = part.Trim();
                switch (t.ToLowerInvariant())
                {
                    case "ctrl": mods |= Win32.MOD_CONTROL; continue;
                    case "alt": mods |= Win32.MOD_ALT; continue;
                    case "shift": mods |= Win32.MOD_SHIFT; continue;
                    case "win": mods |= Win32.MOD_WIN; continue;
                }
                // A part that isn't a modifier is read as a WPF Key name, ignoring case; a later
                // key part overwrites an earlier one.
                if (!Enum.TryParse(t, true, out Key k)) return false;
                vk = (uint)KeyInterop.VirtualKeyFromKey(k);
            }
            // Both a modifier and a key are required, so "V" alone and "Ctrl+Alt" both fail.
            return mods != 0 && vk != 0;
        }

        public static string Describe(ModifierKeys mods, Key key)
        {
            // Returns null while only a modifier is down, so a capture waits for a real key.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin || key == Key.None)
                return null;
            var parts = new System.Collections.Generic.List<string>();
            if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
            if (parts.Count == 0) return null;
            // Key.ToString gives the enum name that TryParse reads back.
            parts.Add(key.ToString());
            return string.Join("+", parts);
        }

        public void Dispose()
        {
            foreach (var id in _actions.Keys) Win32.UnregisterHotKey(_hwnd, id);
            _actions.Clear();
            _source.RemoveHook(WndProc);
        }
    }
}
