/*
 * Turns launch-at-login on or off by writing or removing a value under the current user's Run
 * registry key, quoting the running executable's path and adding an --autostart argument; any
 * failure is only logged, so callers get no signal.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace ColorTuner.Core
{
    public static class Autostart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "ColorTuner";

        public static void Set(bool enabled)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    if (k == null) return;
                    if (enabled)
                    {
                        string exe = Process.GetCurrentProcess().MainModule.FileName;
                        k.SetValue(Name, "\"" + exe + "\" --autostart");
                    }
                    else if (k.GetValue(Name) != null) k.DeleteValue(Name, false);
                }
            }
            catch (Exception ex) { Log.Error("Autostart change failed", ex); }
        }
    }
}
