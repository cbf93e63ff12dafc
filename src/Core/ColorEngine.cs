/*
 * Drives screen color through one backend chosen in Init: per-display driver vibrance through
 * NvApi, then Adl, and otherwise the Windows color filter as the Universal fallback. Tone settings
 * (brightness, contrast, gamma, temperature, shadows) go through a separate gamma ramp. Init must
 * run first: it undoes any earlier state, counts displays, picks the backend, records the starting
 * vibrance that Restore later puts back, and captures the current ramp. Apply then takes a
 * settings object each time, and SetVibrance and SetFilter skip values equal to the last ones
 * sent. Restore and Dispose reset vibrance and the filter, and reset the ramp only if tone was
 * ever applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColorTuner.Native;

namespace ColorTuner.Core
{
    public sealed class ColorEngine : IDisposable
    {
        List<NvApi.Display> _nv = new List<NvApi.Display>();
        List<Adl.Display> _amd = new List<Adl.Display>();
        readonly GammaRamp _gamma = new GammaRamp();
        /// <summary>
        /// -1 means nothing has been sent yet, so the next SetVibrance always reaches the driver;
        /// Init and Restore reset it.
        /// </summary>
        int _lastVibrance = -1;
        /// <summary>
        /// Set once tone has been applied, so that a later neutral tone still goes to the ramp and
        /// returns it to neutral; it also decides whether Restore touches the ramp.
        /// </summary>
        bool _touched;

        public Backend Backend { get; private set; } = Backend.None;
        public string GpuName { get; private set; } = "Unknown GPU";
        public int DisplayCount { get; private set; }
        public int CurrentVibranceAtStart { get; private set; } = 50;
        public int RestoreVibrance { get; set; } = 50;
        public bool GammaBlocked => !_gamma.LastApplyOk;

        public string BackendLabel
        {
            get
            {
                switch (Backend)
                {
                    case Backend.Nvidia: return "NVIDIA Digital Vibrance";
                    case Backend.Amd: return "AMD Saturation";
                    case Backend.Universal: return "Universal filter";
                    default: return "Tone only";
                }
            }
        }

        public void Init(EngineMode mode)
        {
            Restore();
            _nv.Clear();
            _amd.Clear();
            _lastVibrance = -1;
            Backend = Backend.None;

            var displays = Win32.GetActiveDisplays();
            DisplayCount = displays.Count;
            GpuName = displays.Select(d => d.AdapterName).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? "Unknown GPU";

            // Auto and Driver both try NvApi first; Adl is tried only when NvApi found no
            // displays.
            if (mode != EngineMode.Universal)
            {
                if (NvApi.Initialize())
                {
                    _nv = NvApi.GetDisplays();
                    if (_nv.Count > 0)
                    {
                        Backend = Backend.Nvidia;
                        // The first display's level alone sets the starting value, which ToScale
                        // maps onto 0-100 with 50 at the driver default.
                        CurrentVibranceAtStart = ToScale(_nv[0].Original, _nv[0].Min, _nv[0].Default, _nv[0].Max);
                    }
                }

                if (Backend == Backend.None && Adl.Initialize())
                {
                    _amd = Adl.GetDisplays();
                    if (_amd.Count > 0)
                    {
                        Backend = Backend.Amd;
                        CurrentVibranceAtStart = ToScale(_amd[0].Original, _amd[0].Min, _amd[0].Default, _amd[0].Max);
                    }
                }
            }

            // The Windows color filter drives Saturation on every backend,
            // and stands in for the driver when no GPU backend was found.
            SaturationAvailable = Magnifier.IsAvailable;

            // Universal is chosen only when no driver backend was found, the mode is not Driver,
            // and the filter exists; otherwise Backend stays None, which means tone only.
            if (Backend == Backend.None && mode != EngineMode.Driver && SaturationAvailable)
            {
                Backend = Backend.Universal;
                CurrentVibranceAtStart = 50;
            }

            _gamma.Capture();
            RestoreVibrance = CurrentVibranceAtStart;
            Log.Info($"Engine: {BackendLabel} on {GpuName}, {DisplayCount} display(s), vibrance at start {CurrentVibranceAtStart}");
        }

        public bool SaturationAvailable { get; private set; }
        public bool LastFilterOk { get; private set; } = true;
        double _lastFilter = 1.0;
        public bool FilterActive => Math.Abs(_lastFilter - 1.0) > 0.0005;

        public void Apply(ColorSettings s)
        {
            SetVibrance(s.Vibrance);

            // Saturation always has an effect when the filter is available,
            // including on NVIDIA/AMD, where it composes with Vibrance.
            double factor = (s.Saturation / 100.0) * (Backend == Backend.Universal ? s.Vibrance / 50.0 : 1.0);
            // On Universal the filter also carries Vibrance: Saturation 100 and Vibrance 75 give
            // 1.0 × 1.5 = 1.5; on other backends the factor is Saturation / 100 alone.
            SetFilter(factor);

            // A neutral tone before any tone change skips the ramp entirely, so the system ramp is
            // left as it was.
            if (s.ToneIsNeutral && !_touched) return;
            _touched = true;
            // Brightness becomes a /200 fraction and Contrast becomes a multiplier around 1.0, so
            // Contrast 20 gives 1.2.
            _gamma.Apply(s.Brightness / 200.0, 1.0 + s.Contrast / 100.0, s.Gamma / 100.0, s.Temperature, s.Shadows / 100.0);
        }

        public void Restore()
        {
            // force sends the value even when it equals _lastVibrance, so the driver is reset
            // whatever the engine last believed it set.
            SetVibrance(RestoreVibrance, force: true);
            Magnifier.Reset();
            _lastFilter = 1.0;
            if (_touched) _gamma.Restore();
            _touched = false;
            _lastVibrance = -1;
        }

        void SetFilter(double factor)
        {
            if (!SaturationAvailable) return;
            // The factor is clamped to 0-6, and changes under 0.0005 are ignored, the same
            // tolerance that FilterActive uses.
            factor = Math.Max(0, Math.Min(6, factor));
            if (Math.Abs(factor - _lastFilter) < 0.0005) return;
            // The factor is recorded before the call, so a value the filter rejected is not sent
            // again until the factor changes.
            _lastFilter = factor;
            LastFilterOk = Magnifier.SetSaturation(factor);
            if (!LastFilterOk)
                Log.Error($"Windows color filter rejected saturation {factor:F2}", null);
        }

        void SetVibrance(int v, bool force = false)
        {
            v = Math.Max(0, Math.Min(100, v));
            if (!force && v == _lastVibrance) return;
            _lastVibrance = v;

            switch (Backend)
            {
                case Backend.Nvidia:
                    foreach (var d in _nv) NvApi.SetLevel(d, FromScale(v, d.Min, d.Default, d.Max));
                    break;
                case Backend.Amd:
                    foreach (var d in _amd) Adl.SetSaturation(d, FromScale(v, d.Min, d.Default, d.Max));
                    break;
                default: break;
            }
        }

        /// <summary>Maps the UI's 0-100 (50 neutral) onto the GPU's own range.</summary>
        public static int FromScale(int v, int min, int def, int max)
        {
            // Piecewise linear, from min to def below 50 and from def to max above it. With def 0
            // and max 63, v 75 gives 0 + 63 × 25 / 50 = 31.5, which rounds to 32.
            if (v <= 50) return (int)Math.Round(def - (def - min) * (50 - v) / 50.0);
            return (int)Math.Round(def + (max - def) * (v - 50) / 50.0);
        }

        public static int ToScale(int level, int min, int def, int max)
        {
            // This reverses FromScale. A flat side, where def equals min or max, maps to 50
            // instead of dividing by zero. With def 0 and max 63, level 32 gives 50 + 50 × 32 / 63
            // ≈ 75.4, which becomes 75.
            if (level <= def) return def == min ? 50 : (int)Math.Round(50 - 50.0 * (def - level) / (def - min));
            return max == def ? 50 : (int)Math.Round(50 + 50.0 * (level - def) / (max - def));
        }

        public int? ReadVibrance()
        {
            // Only the primary adapter is read; the same 0-100 value is
            // applied to every display.
            if (Backend == Backend.Nvidia && _nv.Count > 0)
            {
                var l = NvApi.GetLevel(_nv[0]);
                // Returns null when the driver read fails; every backend other than NvApi also
                // returns null.
                return l.HasValue ? (int?)ToScale(l.Value, _nv[0].Min, _nv[0].Default, _nv[0].Max) : null;
            }
            return null;
        }

        public void Dispose()
        {
            Restore();
            // Only Adl is shut down here; Restore has already reset vibrance, the filter and the
            // ramp.
            Adl.Shutdown();
        }
    }

    public enum Backend { None, Nvidia, Amd, Universal }

    /// <summary>Auto comes first because a new AppSettings.Engine starts at 0.</summary>
    public enum EngineMode { Auto, Driver, Universal }
}
