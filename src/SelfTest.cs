/*
 * Runs a headless check that builds a text report line by line and writes it to a file. The output
 * path is the first argument after --selftest that does not start with --, and it defaults to
 * selftest.txt in the settings folder. It first records the Windows build, the displays and the
 * colour engine backend. Only with --write does it change live colour settings, and it restores
 * them afterwards. It then checks gamma ramps and share codes using a fixed-seed random generator.
 * An exception ends the checks with a FAILED line, but the report is still written.
 */
using System;
using System.Linq;
using System.Threading;
using ColorTuner.Core;
using ColorTuner.Licensing;
using ColorTuner.Native;

namespace ColorTuner;

// Headless check used for development: enumerates displays, drives the engine and writes a report.
internal static class SelfTest
{
    public static void Run(string[] args)
    {
        // For example, "--selftest --write out.txt" yields "out.txt", because --write is skipped
        // as a flag.
        string path = args.SkipWhile(a => a != "--selftest").Skip(1).FirstOrDefault(a => !a.StartsWith("--"))
                      ?? System.IO.Path.Combine(SettingsStore.Folder, "selftest.txt");
        bool write = args.Contains("--write");
        var sb = new System.Text.StringBuilder();
        void Line(string l) => sb.AppendLine(l);
        try
        {
            Line($"ColorTuner {AppConfig.Version} self-test  {DateTime.Now:u}");
            Line($"Windows build: {Win32.WindowsBuild}");
            foreach (var d in Win32.GetActiveDisplays()) Line($"Display: {d.DeviceName}  {d.AdapterName}  primary={d.IsPrimary}");

            var engine = new ColorEngine();
            engine.Init(EngineMode.Auto);
            Line($"Backend: {engine.BackendLabel}  GPU: {engine.GpuName}  vibrance at start: {engine.CurrentVibranceAtStart}");

            // The write checks change the real display, so they run only when --write was passed
            // and a backend was found.
            if (write && engine.Backend is not Backend.None)
            {
                int cur = engine.CurrentVibranceAtStart;
                // The target always differs from the starting value, so the read-back shows
                // whether the write took effect. A start of 75 gives 70, and anything else gives
                // 75.
                int target = cur == 75 ? 70 : 75;
                engine.Apply(new ColorSettings { Vibrance = target });
                // Each apply is followed by a 300 ms pause before the value is read back.
                Thread.Sleep(300);
                Line($"Set vibrance {target} -> read back {engine.ReadVibrance()?.ToString() ?? "n/a"}");

                engine.Apply(new ColorSettings { Vibrance = 50, Gamma = 115, Temperature = 6800 });
                Thread.Sleep(300);
                Line($"Set vibrance 50 + gamma 1.15 -> read back {engine.ReadVibrance()?.ToString() ?? "n/a"}, gamma ok={!engine.GammaBlocked}");

                engine.Apply(new ColorSettings { Vibrance = 50, Saturation = 250 });
                Thread.Sleep(300);
                Line($"Saturation 250% via Windows filter: available={engine.SaturationAvailable} active={engine.FilterActive} accepted by Windows={engine.LastFilterOk}");
                // After Restore, the report expects the filter to be off and vibrance to read back
                // as the starting value cur.
                engine.Restore();
                Thread.Sleep(300);
                Line($"Filter off after restore: {!engine.FilterActive}");

                Line($"Restored -> read back {engine.ReadVibrance()?.ToString() ?? "n/a"} (expected {cur})");
            }

            // Gamma ramp sanity: monotonic
            var ramp = GammaRamp.Build(0.05, 1.1, 1.2, 7000, 0);
            // Treats the ramp as three channels of 256 entries each, and requires every entry to
            // be no lower than the one before it in the same channel.
            bool mono = Enumerable.Range(0, 3).All(c => Enumerable.Range(1, 255).All(i => ramp[c * 256 + i] >= ramp[c * 256 + i - 1]));
            // Compares neutral parameters against the identity ramp.
            Line($"Gamma ramp monotonic: {mono}; identity check: {GammaRamp.Build(0, 1, 1, 6500, 0).SequenceEqual(GammaRamp.Identity())}");

            // Share codes: round-trip random values, plus rejection of a malformed code
            int rt = 0;
            // A fixed seed makes every run generate the same settings, so counts can be compared
            // from run to run.
            var rnd = new Random(7);
            for (int i = 0; i < 2000; i++)
            {
                // Upper bounds of Random.Next are exclusive. Temperature therefore ranges from
                // 4000 to 9000 in steps of 100, and Shadows keeps its default value.
                var s = new ColorSettings { Vibrance = rnd.Next(0, 101), Saturation = rnd.Next(0, 301), Brightness = rnd.Next(-50, 51), Contrast = rnd.Next(-50, 51), Gamma = rnd.Next(50, 201), Temperature = rnd.Next(40, 91) * 100 };
                string code = ShareCode.Encode(s);
                // A code counts only if it decodes back to the same settings and also decodes when
                // written in lowercase with spaces in place of hyphens.
                if (ShareCode.TryDecode(code, out var back) && back.SameAs(s) && ShareCode.TryDecode(code.ToLowerInvariant().Replace("-", " "), out _)) rt++;
            }
            Line($"Share codes round-trip: {rt}/2000; Solbenor preset code {ShareCode.Encode(Preset.Solbenor.Settings)}");
            Line($"Bad code rejected: {!ShareCode.TryDecode("CT-AAAA-BBBB-CCCC", out _)}");

            // Codes with Shadow boost: round-trip, length, and whether a single wrong character is caught.
            int rt2 = 0, fmtOk = 0, caught = 0, tried = 0;
            for (int i = 0; i < 3000; i++)
            {
                var s = new ColorSettings { Vibrance = rnd.Next(0, 101), Saturation = rnd.Next(0, 301), Brightness = rnd.Next(-50, 51), Contrast = rnd.Next(-50, 51), Gamma = rnd.Next(50, 201), Temperature = rnd.Next(40, 91) * 100, Shadows = rnd.Next(1, 101) };
                string code = ShareCode.Encode(s);
                if (code.Length == 18) fmtOk++;
                if (ShareCode.TryDecode(code, out var back) && back.SameAs(s) && ShareCode.TryDecode(code.ToLowerInvariant().Replace("-", " "), out _)) rt2++;
                var chars = code.ToCharArray();
                // Picks a position from index 3 onwards, never a hyphen, so the first three
                // characters are not altered.
                int pos; do { pos = rnd.Next(3, chars.Length); } while (chars[pos] == '-');
                char was = chars[pos];
                char[] alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ".ToCharArray();
                // The replacement is drawn from the 32-character alphabet and is always different
                // from the original character.
                do { chars[pos] = alphabet[rnd.Next(alphabet.Length)]; } while (chars[pos] == was);
                tried++;
                // The typo counts as caught if decoding fails, or if it yields settings different
                // from the originals.
                if (!ShareCode.TryDecode(new string(chars), out var bad) || !bad.SameAs(s)) caught++;
            }
            var plain = Preset.Solbenor.Settings.Clone();
            Line($"Shadow boost codes round-trip: {rt2}/3000, 13-char format: {fmtOk}/3000, one-typo codes caught: {caught}/{tried}");
            Line($"Codes without Shadow boost stay v2: {ShareCode.Encode(plain).Length == 17}; Cop Spotter (shadow 35) code {ShareCode.Encode(Preset.CopSpotter.Settings)}");

            bool mono2 = true;
            for (int i = 0; i < 400; i++)
            {
                // The arguments range from -0.25 to 0.25, 0.5 to 1.5, 0.5 to 2.0, 4000 to 9000,
                // and 0 to 1.0. After the first fall, the channel loops stop, and the remaining
                // iterations no longer affect mono2.
                var r = GammaRamp.Build(rnd.Next(-50, 51) / 200.0, 1.0 + rnd.Next(-50, 51) / 100.0, rnd.Next(50, 201) / 100.0, rnd.Next(40, 91) * 100, rnd.Next(0, 101) / 100.0);
                for (int c = 0; c < 3 && mono2; c++) for (int j = 1; j < 256; j++) if (r[c * 256 + j] < r[c * 256 + j - 1]) { mono2 = false; break; }
            }
            var flat = GammaRamp.Build(0, 1, 1, 6500, 1.0);
            Line($"Shadow boost ramps always rising: {mono2}; off = untouched: {GammaRamp.Build(0, 1, 1, 6500, 0).SequenceEqual(GammaRamp.Identity())}");
            // Indices 13, 26, 51, 128 and 230 are about 5, 10, 20, 50 and 90 percent of 255.
            // Dividing an entry by 655.35 turns a 0–65535 value into a percentage.
            Line($"Shadow boost 100 lifts 5% -> {flat[13] / 655.35:0}%, 10% -> {flat[26] / 655.35:0}%, 20% -> {flat[51] / 655.35:0}%, 50% -> {flat[128] / 655.35:0}%, 90% -> {flat[230] / 655.35:0}%, black stays {flat[0]}");

            // Stability is checked by computing the id twice and comparing the results.
            Line($"Machine id: {MachineId.Compute()} (stable: {MachineId.Compute() == MachineId.Compute()})");
            Line($"Website: {AppConfig.Website}  public key set: {!string.IsNullOrEmpty(AppConfig.PublicKeyX)}");
        }
        catch (Exception ex) { Line("FAILED: " + ex); }
        // Creates the folder of the full path first, so a relative path or a missing folder still
        // works.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        System.IO.File.WriteAllText(path, sb.ToString());
    }
}
