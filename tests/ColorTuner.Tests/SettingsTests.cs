/*
 * Checks how ColorSettings.Clamp bounds values, how Profile matches process names, and the rule
 * that AppSettings keeps one Desktop profile at the front. It also checks that SettingsStore
 * survives a save and load and copes with edited or broken files. These tests write the real
 * settings.json under SettingsStore.Folder. Each Load therefore reads whatever the last save or
 * write left, which is why the assembly runs its tests one at a time.
 */
using System.IO;
using ColorTuner.Core;
using Xunit;

namespace ColorTuner.Tests
{
    public class SettingsTests
    {
        static readonly string SettingsFile = Path.Combine(SettingsStore.Folder, "settings.json");

        /// <summary>
        /// Temperature rounds to the nearest 100, with 50 rounding up, and is then held to
        /// 4000..9000. So 9960 becomes 10000, then 9000, and 3949 becomes 3900, then 4000. The
        /// other fields show the bounds hit here: Vibrance 0 at the low end, Saturation 300 and
        /// Brightness 50 at the high end, Contrast -50 and Gamma 50 at the low end, and Shadows 100
        /// at the high end.
        /// </summary>
        [Theory]
        [InlineData(6549, 6500)]
        [InlineData(6550, 6600)]
        [InlineData(9960, 9000)]
        [InlineData(3949, 4000)]
        public void Clamp_rounds_temperature_to_100K_then_keeps_it_in_range(int given, int expected)
        {
            var s = new ColorSettings { Temperature = given, Vibrance = -5, Saturation = 301, Brightness = 99, Contrast = -99, Gamma = 10, Shadows = 101 };
            s.Clamp();
            Assert.Equal(expected, s.Temperature);
            Assert.True(s.SameAs(new ColorSettings { Temperature = expected, Vibrance = 0, Saturation = 300, Brightness = 50, Contrast = -50, Gamma = 50, Shadows = 100 }));
        }

        [Fact]
        public void A_profile_matches_any_of_its_trimmed_processes_ignoring_case()
        {
            // Exe holds names separated by ';'. Each name is trimmed and must match the whole
            // foreground name, ignoring case, so "r5" does not match. An empty foreground name or
            // an empty Exe never matches.
            var apex = new Profile { Name = "Apex", Exe = "R5Apex ; r5apex_dx12" };
            Assert.True(apex.Matches("r5apex"));
            Assert.True(apex.Matches("R5APEX_DX12"));
            Assert.False(apex.Matches("r5"));
            Assert.False(apex.Matches(""));
            Assert.False(new Profile { Exe = "" }.Matches("explorer"));
        }

        [Fact]
        public void AppSettings_keeps_exactly_one_Desktop_profile_first()
        {
            // Reading Desktop creates it and puts it at index 0 even after a game was added. Later
            // reads return the same object, and Games leaves it out.
            var s = new AppSettings();
            s.Profiles.Add(new Profile { Name = "cs2", Exe = "cs2" });
            var d = s.Desktop;
            Assert.Same(d, s.Profiles[0]);
            Assert.Same(d, s.Desktop);
            Assert.Equal(2, s.Profiles.Count);
            Assert.Single(s.Games);
        }

        [Fact]
        public void Settings_survive_a_save_and_load()
        {
            // Every field gets a value off its default, so a field lost in the save shows up as a
            // mismatch.
            var s = new AppSettings { AutoSwitch = false, Engine = EngineMode.Driver, HotkeyToggle = "Ctrl+Shift+F9", OriginalVibrance = 42 };
            s.Desktop.Settings.Vibrance = 80;
            s.Profiles.Add(new Profile { Name = "VALORANT", Exe = "VALORANT-Win64-Shipping", Settings = new ColorSettings { Saturation = 250, Shadows = 30 } });
            s.MyLooks.Add(new SavedLook { Name = "Night", Settings = new ColorSettings { Gamma = 140 } });
            SettingsStore.Save(s);
            SettingsStore.Save(s); // the second save replaces the first file

            var back = SettingsStore.Load();
            Assert.False(back.AutoSwitch);
            Assert.Equal(EngineMode.Driver, back.Engine);
            Assert.Equal("Ctrl+Shift+F9", back.HotkeyToggle);
            Assert.Equal(42, back.OriginalVibrance);
            Assert.Equal(80, back.Desktop.Settings.Vibrance);
            // The game is at index 1 because Desktop takes index 0.
            Assert.True(back.Profiles[1].Settings.SameAs(s.Profiles[1].Settings));
            Assert.Equal("Night", back.MyLooks[0].Name);
            // No .tmp file may be left next to the settings file after the saves.
            Assert.False(File.Exists(SettingsFile + ".tmp"));
        }

        [Fact]
        public void A_hand_edited_file_is_clamped_and_gets_its_Desktop_profile()
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            // This file has no Desktop profile, out-of-range values and null Settings. Load
            // inserts Desktop at index 0, which moves cs2 to index 1. It clamps 500 to 100 and
            // replaces each null Settings with an object.
            File.WriteAllText(SettingsFile, "{\"Profiles\":[{\"Name\":\"cs2\",\"Exe\":\"cs2\",\"Settings\":{\"Vibrance\":500}},{\"Name\":\"x\",\"Exe\":\"x\",\"Settings\":null}]," +
                "\"MyLooks\":[{\"Name\":\"n\",\"Settings\":{\"Gamma\":999}},{\"Name\":\"m\",\"Settings\":null}]}");
            var s = SettingsStore.Load();
            Assert.True(s.Profiles[0].IsDesktop);
            Assert.Equal(100, s.Profiles[1].Settings.Vibrance);
            Assert.NotNull(s.Profiles[2].Settings);
            // Saved looks come from the same file and get the same treatment.
            Assert.Equal(200, s.MyLooks[0].Settings.Gamma);
            Assert.NotNull(s.MyLooks[1].Settings);

            // A null MyLooks list loads as an empty list.
            File.WriteAllText(SettingsFile, "{\"MyLooks\":null}");
            Assert.Empty(SettingsStore.Load().MyLooks);
        }

        [Fact]
        public void A_broken_settings_file_gives_defaults()
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            // A file that does not parse gives the defaults: boost on, hotkey Ctrl+Alt+V, and only
            // the Desktop profile.
            File.WriteAllText(SettingsFile, "{ not json");
            var s = SettingsStore.Load();
            Assert.True(s.BoostEnabled);
            Assert.Equal("Ctrl+Alt+V", s.HotkeyToggle);
            Assert.Single(s.Profiles);
            Assert.True(s.Profiles[0].IsDesktop);
        }
    }
}
