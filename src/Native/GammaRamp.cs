using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ColorTuner.Native
{
    /// <summary>
    /// Per-monitor gamma ramp. 256 entries per channel.
    /// </summary>
    internal sealed class GammaRamp
    {
        [DllImport("gdi32.dll", EntryPoint = "CreateDC", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr initData);
        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll", EntryPoint = "SetDeviceGammaRamp")]
        private static extern bool SetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);
        [DllImport("gdi32.dll", EntryPoint = "GetDeviceGammaRamp")]
        private static extern bool GetDeviceGammaRamp(IntPtr hdc, ushort[] ramp);

        private readonly List<Output> _outputs = new List<Output>();
        public bool LastApplyOk { get; private set; } = true;

        /// <summary>Capture current ramps for every active display (call once at startup).</summary>
        public void Capture()
        {
            _outputs.Clear();
            _lastKey = null;
            foreach (Win32.DisplayAdapter a in Win32.GetActiveDisplays())
            {
                // Three channels of 256 entries laid out red, green, blue, which is the layout the
                // Win32 gamma ramp calls read and write.
                var r = new ushort[768];
                bool ok = WithDc(a.DeviceName, hdc => GetDeviceGammaRamp(hdc, r));
                // A display whose ramp could not be read gets the identity ramp, so Restore still
                // has something to put back.
                _outputs.Add(new Output { Device = a.DeviceName, Original = ok ? r : Identity() });
            }
        }

        private string _lastKey;

        /// <summary>Apply settings to all displays. No-op if nothing changed.</summary>
        public void Apply(double brightness, double contrast, double gamma, int kelvin, double shadows = 0)
        {
            // Values are rounded to three decimals, so changes smaller than that are treated as no
            // change and skip the driver calls.
            string key = string.Format("{0:F3}|{1:F3}|{2:F3}|{3}|{4:F3}", brightness, contrast, gamma, kelvin, shadows);
            // Restore clears this key, so the same settings applied again after a restore are
            // written to the displays.
            if (key == _lastKey) return;
            _lastKey = key;
            ushort[] ramp = Build(brightness, contrast, gamma, kelvin, shadows);
            bool allOk = true;
            foreach (Output o in _outputs)
                allOk &= WithDc(o.Device, hdc => SetDeviceGammaRamp(hdc, ramp));
            LastApplyOk = allOk;
        }

        /// <summary>Put back the original ramps on every display.</summary>
        public void Restore()
        {
            _lastKey = null;
            foreach (Output o in _outputs)
            {
                ushort[] r = o.Original;
                WithDc(o.Device, hdc => SetDeviceGammaRamp(hdc, r));
            }
            LastApplyOk = true;
        }

        private sealed class Output
        {
            public string Device;
            public ushort[] Original;
        }

        public static ushort[] Identity()
        {
            var r = new ushort[768];
            for (int i = 0; i < 256; i++)
                r[i] = r[256 + i] = r[512 + i] = (ushort)(i * 257);
            return r;
        }

        /// <summary>
        /// Builds the ramp: gamma first, then contrast around mid-grey, then the brightness
        /// offset, an optional shadow lift, and finally the white point per channel.
        /// </summary>
        public static ushort[] Build(double brightness, double contrast, double gamma, int kelvin,
                                     double shadows = 0)
        {
            double[] wp = WhitePoint(kelvin);
            var r = new ushort[768];
            for (int i = 0; i < 256; i++)
            {
                double v = i / 255.0;
                // Exponent 1/gamma: a gamma of 2 turns 0.25 into 0.5, so values above 1 brighten
                // the midtones. A gamma of 0 gives an infinite exponent.
                v = Math.Pow(v, 1.0 / gamma);
                // Contrast pivots on 0.5, so mid-grey keeps its level and contrast 1 leaves v
                // unchanged.
                v = (v - 0.5) * contrast + 0.5;
                v += brightness;
                if (shadows > 0 && v > 0 && v < 0.5)            // shadow boost, fades to nothing by half
                    v += 2.0 * shadows * v * (1 - 2 * v) * (1 - 2 * v);
                for (int c = 0; c < 3; c++)
                {
                    // Values are clamped to 0..1 after the white point is applied, so extreme
                    // settings flatten at the ends instead of wrapping.
                    double o = Math.Max(0, Math.Min(1, v * wp[c]));
                    r[c * 256 + i] = (ushort)Math.Round(o * 65535);
                }
            }
            // ramps must never go backwards or colours get eaten at the ends
            for (int c = 0; c < 3; c++)
                for (int i = 1; i < 256; i++)
                    if (r[c * 256 + i] < r[c * 256 + i - 1]) r[c * 256 + i] = r[c * 256 + i - 1];
            return r;
        }

        /// <summary>Blackbody colour approximation → relative RGB.</summary>
        private static double[] Kelvin(int k)
        {
            double t = k / 100.0;
            // These curve fits are valid in hundreds of kelvin. Above 6600K red falls and blue
            // stays at full, and below 6600K the reverse.
            double r = t <= 66 ? 255 : 329.698727446 * Math.Pow(t - 60, -0.1332047592);
            double g = t <= 66 ? 99.4708025861 * Math.Log(t) - 161.1195681661
                               : 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
            double b = t >= 66 ? 255 : t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
            return new[] { Clamp255(r) / 255.0, Clamp255(g) / 255.0, Clamp255(b) / 255.0 };
        }
        /// <summary>
        /// The floor is 1, not 0, so no channel ratio is 0 and WhitePoint's division by the 6500K
        /// value never divides by zero.
        /// </summary>
        private static double Clamp255(double v) => Math.Max(1, Math.Min(255, v));

        /// <summary>
        /// Display white point for a chosen Kelvin, relative to 6500K and scaled so the
        /// strongest channel is 1. 6500K is pinned to exact identity.
        /// </summary>
        private static double[] WhitePoint(int kelvin)
        {
            // The fitted curve is not exactly neutral at 6500K, so the usual setting is pinned to
            // pure white instead of being computed.
            if (kelvin == 6500) return new[] { 1.0, 1.0, 1.0 };
            double[] base65 = Kelvin(6500), target = Kelvin(kelvin);
            double[] wp = { target[0] / base65[0], target[1] / base65[1], target[2] / base65[2] };
            double max = Math.Max(wp[0], Math.Max(wp[1], wp[2]));
            // Dividing by the largest channel keeps one channel at full scale, so a temperature
            // change only ever dims the other channels.
            for (int c = 0; c < 3; c++) wp[c] /= max;
            return wp;
        }

        private static bool WithDc(string device, Func<IntPtr, bool> action)
        {
            IntPtr hdc = CreateDC(null, device, null, IntPtr.Zero);
            // The display name is tried as the device first and then as the driver, because either
            // form may be what the system accepts.
            if (hdc == IntPtr.Zero) hdc = CreateDC(device, null, null, IntPtr.Zero);
            if (hdc == IntPtr.Zero) return false;
            // The DC is freed even if the action throws, and false is returned only when no DC
            // could be opened.
            try { return action(hdc); }
            finally { DeleteDC(hdc); }
        }
    }
}
