/*
 * Checks the colour engine in two ways: tests call ColorEngine directly in this process, and
 * SelfTest starts the built program with --selftest and checks the text report it writes. Ramp
 * reads or writes the gamma ramp of the first display through gdi32. This lets a test plant a
 * known ramp, run the engine, and compare what the engine leaves behind. The ramp is one display
 * state shared by every test that touches it, so these tests rely on the assembly running its
 * tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ColorTuner.Core;
using Xunit;

namespace ColorTuner.Tests
{
    // Runs on the native stand-ins that test.sh puts on LD_LIBRARY_PATH, with no GPU driver
    // in this process; the GPU runs start ColorTuner.exe with a driver folder of their own.
    public class EngineTests
    {
        [DllImport("gdi32.dll", EntryPoint = "CreateDC", CharSet = CharSet.Unicode)] static extern IntPtr CreateDC(string driver, string device, string output, IntPtr init);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern bool GetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);
        [DllImport("gdi32.dll")] static extern bool SetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);

        /// <summary>
        /// With no ramp given, reads the current ramp into a fresh array and returns it. With a
        /// ramp given, writes it and returns that same array. A DC that fails to open, or a get or
        /// set that returns false, fails the test.
        /// </summary>
        static ushort[] Ramp(ushort[] set = null)
        {
            IntPtr dc = CreateDC(null, @"\\.\DISPLAY1", null, IntPtr.Zero);
            Assert.NotEqual(IntPtr.Zero, dc);
            // 768 entries are 256 for red, then 256 for green, then 256 for blue, the layout the
            // gamma ramp calls use.
            var r = new ushort[768];
            Assert.True(set != null ? SetDeviceGammaRamp(dc, set) : GetDeviceGammaRamp(dc, r));
            DeleteDC(dc);
            return set ?? r;
        }

        /// <summary>
        /// Returns the report the child process wrote. The report name carries the GPU folder name,
        /// so runs for different folders never read each other's file.
        /// </summary>
        static string SelfTest(string gpu)
        {
            string stubs = Environment.GetEnvironmentVariable("COLORTUNER_STUBS");
            Assert.False(string.IsNullOrEmpty(stubs), "run through test.sh");
            // The child runs the assembly that defines ColorEngine, given to mono as the program
            // to execute.
            string exe = typeof(ColorEngine).Assembly.Location;
            string report = Path.Combine(Path.GetTempPath(), "selftest-" + gpu + ".txt");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --selftest \"" + report + "\" --write") { UseShellExecute = false };
            // The loader searches these folders left to right, so a library found in the shared
            // folder wins over one of the same name in the GPU folder.
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = stubs + ":" + Path.Combine(stubs, gpu);
            // WaitForExit returns false after 60 s, which fails the test. The exit code is never
            // checked; only the report lines are.
            using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(60000));
            return File.ReadAllText(report);
        }

        [Fact]
        public void The_self_test_drives_NVIDIA_vibrance_and_restores_it()
        {
            // Trimming '\r' lets the exact-line checks below match whether the report ends lines
            // with \n or \r\n.
            var report = SelfTest("nvidia").Split('\n').Select(l => l.TrimEnd('\r')).ToList();

            Assert.DoesNotContain(report, l => l.StartsWith("FAILED"));
            // Only the start and end of this line are fixed, so the text between them may vary.
            Assert.Contains(report, l => l.StartsWith("Backend: NVIDIA Digital Vibrance") && l.EndsWith("vibrance at start: 50"));
            Assert.Contains(@"Display: \\.\DISPLAY1  Stand-in Display Adapter  primary=True", report);
            Assert.Contains("Set vibrance 75 -> read back 75", report);
            Assert.Contains("Set vibrance 50 + gamma 1.15 -> read back 50, gamma ok=True", report);
            Assert.Contains("Saturation 250% via Windows filter: available=True active=True accepted by Windows=True", report);
            Assert.Contains("Filter off after restore: True", report);
            Assert.Contains("Restored -> read back 50 (expected 50)", report);
            Assert.Contains(report, l => l.StartsWith("Share codes round-trip: 2000/2000"));
            Assert.Contains("Bad code rejected: True", report);
            Assert.Contains("Shadow boost codes round-trip: 3000/3000, 13-char format: 3000/3000, one-typo codes caught: 3000/3000", report);
            Assert.Contains(report, l => l.StartsWith("Codes without Shadow boost stay v2: True"));
        }

        [Fact]
        public void The_self_test_finds_AMD_saturation_when_only_that_driver_is_there()
        {
            // Only two things are checked here: the backend line appears, and "FAILED" appears
            // nowhere in the raw text.
            var report = SelfTest("amd");
            Assert.Contains("Backend: AMD Saturation", report);
            Assert.DoesNotContain("FAILED", report);
        }

        /// <summary>
        /// With no GPU driver loaded, Auto falls back to Universal the same way Universal does,
        /// while Driver mode ends with no backend at all.
        /// </summary>
        [Theory]
        [InlineData(EngineMode.Auto, Backend.Universal)]
        [InlineData(EngineMode.Universal, Backend.Universal)]
        [InlineData(EngineMode.Driver, Backend.None)]
        public void Without_a_GPU_driver_only_Driver_mode_refuses_the_filter(EngineMode mode, Backend expected)
        {
            using (var engine = new ColorEngine())
            {
                engine.Init(mode);
                Assert.Equal(expected, engine.Backend);
                // The display count and the adapter name come from the native libraries loaded in
                // this process.
                Assert.Equal(2, engine.DisplayCount);
                Assert.Equal("Stand-in Display Adapter", engine.GpuName);

                // Saturation goes through the filter on every backend; only the Universal
                // filter also carries vibrance.
                engine.Apply(new ColorSettings { Saturation = 150, Vibrance = 50 });
                // This holds even on the Driver row, where Backend is None, so the filter works
                // apart from the backend.
                Assert.True(engine.FilterActive);
                Assert.True(engine.LastFilterOk);
                engine.Restore();
                Assert.False(engine.FilterActive);
            }
        }

        [Fact]
        public void The_tone_ramp_is_left_alone_until_a_tone_value_moves()
        {
            // Each channel climbs by 200 per step instead of 257, so entry 255 is 51000 rather
            // than 65535. That makes the ramp unlike any neutral ramp the engine could write.
            var own = Enumerable.Range(0, 768).Select(i => (ushort)((i % 256) * 200)).ToArray();
            // The ramp is planted before the engine exists, so Restore must bring back this ramp
            // and not the identity.
            Ramp(own);
            using (var engine = new ColorEngine())
            {
                engine.Init(EngineMode.Universal);
                engine.Apply(new ColorSettings { Vibrance = 90, Saturation = 200 });
                // Vibrance and saturation alone must not write the ramp.
                Assert.Equal(own, Ramp());

                engine.Apply(new ColorSettings { Gamma = 120 });
                var boosted = Ramp();
                Assert.NotEqual(own, boosted);
                // Entry 64 is red input 64, which the identity maps to 64*257 = 16448. With Gamma
                // 120 the value must land above that.
                Assert.True(boosted[64] > 64 * 257);

                // Once touched, even neutral values are applied.
                engine.Apply(new ColorSettings());
                // Neutral settings give the identity ramp, i%256*257, so each channel runs from 0
                // to 65535.
                Assert.Equal(Enumerable.Range(0, 768).Select(i => (ushort)((i % 256) * 257)), Ramp());

                engine.Restore();
                Assert.Equal(own, Ramp());
                Assert.False(engine.GammaBlocked);
            }
        }
    }
}
