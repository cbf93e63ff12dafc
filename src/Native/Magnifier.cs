using System;
using System.Runtime.InteropServices;

namespace ColorTuner.Native
{
    /// <summary>
    /// Saturation of what is actually on screen, using Windows Magnifier's
    /// full-screen color effect.
    /// </summary>
    internal static class Magnifier
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MAGCOLOREFFECT
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
            public float[] transform;
        }

        [DllImport("Magnification.dll")] private static extern bool MagInitialize();
        [DllImport("Magnification.dll")] private static extern bool MagUninitialize();
        [DllImport("Magnification.dll")] private static extern bool MagSetFullscreenColorEffect(ref MAGCOLOREFFECT effect);

        private static bool _initialized;

        /// <summary>True when the API can be loaded here at all.</summary>
        public static bool IsAvailable
        {
            // Calling MagInitialize only to probe it is followed by MagUninitialize, so this check
            // leaves no open session behind.
            get { try { if (_initialized) return true; if (!MagInitialize()) return false; MagUninitialize(); return true; } catch { return false; } }
        }

        /// <summary>
        /// 1.0 is untouched, above 1 is more vivid.
        /// Returns false when the effect could not be applied.
        /// </summary>
        public static bool SetSaturation(double factor)
        {
            try
            {
                // Identity is how the API undoes itself, so neutral must reach it
                if (Math.Abs(factor - 1.0) < 0.001) { Reset(); return true; }
                if (!_initialized) { if (!MagInitialize()) return false; _initialized = true; }

                float s = (float)factor;
                // Each output channel is s times itself plus (1 − s) times luma. Factor 0 gives
                // grey, and above 1 colours are pushed away from grey.
                float c = 1f - s;
                // Rec.709 luma weights
                var m = new[]
                {
                    c * 0.2126f + s, c * 0.2126f,     c * 0.2126f,     0, 0,
                    c * 0.7152f,     c * 0.7152f + s, c * 0.7152f,     0, 0,
                    c * 0.0722f,     c * 0.0722f,     c * 0.0722f + s, 0, 0,
                    0,               0,               0,               1, 0,
                    0,               0,               0,               0, 1
                };
                var e = new MAGCOLOREFFECT { transform = m };
                return MagSetFullscreenColorEffect(ref e);
            }
            catch { return false; }
        }

        /// <summary>Put the screen back. Call this on exit so the user is never left grey.</summary>
        public static void Reset()
        {
            // Reset does nothing unless SetSaturation initialised the API, so calling it on exit
            // when the effect was never used is harmless.
            if (!_initialized) return;
            try
            {
                var ident = new MAGCOLOREFFECT { transform = new[] { 1f,0,0,0,0, 0,1f,0,0,0, 0,0,1f,0,0, 0,0,0,1f,0, 0,0,0,0,1f } };
                MagSetFullscreenColorEffect(ref ident);
                MagUninitialize();
            }
            catch { }
            // The flag is cleared even if the API threw, so the next SetSaturation starts a fresh
            // initialisation.
            _initialized = false;
        }
    }
}
