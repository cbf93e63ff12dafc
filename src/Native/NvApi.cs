/*
 * Reads and sets NVIDIA digital vibrance per GPU output through NVAPI functions looked up by
 * numeric id. Initialize resolves the functions into the shared static delegate fields and sets
 * _ready. GetDisplays returns nothing until then. For each output it records the range, default
 * and current level, along with whether the signed extended calls or the unsigned classic calls
 * worked. SetLevel and GetLevel then use that UsesEx flag to choose which pair of calls to make.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ColorTuner.Native
{
    /// <summary>
    /// Minimal NVAPI surface: read and (optionally) set Digital Vibrance per NVIDIA output.
    /// Function ids are resolved via nvapi_QueryInterface.
    /// </summary>
    internal static class NvApi
    {
        private const uint ID_Initialize = 0x0150E828;
        private const uint ID_EnumNvidiaDisplayHandle = 0x9ABDD40D;
        private const uint ID_GetAssociatedNvidiaDisplayName = 0x22A78B05;
        private const uint ID_GetDVCInfo = 0x4085DE45;
        private const uint ID_SetDVCLevel = 0x172409B4;
        private const uint ID_GetDVCInfoEx = 0x0E45002D;
        private const uint ID_SetDVCLevelEx = 0x4A82C2B1;

        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QueryInterface(uint id);

        /// <summary>
        /// Returns null when QueryInterface has no function for the id, so each delegate must be
        /// null-checked before use.
        /// </summary>
        private static T Fn<T>(uint id) where T : class
        {
            IntPtr p = QueryInterface(id);
            return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        // EX struct: ints, signed. Original struct is all uints.
        [StructLayout(LayoutKind.Sequential)]
        private struct DvcInfoEx { public uint Version; public int Current; public int Min; public int Max; public int Default; }

        [StructLayout(LayoutKind.Sequential)]
        private struct DvcInfo { public uint Version; public uint Current; public uint Min; public uint Max; }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int InitializeFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int EnumDisplayFn(uint index, out IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetNameFn(IntPtr handle, [Out] byte[] name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetDvcFn(IntPtr handle, uint outputId, ref DvcInfo info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetDvcFn(IntPtr handle, uint outputId, uint level);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetDvcExFn(IntPtr handle, uint outputId, ref DvcInfoEx info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetDvcExFn(IntPtr handle, uint outputId, ref DvcInfoEx info);

        private static EnumDisplayFn _enum;
        private static GetNameFn _getName;
        private static GetDvcFn _getDvc;
        private static SetDvcFn _setDvc;
        private static GetDvcExFn _getDvcEx;
        private static SetDvcExFn _setDvcEx;
        private static bool _ready;

        public sealed class Display
        {
            public IntPtr Handle;
            public string Name;
            public bool UsesEx;      // true = signed ints with negative range, false = 0..max
            public int Min, Max, Default, Original;
        }

        /// <summary>False if drivers/NVAPI unavailable. Safe to call unconditionally.</summary>
        public static bool Initialize()
        {
            if (_ready) return true;
            try
            {
                var init = Fn<InitializeFn>(ID_Initialize);
                // NVAPI reports success as status 0; any other value means the library is unusable
                // here.
                if (init == null || init() != 0) return false;
                _enum = Fn<EnumDisplayFn>(ID_EnumNvidiaDisplayHandle);
                _getName = Fn<GetNameFn>(ID_GetAssociatedNvidiaDisplayName);
                _getDvc = Fn<GetDvcFn>(ID_GetDVCInfo);
                _setDvc = Fn<SetDvcFn>(ID_SetDVCLevel);
                _getDvcEx = Fn<GetDvcExFn>(ID_GetDVCInfoEx);
                _setDvcEx = Fn<SetDvcExFn>(ID_SetDVCLevelEx);
                // Only enumeration and at least one getter are required. The name lookup and the
                // setters may still be null, and later code checks for them.
                _ready = _enum != null && (_getDvc != null || _getDvcEx != null);
                return _ready;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
        }

        /// <summary>All NVIDIA GPU outputs, in enumeration order.</summary>
        public static List<Display> GetDisplays()
        {
            var list = new List<Display>();
            if (!_ready) return list;
            // Enumeration stops at the first index the driver rejects, and never goes past 16
            // outputs.
            for (uint i = 0; i < 16; i++)
            {
                IntPtr h;
                if (_enum(i, out h) != 0) break;
                var d = new Display { Handle = h, Name = "" };
                if (_getName != null)
                {
                    // The name is read as ASCII with trailing NULs trimmed. If the call fails,
                    // Name stays empty.
                    var b = new byte[64];
                    if (_getName(h, b) == 0) d.Name = Encoding.ASCII.GetString(b).TrimEnd('\0');
                }
                // The extended pair is used only when both its getter and setter exist and the
                // reported range is non-empty (Max > Min). An output that fails this test is tried
                // again with the classic pair.
                if (_getDvcEx != null && _setDvcEx != null)
                {
                    // Version packs the struct size with version 1 in the upper 16 bits, following
                    // the NVAPI convention. DvcInfoEx has five 4-byte fields, so the value is 20 |
                    // 0x10000 = 0x10014.
                    var info = new DvcInfoEx { Version = (uint)Marshal.SizeOf(typeof(DvcInfoEx)) | 0x10000 };
                    if (_getDvcEx(h, 0, ref info) == 0 && info.Max > info.Min)
                    { d.UsesEx = true; d.Min = info.Min; d.Max = info.Max; d.Default = info.Default; d.Original = info.Current; list.Add(d); continue; }
                }
                if (_getDvc != null && _setDvc != null)
                {
                    var info = new DvcInfo { Version = (uint)Marshal.SizeOf(typeof(DvcInfo)) | 0x10000 };
                    // The classic struct carries no default, so Default is set to Min. Outputs
                    // that fail both checks are left out of the list.
                    if (_getDvc(h, 0, ref info) == 0 && info.Max > info.Min)
                    { d.UsesEx = false; d.Min = (int)info.Min; d.Max = (int)info.Max; d.Default = (int)info.Min; d.Original = (int)info.Current; list.Add(d); }
                }
            }
            return list;
        }

        /// <summary>Set one display's DVC level. level is in the display's own range.</summary>
        public static bool SetLevel(Display d, int level)
        {
            // Out-of-range requests are clamped rather than rejected: with Min 0 and Max 63, a
            // level of 80 becomes 63.
            level = Math.Max(d.Min, Math.Min(d.Max, level));
            try
            {
                if (d.UsesEx)
                {
                    // The full struct is sent back with only Current changed, so the range fields
                    // match what GetDisplays read.
                    var info = new DvcInfoEx { Version = (uint)Marshal.SizeOf(typeof(DvcInfoEx)) | 0x10000,
                                               Current = level, Min = d.Min, Max = d.Max, Default = d.Default };
                    if (_setDvcEx(d.Handle, 0, ref info) == 0) return true;
                    // fall back to the original API, scaled to 0..63
                    int raw = level <= d.Default ? 0 : (int)Math.Round((double)(level - d.Default) / (d.Max - d.Default) * 63);
                    return _setDvc != null && _setDvc(d.Handle, 0, (uint)raw) == 0;
                }
                // The classic range is unsigned from the start, so after clamping the level passes
                // through unchanged as a uint.
                return _setDvc(d.Handle, 0, (uint)level) == 0;
            }
            catch { return false; }
        }

        /// <summary>Current DVC level in the display's own range, null if it cannot be read.</summary>
        public static int? GetLevel(Display d)
        {
            try
            {
                // Reads with the same struct type the output was discovered with. A nonzero status
                // or any exception yields null.
                if (d.UsesEx)
                {
                    var info = new DvcInfoEx { Version = (uint)Marshal.SizeOf(typeof(DvcInfoEx)) | 0x10000 };
                    return _getDvcEx(d.Handle, 0, ref info) == 0 ? info.Current : (int?)null;
                }
                else
                {
                    var info = new DvcInfo { Version = (uint)Marshal.SizeOf(typeof(DvcInfo)) | 0x10000 };
                    return _getDvc(d.Handle, 0, ref info) == 0 ? (int)info.Current : (int?)null;
                }
            }
            catch { return null; }
        }
    }
}
