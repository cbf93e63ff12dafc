/*
 * Reports the focused program's process name through Changed. Both a foreground-change WinEvent
 * hook and a 1.5-second DispatcherTimer poll feed Check. Check drops repeats first by window
 * handle and then by process name, so moving between two windows of the same program raises
 * nothing. The constructor checks once right away, so CurrentProcess is set before any event.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;
using ColorTuner.Native;

namespace ColorTuner.Core
{
    /// <summary>
    /// Reports the program that currently has focus. Hooked, with a poll
    /// behind it as a fallback.
    /// </summary>
    public sealed class ForegroundWatcher : IDisposable
    {
        /// <summary>
        /// Kept in a field so the delegate is not collected while the hook still uses it.
        /// </summary>
        readonly Win32.WinEventDelegate _proc;  // must stay alive: the OS calls it
        readonly IntPtr _hook;
        readonly DispatcherTimer _poll;
        public event Action<string> Changed;
        public string CurrentProcess { get; private set; } = "";

        public ForegroundWatcher()
        {
            _proc = (hook, evt, hwnd, idObj, idChild, thread, time) => Check(hwnd);
            _hook = Win32.SetWinEventHook(Win32.EVENT_SYSTEM_FOREGROUND, Win32.EVENT_SYSTEM_FOREGROUND,
                                          IntPtr.Zero, _proc, 0, 0, Win32.WINEVENT_OUTOFCONTEXT);

            _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            _poll.Tick += (s, e) => Check(Win32.GetForegroundWindow());
            _poll.Start();
            Check(Win32.GetForegroundWindow());
        }

        IntPtr _lastHwnd = IntPtr.Zero;

        void Check(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || hwnd == _lastHwnd) return;
            // The handle is stored before the name lookup, so a window whose name can't be read
            // isn't retried until focus moves to another handle.
            _lastHwnd = hwnd;

            string name = NameOf(hwnd);
            if (string.IsNullOrEmpty(name) || name == CurrentProcess) return;
            CurrentProcess = name;
            Changed?.Invoke(name);
        }

        static string NameOf(IntPtr hwnd)
        {
            try
            {
                Win32.GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid == 0) return "";
                // Any failure, such as the process exiting between the two calls, gives "", which
                // Check ignores.
                using (var p = Process.GetProcessById((int)pid)) return p.ProcessName;
            }
            catch { return ""; }
        }

        public void Dispose()
        {
            _poll.Stop();
            if (_hook != IntPtr.Zero) Win32.UnhookWinEvent(_hook);
        }
    }
}
