/*
 * Tests Tuner, which brings together AppSettings, ColorEngine and LicenseClient. It covers
 * choosing the active profile from the foreground process and stepping through looks. It also
 * covers adding games and saving looks, and what StartEngine, Apply and Exit do to the engine and
 * the Dirty flag. Make defaults to Universal mode and reads Desktop first, so the Desktop profile
 * sits at index 0 before any game is added.
 */
using System.Linq;
using ColorTuner.Core;
using ColorTuner.Licensing;
using Xunit;

namespace ColorTuner.Tests
{
    // The rules the windowed start joins: no licence can be valid here, so every Apply is behind
    // the licence check, as it is for any user without one.
    public class TunerTests
    {
        static Tuner Make(AppSettings s = null)
        {
            s = s ?? new AppSettings { Engine = EngineMode.Universal };
            var _ = s.Desktop;
            return new Tuner(s, new ColorEngine(), new LicenseClient());
        }

        [Fact]
        public void The_active_profile_is_the_first_enabled_game_in_focus_else_Desktop()
        {
            // Active is the first enabled game, in list order, whose process names include the
            // foreground name, ignoring case. "Off" matches but is disabled, so it is passed over.
            // Turning off AutoSwitch always gives Desktop.
            var t = Make();
            var off = t.AddGame("Off", "cs2");
            off.Enabled = false;
            var first = t.AddGame("First", "csgo;cs2");
            t.AddGame("Second", "cs2");

            t.Foreground = "CS2";
            Assert.Same(first, t.Active);
            t.Foreground = "explorer";
            Assert.Same(t.Settings.Desktop, t.Active);
            t.Foreground = "cs2";
            t.Settings.AutoSwitch = false;
            Assert.Same(t.Settings.Desktop, t.Active);
        }

        [Fact]
        public void Next_look_walks_the_presets_into_the_active_profile()
        {
            var t = Make();
            var game = t.AddGame("Game", "game");
            t.Foreground = "game";

            // When the active profile equals a preset, NextLook copies the next preset into the
            // profile and returns that preset's name. After the last preset it wraps to the first,
            // and settings that match no preset also start at the first. Desktop stays untouched
            // because a game holds the focus.
            game.Settings = Preset.Natural.Settings.Clone();
            Assert.Equal("Solbenor", t.NextLook());
            Assert.True(game.Settings.SameAs(Preset.Solbenor.Settings));
            Assert.NotSame(Preset.Solbenor.Settings, game.Settings);

            game.Settings = Preset.All.Last().Settings.Clone();
            Assert.Equal("Natural", t.NextLook());
            game.Settings = new ColorSettings { Vibrance = 3 };
            Assert.Equal("Natural", t.NextLook());
            Assert.True(t.Settings.Desktop.Settings.SameAs(new ColorSettings()));
        }

        [Fact]
        public void Next_look_takes_My_looks_while_there_are_any()
        {
            var t = Make();
            Assert.True(t.SaveLook("Dark", new ColorSettings { Gamma = 140 }));
            // A blank name is stored as "My look". While saved looks exist, NextLook steps through
            // them instead of the presets and wraps after the last. Here it acts on Desktop
            // because nothing is in the foreground.
            Assert.True(t.SaveLook(" ", new ColorSettings { Gamma = 60 }));

            Assert.Equal("Dark", t.NextLook());
            Assert.Equal("My look", t.NextLook());
            Assert.Equal(60, t.Settings.Desktop.Settings.Gamma);
            Assert.Equal("Dark", t.NextLook());
        }

        [Fact]
        public void Without_a_licence_Apply_puts_the_colours_back_and_clears_Dirty()
        {
            var t = Make();
            t.StartEngine();
            t.Settings.Desktop.Settings.Saturation = 200;
            // The filter is switched on through the engine directly, skipping the licence check
            // that Tuner.Apply makes.
            t.Engine.Apply(t.Settings.Desktop.Settings);
            t.Settings.Dirty = true;
            Assert.True(t.Engine.FilterActive);

            // With no valid licence, Apply restores the colours and clears Dirty. It also saves
            // that, which Load confirms below.
            t.Apply();

            Assert.False(t.Boosting);
            Assert.False(t.Engine.FilterActive);
            Assert.False(t.Settings.Dirty);
            Assert.False(SettingsStore.Load().Dirty);
            Assert.StartsWith("locked", t.Status);
        }

        [Theory]
        [InlineData(true, 30)]
        [InlineData(false, 50)]
        public void After_a_crash_the_stored_original_vibrance_stands(bool dirty, int expected)
        {
            // Dirty set means the last run did not finish cleanly, so the stored 30 is kept and
            // passed to the engine as RestoreVibrance. Without Dirty, the value read at start, 50
            // here, replaces it.
            var t = Make(new AppSettings { Engine = EngineMode.Universal, Dirty = dirty, OriginalVibrance = 30 });
            t.StartEngine();
            Assert.Equal(expected, t.Settings.OriginalVibrance);
            Assert.Equal(expected, t.Engine.RestoreVibrance);
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void Exit_restores_and_clears_Dirty_only_with_RestoreOnExit(bool restoreOnExit, bool dirtyAfter)
        {
            var t = Make(new AppSettings { Engine = EngineMode.Universal, RestoreOnExit = restoreOnExit });
            t.StartEngine();
            t.Settings.Dirty = true;
            t.Exit();
            // On disk Dirty is false only when RestoreOnExit is on.
            Assert.Equal(dirtyAfter, SettingsStore.Load().Dirty);
        }

        [Fact]
        public void A_game_is_stored_under_bare_process_names()
        {
            var t = Make();
            // AddGame trims the name and the process names. It drops ".exe" whatever its case,
            // drops empty entries, and joins the rest with ';'. An empty name falls back to the
            // first process name. With no process names left it returns null and adds nothing, so
            // two games remain.
            var apex = t.AddGame(" Apex ", "R5Apex.exe; r5apex_dx12 ;");
            Assert.Equal("Apex", apex.Name);
            Assert.Equal("R5Apex;r5apex_dx12", apex.Exe);
            Assert.Equal("mygame", t.AddGame("", "mygame.EXE").Name);
            Assert.Null(t.AddGame("Nothing", " ; "));
            Assert.Equal(2, t.Settings.Games.Count());
        }

        [Fact]
        public void My_looks_stop_at_the_limit_and_keep_copies()
        {
            var t = Make();
            var source = new ColorSettings { Vibrance = 70 };
            // Saving succeeds up to MaxLooks and fails after that. Each saved look keeps its own
            // copy, so changing the source later leaves the stored value at 70.
            for (int i = 0; i < AppSettings.MaxLooks; i++) Assert.True(t.SaveLook("Look " + i, source));
            Assert.False(t.SaveLook("One more", source));
            Assert.Equal(AppSettings.MaxLooks, t.Settings.MyLooks.Count);
            source.Vibrance = 10;
            Assert.Equal(70, t.Settings.MyLooks[0].Settings.Vibrance);
        }
    }
}
