/*
 * Defines the color settings model, saves it as JSON, and supplies built-in presets, a list of
 * known games and three UI helpers. Each Profile and SavedLook holds a ColorSettings, and
 * AppSettings keeps lists of both. SettingsStore reads these from a JSON file under the user's
 * AppData folder, replaces null lists, clamps every settings object and makes sure a Desktop
 * profile exists; it writes them back through a temp file. PreviewRenderer turns a ColorSettings
 * into a preview image, using a GammaRamp ramp for tone and a mix toward luminance for saturation.
 * WhatsNew records the last version seen in the per-user registry and overlays release notes on
 * the main window grid, and ReportProblem opens a modal dialog that posts a message and an
 * optional window screenshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ColorTuner.Native;

namespace ColorTuner.Core
{
    // ================================ settings =================================

    public class ColorSettings
    {
        /// <summary>
        /// The range comments on these properties are only enforced when Clamp runs.
        /// SettingsStore.Load clamps every loaded object, but property setters and the Preset
        /// constructor do not.
        /// </summary>
        public int    Vibrance   { get; set; } = 50; // 0..100, 50 = normal
        public int    Saturation { get; set; } = 100; // 0..300, 100 = normal
        public int    Brightness { get; set; } = 0;  // -50..50
        public int    Contrast   { get; set; } = 0;  // -50..50
        public int    Gamma      { get; set; } = 100;// 50..200, 100 = normal
        /// <summary>
        /// Stored in steps of 100 once Clamp has run, because Clamp rounds it to the nearest
        /// hundred.
        /// </summary>
        public int    Temperature{ get; set; } = 6500;// 4000..9000, 6500 = normal
        public int    Shadows    { get; set; } = 0;  // 0..100, lift dark areas (0 = off)

        /// <summary>
        /// All seven properties are ints, so the shallow MemberwiseClone gives a copy that is fully
        /// independent of the source.
        /// </summary>
        public ColorSettings Clone()
        {
            return (ColorSettings)this.MemberwiseClone();
        }

        /// <summary>
        /// Forces each property into its documented range, so settings from hand-edited or older
        /// JSON cannot push values outside those ranges into later use.
        /// </summary>
        public void Clamp()
        {
            Vibrance   = Math.Max(0,  Math.Min(100, Vibrance));
            Saturation = Math.Max(0,  Math.Min(300, Saturation));
            Brightness = Math.Max(-50,Math.Min(50,  Brightness));
            Contrast   = Math.Max(-50,Math.Min(50,  Contrast));
            Gamma      = Math.Max(50, Math.Min(200, Gamma));
            // Math.Round rounds halves to even here. For example, 6550 gives 65.5, which becomes
            // 66 and so 6600, while 6650 gives 66.5, which also becomes 66 and 6600. The result is
            // then held between 4000 and 9000.
            Temperature= Math.Max(4000,Math.Min(9000, (int)(Math.Round(Temperature / 100.0) * 100)));
            Shadows    = Math.Max(0,  Math.Min(100, Shadows));
        }

        /// <summary>
        /// Compares the values of all seven properties, not references. A null argument counts as
        /// different.
        /// </summary>
        public bool SameAs(ColorSettings o)
        {
            if (o == null) return false;
            return Vibrance == o.Vibrance && Saturation == o.Saturation &&
                   Brightness == o.Brightness && Contrast == o.Contrast &&
                   Gamma == o.Gamma && Temperature == o.Temperature &&
                   Shadows == o.Shadows;
        }

        /// <summary>
        /// True when every tone value that feeds the gamma ramp is at its default. Vibrance and
        /// Saturation are ignored, so a look that only changes color still counts as neutral.
        /// ScriptIgnore keeps this computed value out of the JSON.
        /// </summary>
        [ScriptIgnore]
        public bool ToneIsNeutral
        {
            get { return Brightness == 0 && Contrast == 0 && Gamma == 100 && Temperature == 6500 && Shadows == 0; }
        }
    }

    /// <summary>
    /// One auto-switch target. A profile with an empty Exe is the Desktop fallback, and any other
    /// profile is tied to one or more process names.
    /// </summary>
    public class Profile
    {
        /// <summary>
        /// A new 32-digit hex GUID (format "N", no hyphens) is made on construction. A value stored
        /// in the JSON replaces it on load.
        /// </summary>
        public string Id      { get; set; } = Guid.NewGuid().ToString("N");
        public string Name    { get; set; } = "Desktop";
        // Empty exe = the Desktop profile. Otherwise a ';' separated list of processes,
        // e.g. "VALORANT-Win64-Shipping;VALORANT".
        public string Exe     { get; set; } = "";
        public bool   Enabled { get; set; } = true;
        public ColorSettings Settings { get; set; } = new ColorSettings();

        [ScriptIgnore]
        public bool IsDesktop { get { return string.IsNullOrEmpty(Exe); } }

        /// <summary>
        /// Process names are compared without case and after trimming each ';' piece. For example,
        /// an Exe of "a; B" matches "b". The Desktop profile and an empty processName never match.
        /// An empty piece such as the middle of "a;;b" cannot match, since processName is non-empty
        /// by then.
        /// </summary>
        public bool Matches(string processName)
        {
            if (IsDesktop || string.IsNullOrEmpty(processName)) return false;
            var parts = Exe.Split(';');
            foreach (var p in parts)
            {
                if (string.Equals(p.Trim(), processName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Helpers for display
        [ScriptIgnore]
        public string ExeDisplay
        {
            get
            {
                if (IsDesktop) return "Everything else";
                // An Exe of "a; b" is shown as "a.exe, b.exe". This shows the stored names are
                // kept without the extension.
                return string.Join(", ", Exe.Split(';').Select(s => s.Trim() + ".exe"));
            }
        }
        [ScriptIgnore]
        public string VibranceDisplay
        {
            get
            {
                // With Vibrance 85 this shows "85%" when saturation is the default 100, and "85% ·
                // 140%" when Saturation is 140.
                if (Settings.Saturation == 100) return Settings.Vibrance + "%";
                return Settings.Vibrance + "% · " + Settings.Saturation + "%";
            }
        }
        [ScriptIgnore]
        public string Initial
        {
            // Takes the first character in upper case, for example "desktop" gives "D". A null or
            // empty name gives "?".
            get { return string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant(); }
        }
    }

    /// Named looks saved under "My looks".
    public class SavedLook
    {
        public string Id       { get; set; } = Guid.NewGuid().ToString("N");
        public string Name     { get; set; } = "My look";
        public ColorSettings Settings { get; set; } = new ColorSettings();
    }

    /// <summary>
    /// The root object that is serialized to settings.json. Any property missing from the file
    /// keeps the initializer default shown here.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Declared here as a limit for the look list. Nothing in this class enforces it.
        /// </summary>
        public const int MaxLooks = 12;

        public bool   StartWithWindows { get; set; } = false;
        public List<Profile> Profiles { get; set; } = new List<Profile>();
        public List<SavedLook> MyLooks { get; set; } = new List<SavedLook>();
        public bool   BoostEnabled { get; set; } = true; // master on/off
        public bool   AutoSwitch   { get; set; } = true;
        public EngineMode Engine   { get; set; }
        public string HotkeyToggle     { get; set; } = "Ctrl+Alt+V";
        public string HotkeyNextPreset { get; set; } = "Ctrl+Alt+B";
        public bool   StartMinimized   { get; set; } = true;
        public bool   RestoreOnExit    { get; set; } = true; // restore original vibrance on close
        public bool   LivePreview      { get; set; } = false;
        public bool   FirstRunDone     { get; set; } = false;
        public int    SettingsVersion  { get; set; } = 0;     // migration marker
        public bool   TrayHintShown    { get; set; } = false;
        public bool   Dirty            { get; set; } = false;
        /// <summary>
        /// Null until a value is recorded. Being nullable lets "never captured" be told apart from
        /// a real vibrance of 0.
        /// </summary>
        public int?   OriginalVibrance { get; set; } = null;

        /// <summary>
        /// This getter has a side effect. When no profile has an empty Exe, it creates one and
        /// inserts it at index 0, which changes Profiles. SettingsStore relies on this to make sure
        /// a Desktop profile exists.
        /// </summary>
        [ScriptIgnore]
        public Profile Desktop
        {
            get
            {
                var d = Profiles.FirstOrDefault(p => p.IsDesktop);
                if (d == null)
                {
                    d = new Profile { Name = "Desktop", Exe = "" };
                    Profiles.Insert(0, d);
                }
                return d;
            }
        }
        [ScriptIgnore]
        public IEnumerable<Profile> Games
        {
            // A lazy filter over Profiles, so it always reflects the list as it is when
            // enumerated. It should not be enumerated while Profiles is being changed.
            get { return Profiles.Where(p => !p.IsDesktop); }
        }
    }

    /// <summary>
    /// Loads and saves the single AppSettings file. Errors are logged and swallowed, so callers
    /// always get an object back from Load, and a failed Save leaves the previous file in place.
    /// </summary>
    public static class SettingsStore
    {
        /// <summary>
        /// Under the roaming AppData folder of the current user.
        /// </summary>
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ColorTuner");
        private static readonly string FilePath = Path.Combine(Folder, "settings.json");

        /// <summary>
        /// Returns fresh defaults with a Desktop profile whenever the file is missing, cannot be
        /// read or parsed, or deserializes to null.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath, Encoding.UTF8);
                    var s = new JavaScriptSerializer().Deserialize<AppSettings>(json);
                    if (s != null)
                    {
                        // JSON containing "Profiles": null would leave the list null and break
                        // Desktop and Games, so both lists are replaced with empty ones.
                        if (s.Profiles == null) s.Profiles = new List<Profile>();
                        if (s.MyLooks == null) s.MyLooks = new List<SavedLook>();
                        foreach (var p in s.Profiles)
                        {
                            if (p.Settings == null) p.Settings = new ColorSettings();
                            // A profile stored without settings gets the defaults. Every loaded
                            // value is clamped, so out-of-range numbers are corrected before use.
                            p.Settings.Clamp();
                        }
                        foreach (var l in s.MyLooks)
                        {
                            if (l.Settings == null) l.Settings = new ColorSettings();
                            l.Settings.Clamp();
                        }
                        // Read only for its side effect of inserting a Desktop profile when the
                        // file has none.
                        var _d = s.Desktop; // ensure desktop exists
                        return s;
                    }
                }
            }
            catch (Exception ex) { Log.Error("Settings load failed", ex); }

            var fresh = new AppSettings();
            // Same side effect for the fallback path, so a fresh object also starts with a Desktop
            // profile at index 0.
            var __d = fresh.Desktop;
            return fresh;
        }

        public static void Save(AppSettings s)
        {
            try
            {
                // Creates the folder if it does not exist yet, so the first save on a new machine
                // works.
                Directory.CreateDirectory(Folder);
                var json = new JavaScriptSerializer().Serialize(s);
                // Write to a temp file then atomically replace, so a power loss mid-write can never
                // hand us a half-written settings.json that then fails to load.
                string tmp = FilePath + ".tmp";
                // A .tmp file left behind by an earlier failed save is simply overwritten here.
                File.WriteAllText(tmp, json, Encoding.UTF8);
                // File.Replace needs the destination to exist, so the very first save moves the
                // temp file into place instead.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch (Exception ex) { Log.Error("Settings save failed", ex); }
        }
    }

    // ================================ presets =================================

    public sealed class Preset
    {
        public string Name { get; }
        public string Hint { get; }
        public ColorSettings Settings { get; }

        /// <summary>
        /// Settings are built exactly as given and are not clamped. The built-in values below
        /// already fall within the ColorSettings ranges.
        /// </summary>
        public Preset(string name, string hint, int vib, int sat, int bri, int con, int gam, int temp, int shadows = 0)
        {
            Name = name; Hint = hint;
            // Each preset owns its ColorSettings, and the property has only a getter. Callers that
            // apply a preset should Clone it, or changes made through the shared object would
            // alter the built-in preset.
            Settings = new ColorSettings { Vibrance = vib, Saturation = sat, Brightness = bri, Contrast = con, Gamma = gam, Temperature = temp, Shadows = shadows };
        }

        public static readonly Preset Natural      = new Preset("Natural",      "Exactly how your screen normally looks",                50, 100,  0,  0, 100, 6500);
        public static readonly Preset Solbenor         = new Preset("Solbenor",         "Solbenor's signature Rob Run look",                         85, 140, 3,  8, 110, 6700);
        public static readonly Preset CopSpotter   = new Preset("Cop Spotter",  "Max clarity: robbers in alleys and cars pop out",       90, 125, 4, 10, 118, 6800, 35);
        public static readonly Preset NightHeist   = new Preset("Night Heist",  "Big shadow lift and a cool tint for night jobs",        75, 115, 8,  4, 140, 7200, 50);
        public static readonly Preset MiamiSunset  = new Preset("Miami Sunset", "Warm, rich and colorful for clips",                     80, 150,  0, 10, 100, 5800);
        public static readonly Preset Overdrive    = new Preset("Overdrive 300%","Everything maxed. Loud on purpose",                   100, 300,  4, 12, 110, 6600);
        public static readonly Preset Competitive  = new Preset("Competitive",  "Punchy colors + brighter shadows for any shooter",      80, 100,  4,  6, 112, 6700, 30);
        public static readonly Preset Vivid        = new Preset("Vivid",        "Bold, saturated colors for any game",                   90, 120,  0,  8, 100, 6500);
        public static readonly Preset Cinematic    = new Preset("Cinematic",    "Rich, slightly warm and moody",                         62, 105, -2, 10,  94, 6100);

        /// <summary>
        /// Fixes the order in which presets are listed. It is an array, so its length is fixed at
        /// nine.
        /// </summary>
        public static readonly IReadOnlyList<Preset> All = new[] { Natural, Solbenor, CopSpotter, NightHeist, MiamiSunset, Overdrive, Competitive, Vivid, Cinematic };
    }

    /// Games that can be picked from a list.
    /// Picking one from the list fills in the process name, so nobody has to go
    /// hunting through Task Manager for an exe name.
    public sealed class KnownGame
    {
        public string Name { get; }
        /// <summary>
        /// Uses the same format as Profile.Exe: process names without ".exe", separated by ';' when
        /// a game runs under more than one name.
        /// </summary>
        public string Exe  { get; }
        public KnownGame(string name, string exe) { Name = name; Exe = exe; }
        /// <summary>
        /// Returning Name lets list controls that call ToString show the game's name.
        /// </summary>
        public override string ToString() { return Name; }

        public static readonly KnownGame RobRun = new KnownGame("Rob Run", "ROB RUN");
        /// <summary>
        /// RobRun is listed first and is also exposed as its own field so it can be referenced
        /// directly.
        /// </summary>
        public static readonly IReadOnlyList<KnownGame> All = new[]
        {
            // exe list can be "A;B" to cover more than one process name.
            // Rob Run leads the list.
            RobRun,
            new KnownGame("VALORANT", "VALORANT-Win64-Shipping"),
            new KnownGame("Counter-Strike 2", "cs2"),
            new KnownGame("Fortnite", "FortniteClient-Win64-Shipping"),
            new KnownGame("Apex Legends", "r5apex;r5apex_dx12"),
            new KnownGame("Overwatch 2", "Overwatch"),
            new KnownGame("Marvel Rivals", "Marvel-Win64-Shipping"),
            new KnownGame("Rainbow Six Siege", "RainbowSix;RainbowSix_Vulkan"),
            new KnownGame("Call of Duty", "cod"),
            new KnownGame("PUBG: Battlegrounds", "TslGame"),
            new KnownGame("Escape from Tarkov", "EscapeFromTarkov"),
            new KnownGame("Rust", "RustClient"),
            new KnownGame("League of Legends", "League of Legends"),
            new KnownGame("Roblox", "RobloxPlayerBeta"),
            new KnownGame("Minecraft", "javaw;Minecraft.Windows"),
        };
    }

    // ========================= live preview rendering =========================
    //
    // The preview image ships with the app (Assets/preview.jpg), so every
    // person sees the same picture and there are no network requests.

    public sealed class PreviewRenderer
    {
        /// <summary>
        /// The scaled source pixels in BGRA byte order, one row every _stride bytes. They are never
        /// changed, so each Render starts from the same image.
        /// </summary>
        private readonly byte[] _src;
        private readonly int _w, _h, _stride;

        public int Width { get { return _w; } }
        public int Height { get { return _h; } }

        /// <summary>Scales the bitmap once up front; every slider move after that
        /// is just a lookup-table pass over the pixels.</summary>
        public PreviewRenderer(System.Drawing.Bitmap source, int width)
        {
            _w = width;
            // Keeps the aspect ratio. For example, a 1920×1080 source at width 480 gives a height
            // of round(1080 × 480 / 1920) = 270.
            _h = (int)Math.Round(source.Height * (double)width / source.Width);
            using (var scaled = new System.Drawing.Bitmap(_w, _h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = System.Drawing.Graphics.FromImage(scaled))
                {
                    // The bicubic scaling happens only once here, so the cost does not come back
                    // on each slider move.
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(source, 0, 0, _w, _h);
                }
                // Locking in Format32bppArgb gives 4 bytes per pixel in B, G, R, A order. This is
                // the layout Render walks in steps of 4 and that Make passes as Bgra32.
                var data = scaled.LockBits(new System.Drawing.Rectangle(0, 0, _w, _h),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                _stride = data.Stride;
                _src = new byte[_stride * _h];
                // Copies the locked pixels into managed memory, so the scaled bitmap can be
                // disposed when the using block ends.
                Marshal.Copy(data.Scan0, _src, 0, _src.Length);
                scaled.UnlockBits(data);
            }
        }

        /// <summary>
        /// Shows the scaled image with no adjustments, for before and after comparisons.
        /// </summary>
        public BitmapSource Original() { return Make(_src); }

        /// <summary>
        /// Each call builds a new ramp and a new pixel buffer, so a result can be kept while the
        /// settings change.
        /// </summary>
        public BitmapSource Render(ColorSettings s)
        {
            // Maps the settings to the scales the ramp expects: brightness −50..50 to −0.25..0.25,
            // contrast to 0.5..1.5, gamma to 0.5..2.0, and shadows to 0..1. Temperature is passed
            // as is.
            ushort[] ramp = GammaRamp.Build(s.Brightness / 200.0, 1.0 + s.Contrast / 100.0,
                                            s.Gamma / 100.0, s.Temperature, s.Shadows / 100.0);
            // Map each channel straight through its own ramp.
            var lut = new byte[256 * 3];
            // Takes the high byte of each 16-bit ramp entry. Entries 0–255 are used for red,
            // 256–511 for green and 512–767 for blue, so the ramp must hold at least 768 entries.
            for (int i = 0; i < 768; i++) lut[i] = (byte)(ramp[i] >> 8);

            // Defaults of 100 and 50 give 1.0, which leaves color untouched. For example,
            // saturation 140 with vibrance 85 gives 1.4 × 1.7 = 2.38, and vibrance 0 gives 0,
            // which turns the image grey.
            double strength = (s.Saturation / 100.0) * (s.Vibrance / 50.0);
            var pixels = new byte[_src.Length];
            // Steps 4 bytes per pixel over the whole buffer, padding included. For a 32-bit format
            // the stride is width × 4, so there is no padding to skip.
            for (int i = 0; i < _src.Length; i += 4)
            {
                double b = _src[i], g = _src[i + 1], r = _src[i + 2];
                // Rec. 709 luma weights. Each channel is pushed away from or pulled toward this
                // value by strength. For example, r=200, g=100, b=50 gives lum ≈ 117.65, and at
                // strength 2.38 red becomes about 313.6, which Clamp limits to 255.
                double lum = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                pixels[i + 0] = lut[512 + Clamp(lum + (b - lum) * strength)];
                pixels[i + 1] = lut[256 + Clamp(lum + (g - lum) * strength)];
                pixels[i + 2] = lut[Clamp(lum + (r - lum) * strength)];
                // Alpha is forced to opaque whatever the source alpha was.
                pixels[i + 3] = 255;
            }
            return Make(pixels);
        }

        /// <summary>
        /// Rounds halves up, so 12.5 becomes 13. Values outside 0..255 are limited first, which
        /// keeps every lut index in range.
        /// </summary>
        private static int Clamp(double v) { return v < 0 ? 0 : (v > 255 ? 255 : (int)(v + 0.5)); }

        /// <summary>
        /// Uses 96 DPI, so WPF sizes the image at its pixel size.
        /// </summary>
        private BitmapSource Make(byte[] pixels)
        {
            var bmp = BitmapSource.Create(_w, _h, 96, 96, PixelFormats.Bgra32, null, pixels, _stride);
            // Freezing makes the bitmap read-only, so WPF can use it from any thread and skip
            // change tracking.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>Reads the sample image that ships with the app. Returns null if it is missing.</summary>
        public static System.Drawing.Bitmap LoadSample()
        {
            try
            {
                // Reads the image from the application's embedded resources with a pack URI, so no
                // file path is involved.
                var info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/preview.jpg"));
                if (info == null) return null;
                // Copying into a new Bitmap separates the result from the stream, which is
                // disposed when these using blocks end.
                using (var stream = info.Stream)
                using (var img = System.Drawing.Image.FromStream(stream))
                    return new System.Drawing.Bitmap(img);
            }
            catch (Exception ex) { Log.Error("Preview image failed to load", ex); return null; }
        }
    }

    // ==================== "What's new" cards after an update ====================

    /// <summary>
    /// On the first launch after an update, a small card appears in the bottom-right of the
    /// main window with the release notes, a "Got it" button, and it stays until you click it.
    /// The card sits inside the window itself (an overlay in its grid), so it never lands in an
    /// empty centre area the way a free-floating popup would.
    /// </summary>
    public static class WhatsNew
    {
        /// <summary>
        /// A per-user registry key. Each product keeps its last seen version in a
        /// "Seen_&lt;product&gt;" value under it.
        /// </summary>
        private const string RegPath = "Software\\SolbenorTools";
        /// <summary>
        /// Becomes true as soon as Attach decides to show the card, which is before the card
        /// actually appears.
        /// </summary>
        public static bool ShownThisRun { get; private set; }

        /// <summary>
        /// Must be called before the window raises Loaded, because the timer only starts from that
        /// event.
        /// </summary>
        public static void Attach(Window window, Grid root, string appName, string product, string version, string notes)
        {
            // SOLBENOR_WHATSNEW_TEST=1 forces the card on for UI testing.
            bool test = System.Environment.GetEnvironmentVariable("SOLBENOR_WHATSNEW_TEST") == "1";
            string lastSeen = null;
            try
            {
                // CreateSubKey opens the key or creates it. The current version is written
                // straight away, so the next launch compares against this one.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    lastSeen = key?.GetValue("Seen_" + product) as string;
                    key?.SetValue("Seen_" + product, version);
                }
            }
            catch { }

            // With no stored value this counts as a fresh install, and new users see no release
            // notes.
            bool freshInstall = string.IsNullOrEmpty(lastSeen);
            bool updated = !freshInstall && lastSeen != version;
            // Shows the card only after a real version change, or in test mode, and only when
            // there are notes to show.
            if (!(updated || test) || string.IsNullOrWhiteSpace(notes)) return;
            ShownThisRun = true;

            // The card appears 1.2 seconds after Loaded. The timer stops on its first tick, so it
            // runs only once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            timer.Tick += (s, e) => { timer.Stop(); Show(root, appName, version, notes); };
            window.Loaded += (s, e) => timer.Start();
        }

        /// <summary>
        /// Builds the card from CardXaml, fills in its text, fades it in over 250 ms, and on "Got
        /// it" fades it out over 180 ms before removing it from the grid.
        /// </summary>
        private static void Show(Grid root, string appName, string version, string notes)
        {
            Border card;
            // If parsing fails, the card is skipped without an error.
            try { card = (Border)XamlReader.Parse(CardXaml); } catch { return; }
            ((TextBlock)card.FindName("Title")).Text = "✨ What's new in " + appName + " " + version;
            ((TextBlock)card.FindName("Body")).Text = notes;

            // Cover the whole window and float above everything, so it can never be clipped.
            Grid.SetRowSpan(card, Math.Max(1, root.RowDefinitions.Count));
            // Math.Max(1, …) handles a grid with no row or column definitions, where the counts
            // are 0 but one implicit row and column still exist.
            Grid.SetColumnSpan(card, Math.Max(1, root.ColumnDefinitions.Count));
            // Placed above the other children of the grid.
            Panel.SetZIndex(card, 1001);
            // Starts fully transparent so the fade-in animation is what makes it visible.
            card.Opacity = 0;
            root.Children.Add(card);
            card.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(250)));
            ((Button)card.FindName("Ok")).Click += (s, e) =>
            {
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
                // The card is removed only after the fade-out ends, so it does not vanish before
                // it has faded.
                fade.Completed += (o, a) => root.Children.Remove(card);
                card.BeginAnimation(UIElement.OpacityProperty, fade);
            };
        }

        /// <summary>
        /// The named elements Title, Body and Ok are looked up with FindName in Show. Renaming any
        /// of them here breaks that cast and lookup.
        /// </summary>
        private const string CardXaml =
@"
<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Width='340' HorizontalAlignment='Right' VerticalAlignment='Bottom' Margin='0,0,22,22' Padding='16,14,16,14'
        CornerRadius='16' Background='#F21A1630' BorderBrush='#55FFFFFF' BorderThickness='1'>
  <Border.Effect><DropShadowEffect BlurRadius='28' ShadowDepth='6' Opacity='0.55' Color='#000000'/></Border.Effect>
  <StackPanel>
    <TextBlock x:Name='Title' FontSize='15' FontWeight='Bold' Foreground='#FFFFFF' TextWrapping='Wrap'/>
    <TextBlock x:Name='Body' FontSize='12.5' Foreground='#D9FFFFFF' TextWrapping='Wrap' Margin='0,8,0,12' LineHeight='19'/>
    <Button x:Name='Ok' HorizontalAlignment='Left' Cursor='Hand' Foreground='#FFFFFF' FontSize='12.5' FontWeight='SemiBold' Content='Got it'>
      <Button.Template>
        <ControlTemplate TargetType='Button'>
          <Border Background='#7C5CFF' CornerRadius='10' Padding='16,7'><ContentPresenter/></Border>
        </ControlTemplate>
      </Button.Template>
    </Button>
  </StackPanel>
</Border>";
    }

    // ============================ report a problem ============================

    /// <summary>
    /// The bug report card: what went wrong + an optional Discord name, and it can
    /// attach a screenshot of the app window. Lives inside the window's owner as a dialog
    /// centred on it, so it never opens off-screen. Posts multipart/form-data to the
    /// given website's /api/report.
    /// </summary>
    public static class ReportProblem
    {
        /// <summary>
        /// Runs the dialog modally, so this method returns only when the dialog closes. The send
        /// handler is async and runs on the UI thread.
        /// </summary>
        public static void Open(Window owner, string appName, string product, string version, string website)
        {
            // Captures the owner's content as it is when Open is called, before the dialog is
            // created.
            byte[] shot = Capture(owner); // the app exactly as they see it

            Window w;
            // If the markup cannot be parsed, no dialog is shown.
            try { w = (Window)XamlReader.Parse(DialogXaml); }
            catch { return; }
            w.Owner = owner;
            T<TextBlock>(w, "Sub").Text = "Tell Solbenor what happened in " + appName + " and he'll look at it. For a fast reply, you can also open a ticket in the Discord.";
            T<CheckBox>(w, "Shot").Content = "Include a screenshot of the " + appName + " window";
            // When no screenshot could be taken, the checkbox is turned off and unchecked, so the
            // screenshot is never offered.
            T<CheckBox>(w, "Shot").IsEnabled = (shot != null);
            if (shot == null) T<CheckBox>(w, "Shot").IsChecked = false;

            // The window has no system frame, so pressing on the border drags it. Exceptions from
            // DragMove are ignored.
            T<Border>(w, "Frame").MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch { } };
            T<Button>(w, "Cancel").Click += (s, e) => w.Close();

            var send = T<Button>(w, "Send");
            var status = T<TextBlock>(w, "Status");
            // Captured by the click handler. After a successful send, the same button closes the
            // window instead of sending again.
            bool sent = false;
            send.Click += async (s, e) =>
            {
                if (sent) { w.Close(); return; }
                string msg = T<TextBox>(w, "Message").Text.Trim();
                // The text must be at least 5 characters after trimming, otherwise an error line
                // is shown and nothing is sent.
                if (msg.Length < 5) { Say(status, "Write a few words about what went wrong.", false); return; }
                // Disabling the button stops a second post while the first one is still waiting.
                send.IsEnabled = false; send.Content = "Sending…";
                try
                {
                    // A new client is used for each send and disposed afterwards, with a 30-second
                    // limit on the request.
                    using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                    using (var form = new System.Net.Http.MultipartFormDataContent())
                    {
                        form.Add(new System.Net.Http.StringContent(product), "product");
                        form.Add(new System.Net.Http.StringContent(version), "version");
                        form.Add(new System.Net.Http.StringContent(msg), "message");
                        form.Add(new System.Net.Http.StringContent(T<TextBox>(w, "Discord").Text.Trim()), "discord");
                        // The screenshot is attached only if it exists and the box is still ticked
                        // when Send is clicked.
                        if (shot != null && T<CheckBox>(w, "Shot").IsChecked == true)
                        {
                            var img = new System.Net.Http.ByteArrayContent(shot);
                            img.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                            form.Add(img, "screenshot", "screenshot.png");
                        }
                        var res = await http.PostAsync(website.TrimEnd('/') + "/api/report", form);
                        string body = await res.Content.ReadAsStringAsync();
                        // Pulls the string value of a "message" field from the response body and
                        // unescapes only \". For example, {"message":"Got \"it\""} gives Got "it".
                        // Without a match, note is empty and the default text is used.
                        string note = Regex.Match(body, "\"message\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value.Replace("\\\"", "\"");
                        // On success the button becomes Close and Cancel is hidden. On failure the
                        // text returns to "Send report" so the user can retry.
                        if (res.IsSuccessStatusCode)
                        {
                            sent = true;
                            Say(status, string.IsNullOrEmpty(note) ? "Thanks! Solbenor got your report." : note, true);
                            send.Content = "Close"; T<Button>(w, "Cancel").Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            Say(status, string.IsNullOrEmpty(note) ? "That didn't send. Check your internet and try again." : note, false);
                            send.Content = "Send report";
                        }
                    }
                }
                catch
                {
                    Say(status, "That didn't send. Check your internet and try again, or open a ticket in our Discord.", false);
                    send.Content = "Send report";
                }
                // Reached on every path, so the button becomes usable again both for a retry and
                // for Close.
                send.IsEnabled = true;
            };

            // Focus is set before ShowDialog, so the message box has the cursor when the window
            // opens.
            T<TextBox>(w, "Message").Focus();
            w.ShowDialog();
        }

        /// <summary>
        /// Finds a named element in DialogXaml and casts it. A renamed element causes a failure
        /// here.
        /// </summary>
        private static TEl T<TEl>(Window w, string name) where TEl : class { return (TEl)w.FindName(name); }
        private static void Say(TextBlock t, string text, bool good)
        {
            t.Text = text;
            // Good messages are drawn in green and errors in red.
            t.Foreground = new SolidColorBrush(good ? Color.FromRgb(110, 231, 183) : Color.FromRgb(252, 165, 165));
            t.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Captures the main window's content as the user sees it, on a dark background,
        /// scaled to at most 1600 pixels wide. Returns null if it fails or is over 3 MB.
        /// </summary>
        private static byte[] Capture(Window owner)
        {
            // Any failure returns null, and Open then disables the screenshot option.
            try
            {
                var root = owner.Content as FrameworkElement;
                // A width under 10 means the content is missing or not laid out yet, so nothing is
                // captured.
                if (root == null || root.ActualWidth < 10) return null;
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(owner);
                // Renders at the screen's DPI scale but never wider than 1600 pixels. For example,
                // a width of 1000 at DPI scale 1.5 gives 1500 px, while a width of 1200 at 1.5 is
                // limited to a scale of 1.333, giving 1600 px.
                double scale = Math.Min(dpi.DpiScaleX, 1600.0 / root.ActualWidth);
                int width = (int)(root.ActualWidth * scale);
                int height = (int)(root.ActualHeight * scale);
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    dc.PushTransform(new ScaleTransform(scale, scale));
                    // Painting a solid dark rectangle first makes transparent parts of the window
                    // come out dark instead of transparent in the PNG.
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(16, 12, 26)), null,
                        new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                    dc.DrawRectangle(new VisualBrush(root), null,
                        new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                }
                // The size in pixels already includes the scale, so a 96 DPI target matches the
                // ScaleTransform pushed above.
                var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(visual);

                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var ms = new MemoryStream())
                {
                    enc.Save(ms);
                    // 3 × 1024 × 1024 is 3,145,728 bytes. A larger PNG returns null instead of
                    // being uploaded.
                    return ms.Length <= 3 * 1024 * 1024 ? ms.ToArray() : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The named elements Sub, Shot, Frame, Cancel, Send, Status, Message and Discord are
        /// looked up through T by these exact names.
        /// </summary>
        private const string DialogXaml =
@"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        WindowStyle='None' AllowsTransparency='True' Background='Transparent' ResizeMode='NoResize' ShowInTaskbar='False'
        Width='470' SizeToContent='Height' WindowStartupLocation='CenterOwner' FontFamily='Segoe UI'>
  <Window.Resources>
    <Style TargetType='TextBox'>
      <Setter Property='Background' Value='#22FFFFFF'/><Setter Property='Foreground' Value='#FFFFFF'/><Setter Property='CaretBrush' Value='#FFFFFF'/>
      <Setter Property='BorderBrush' Value='#40FFFFFF'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Padding' Value='8,6'/><Setter Property='FontSize' Value='13'/>
    </Style>
    <Style x:Key='RBtn' TargetType='Button'>
      <Setter Property='Foreground' Value='#FFFFFF'/><Setter Property='FontSize' Value='13'/><Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='Cursor' Value='Hand'/><Setter Property='Padding' Value='16,8'/>
      <Setter Property='Template'><Setter.Value>
        <ControlTemplate TargetType='Button'>
          <Border x:Name='B' CornerRadius='10' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center'/></Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.85'/></Trigger>
            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='B' Property='Opacity' Value='0.5'/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value></Setter>
    </Style>
  </Window.Resources>
  <Border x:Name='Frame' CornerRadius='16' Background='#F2181428' BorderBrush='#55FFFFFF' BorderThickness='1' Padding='20,18' Margin='12'>
    <Border.Effect><DropShadowEffect BlurRadius='26' ShadowDepth='4' Opacity='0.6' Color='#000000'/></Border.Effect>
    <StackPanel>
      <TextBlock x:Name='Title' Text='🐞 Report a problem' FontSize='18' FontWeight='Bold' Foreground='#FFFFFF'/>
      <TextBlock x:Name='Sub' FontSize='12.5' Foreground='#CCFFFFFF' TextWrapping='Wrap' Margin='0,6,0,12'/>
      <TextBlock Text='What went wrong?' FontSize='12.5' Foreground='#E6FFFFFF' Margin='0,0,0,5'/>
      <TextBox x:Name='Message' AcceptsReturn='True' TextWrapping='Wrap' Height='110' VerticalScrollBarVisibility='Auto' MaxLength='1500'/>
      <TextBlock Text='Your Discord name (optional, so Solbenor can reply)' FontSize='12.5' Foreground='#E6FFFFFF' Margin='0,12,0,5'/>
      <TextBox x:Name='Discord' MaxLength='40'/>
      <CheckBox x:Name='Shot' IsChecked='True' Foreground='#E6FFFFFF' FontSize='12.5' Margin='0,12,0,0'/>
      <TextBlock x:Name='Status' FontSize='12.5' TextWrapping='Wrap' Margin='0,12,0,0' Visibility='Collapsed'/>
      <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' Margin='0,16,0,0'>
        <Button x:Name='Cancel' Style='{StaticResource RBtn}' Background='#22FFFFFF' Content='Cancel'/>
        <Button x:Name='Send' Style='{StaticResource RBtn}' Background='#7C5CFF' Margin='8,0,0,0' Content='Send report'/>
      </StackPanel>
    </StackPanel>
  </Border>
</Window>";
    }
}
