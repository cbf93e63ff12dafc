using System.Collections.Generic;
using System.Linq;
using ColorTuner.Licensing;

namespace ColorTuner.Core
{
    /// <summary>
    /// The rules that decide what reaches the screen: which profile is active, whether the boost
    /// may be applied at all, and what the hotkeys change. Kept free of WPF types, so they run and
    /// are tested where WPF doesn't exist.
    /// </summary>
    public sealed class Tuner
    {
        public AppSettings Settings { get; }
        public ColorEngine Engine { get; }
        public LicenseClient License { get; }
        /// <summary>The process that has focus, as ForegroundWatcher reports it.</summary>
        public string Foreground { get; set; } = "";

        public Tuner(AppSettings settings, ColorEngine engine, LicenseClient license)
        {
            Settings = settings; Engine = engine; License = license;
        }

        /// <summary>With AutoSwitch, the first enabled game that has focus; else the Desktop profile.</summary>
        public Profile Active
        {
            get
            {
                if (!Settings.AutoSwitch) return Settings.Desktop;
                return Settings.Games.FirstOrDefault(p => p.Enabled && p.Matches(Foreground)) ?? Settings.Desktop;
            }
        }

        /// <summary>The boost reaches the screen only while it is on and the licence is valid.</summary>
        public bool Boosting => Settings.BoostEnabled && License.IsValid;

        public string Status => !License.IsValid ? "locked, no valid licence" : !Settings.BoostEnabled ? "boost paused" : Active.Name;

        public void StartEngine()
        {
            Engine.Init(Settings.Engine);
            // After a crash (Dirty still set) the screen still shows our boost, so the level stored
            // before it stands; otherwise what the driver has now is the user's own level.
            if (!Settings.Dirty || Settings.OriginalVibrance == null)
            {
                Settings.OriginalVibrance = Engine.CurrentVibranceAtStart;
                SettingsStore.Save(Settings);
            }
            Engine.RestoreVibrance = Settings.OriginalVibrance.Value;
        }

        public void Apply()
        {
            bool boosting = Boosting;
            if (boosting) Engine.Apply(Active.Settings);
            else Engine.Restore();
            if (Settings.Dirty == boosting) return;
            Settings.Dirty = boosting;
            SettingsStore.Save(Settings);
        }

        /// <summary>
        /// Copies the look after the one the active profile shows into it: the next of My looks,
        /// or of the presets while there are none. Returns the look's name.
        /// </summary>
        public string NextLook()
        {
            var looks = Settings.MyLooks.Count > 0
                ? Settings.MyLooks.Select(l => new KeyValuePair<string, ColorSettings>(l.Name, l.Settings)).ToList()
                : Preset.All.Select(p => new KeyValuePair<string, ColorSettings>(p.Name, p.Settings)).ToList();
            var profile = Active;
            // A profile that shows none of them starts at the first.
            int at = looks.FindIndex(l => l.Value.SameAs(profile.Settings));
            var next = looks[(at + 1) % looks.Count];
            profile.Settings = next.Value.Clone();
            return next.Key;
        }

        /// <summary>Adds a game profile; a process typed with ".exe" is stored bare, as Matches compares it.</summary>
        public Profile AddGame(string name, string exe)
        {
            var parts = (exe ?? "").Split(';').Select(s => s.Trim())
                .Select(s => s.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase) ? s.Substring(0, s.Length - 4) : s)
                .Where(s => s.Length > 0).ToList();
            if (parts.Count == 0) return null;
            var p = new Profile { Name = string.IsNullOrWhiteSpace(name) ? parts[0] : name.Trim(), Exe = string.Join(";", parts) };
            Settings.Profiles.Add(p);
            return p;
        }

        /// <summary>Saves a copy under My looks; false once AppSettings.MaxLooks are saved.</summary>
        public bool SaveLook(string name, ColorSettings settings)
        {
            if (Settings.MyLooks.Count >= AppSettings.MaxLooks) return false;
            Settings.MyLooks.Add(new SavedLook { Name = string.IsNullOrWhiteSpace(name) ? "My look" : name.Trim(), Settings = settings.Clone() });
            return true;
        }

        public void Exit()
        {
            if (Settings.RestoreOnExit)
            {
                Engine.Dispose();
                Settings.Dirty = false;
            }
            SettingsStore.Save(Settings);
        }
    }
}
