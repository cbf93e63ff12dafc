/*
 * Reads and sets display saturation through the ADL driver library in atiadlxx.dll. Initialize
 * creates the library context, and GetDisplays returns an empty list until it has succeeded.
 * GetDisplays walks the active adapters and their displays and keeps those reporting a non-empty
 * saturation range, recording that range together with the current and default values.
 * SetSaturation clamps a value into a Display's recorded range and writes it back. Shutdown
 * destroys the context so Initialize can create it again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ColorTuner.Native;

// Sets saturation through AMD's own driver (ADL_Display_Color_Set) instead of the Windows colour filter.
// If atiadlxx.dll is not there (NVIDIA or Intel card) nothing changes, the filter stays available.
internal static class Adl
{
    private const string Dll = "atiadlxx.dll";
    private const int ADL_MAX_PATH = 256;
    private const int ADL_DISPLAY_COLOR_SATURATION = 4;
    private const int ADL_DISPLAY_CONNECTED_AND_MAPPED = 3; // Connected | Mapped

    /// <summary>
    /// True only between a successful ADL_Main_Control_Create and Shutdown.
    /// </summary>
    private static bool _ready;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr AllocCallback(int size);

    /// <summary>
    /// Every ADL call in this class treats a return of 0 as success, and any other value as
    /// failure.
    /// </summary>
    [DllImport(Dll)] private static extern int ADL_Main_Control_Create(AllocCallback callback, int enumConnectedAdapters);
    [DllImport(Dll)] private static extern int ADL_Main_Control_Destroy();
    [DllImport(Dll)] private static extern int ADL_Adapter_NumberOfAdapters_Get(ref int count);
    [DllImport(Dll, CharSet = CharSet.Ansi)] private static extern int ADL_Adapter_AdapterInfo_Get(IntPtr info, int size);
    [DllImport(Dll)] private static extern int ADL_Adapter_Active_Get(int adapterIndex, ref int status);
    [DllImport(Dll, CharSet = CharSet.Ansi)] private static extern int ADL_Display_DisplayInfo_Get(int adapterIndex, ref int numDisplays, out IntPtr info, int forceDetect);
    [DllImport(Dll)] private static extern int ADL_Display_Color_Get(int adapterIndex, int displayIndex, int colorType, ref int current, ref int defValue, ref int min, ref int max, ref int step);
    [DllImport(Dll)] private static extern int ADL_Display_Color_Set(int adapterIndex, int displayIndex, int colorType, int current);

    // The driver calls this to allocate buffers it hands back to us, so it must stay alive
    private static readonly AllocCallback Alloc = size => Marshal.AllocHGlobal(size);

    public static bool Initialize()
    {
        // Repeat calls are harmless: once the context exists, it is not created a second time.
        if (_ready) return true;
        try
        {
            // The driver keeps a pointer to Alloc, which is held in a static field so the delegate
            // is not collected while the library can still call it.
            _ready = ADL_Main_Control_Create(Alloc, 1) == 0;
            return _ready;
        }
        catch (DllNotFoundException) { return false; }
        catch (EntryPointNotFoundException) { return false; }
        catch (BadImageFormatException) { return false; }
    }

    /// <summary>
    /// Clears _ready even when the destroy call throws, so a later Initialize starts from a clean
    /// state.
    /// </summary>
    public static void Shutdown()
    {
        if (!_ready) return;
        try { ADL_Main_Control_Destroy(); } catch { }
        _ready = false;
    }

    /// <summary>
    /// Min and Max are the saturation range the driver reports, and SetSaturation clamps to them.
    /// Original is the value read during enumeration, and Default is the driver's default.
    /// </summary>
    public sealed class Display
    {
        public int Adapter, Index;
        public string Name;
        public int Min, Max, Default, Original;
    }

    // Only active adapters and their connected, mapped displays with a usable saturation range are returned.
    public static List<Display> GetDisplays()
    {
        var list = new List<Display>();
        if (!_ready) return list;
        int total = 0;
        // A failed count, or zero adapters, gives an empty list before any native buffer is
        // allocated.
        if (ADL_Adapter_NumberOfAdapters_Get(ref total) != 0 || total <= 0) return list;

        // The marshalled size of AdapterInfo is used both to size the buffer and as the step
        // between entries, so it must match the native layout.
        int stride = Marshal.SizeOf(typeof(AdapterInfo));
        IntPtr buf = Marshal.AllocHGlobal(stride * total);
        try
        {
            // AllocHGlobal leaves memory uninitialised, so the buffer is zeroed first and any
            // field the driver does not fill reads as zero or an empty string.
            for (int i = 0; i < stride * total; i++) Marshal.WriteByte(buf, i, 0);
            if (ADL_Adapter_AdapterInfo_Get(buf, stride * total) != 0) return list;

            var seen = new HashSet<long>();
            for (int n = 0; n < total; n++)
            {
                // Each entry is copied into a managed struct, which turns the fixed-size character
                // arrays into strings.
                var a = (AdapterInfo)Marshal.PtrToStructure(IntPtr.Add(buf, n * stride), typeof(AdapterInfo))!;
                int active = 0;
                if (ADL_Adapter_Active_Get(a.iAdapterIndex, ref active) != 0 || active == 0) continue;

                int numDisplays = 0;
                // The display array is allocated by the driver through the Alloc callback, which
                // is why the finally below releases it with FreeHGlobal.
                if (ADL_Display_DisplayInfo_Get(a.iAdapterIndex, ref numDisplays, out IntPtr info, 0) != 0 || info == IntPtr.Zero) continue;
                try
                {
                    int size = Marshal.SizeOf(typeof(ADLDisplayInfo));
                    for (int d = 0; d < numDisplays; d++)
                    {
                        var di = (ADLDisplayInfo)Marshal.PtrToStructure(IntPtr.Add(info, d * size), typeof(ADLDisplayInfo))!;
                        // Both flag bits must be set. For example, a value of 1 gives 1 & 3 = 1,
                        // which is not 3, so that display is skipped.
                        if ((di.iDisplayInfoValue & ADL_DISPLAY_CONNECTED_AND_MAPPED) != ADL_DISPLAY_CONNECTED_AND_MAPPED) continue;
                        if (di.displayID.iDisplayLogicalAdapterIndex != a.iAdapterIndex) continue; // shared entry from another adapter
                        // Packs the adapter into the high 32 bits and the display index into the
                        // low 32. The uint cast stops a negative index from sign-extending over
                        // the adapter half. For example, adapter 2 and display 1 give
                        // 0x0000000200000001.
                        long key = ((long)a.iAdapterIndex << 32) | (uint)di.displayID.iDisplayLogicalIndex;
                        // A repeated adapter and display pair is added only once.
                        if (!seen.Add(key)) continue;

                        int cur = 0, def = 0, min = 0, max = 0, step = 0;
                        if (ADL_Display_Color_Get(a.iAdapterIndex, di.displayID.iDisplayLogicalIndex, ADL_DISPLAY_COLOR_SATURATION,
                                ref cur, ref def, ref min, ref max, ref step) != 0) continue;
                        // For example, a reported range of 0 to 0 is dropped.
                        if (max <= min) continue; // control present but usable range is empty

                        list.Add(new Display
                        {
                            Adapter = a.iAdapterIndex,
                            Index = di.displayID.iDisplayLogicalIndex,
                            Name = a.strDisplayName,
                            Min = min, Max = max, Default = def, Original = cur
                        });
                    }
                }
                finally { Marshal.FreeHGlobal(info); }
            }
        }
        catch { }
        finally { Marshal.FreeHGlobal(buf); }
        // Any exception during enumeration is swallowed, so the caller receives whatever displays
        // were collected up to that point, possibly none.
        return list;
    }

    public static bool SetSaturation(Display d, int value)
    {
        // Clamps before writing. With Min 0 and Max 200, a request of 250 becomes 200 and -5
        // becomes 0.
        value = Math.Max(d.Min, Math.Min(d.Max, value));
        // Returns false both when the driver rejects the value and when the call throws.
        try { return ADL_Display_Color_Set(d.Adapter, d.Index, ADL_DISPLAY_COLOR_SATURATION, value) == 0; }
        catch { return false; }
    }

    /// <summary>
    /// Field order, types and the 256-character inline strings must match the native structs,
    /// because entries are read by pointer offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct ADLDisplayID
    {
        public int iDisplayLogicalIndex;
        public int iDisplayPhysicalIndex;
        public int iDisplayLogicalAdapterIndex;
        public int iDisplayPhysicalAdapterIndex;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct ADLDisplayInfo
    {
        public ADLDisplayID displayID;
        public int iDisplayControllerIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string strDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string strDisplayManufacturerName;
        public int iDisplayType, iDisplayOutputType, iDisplayConnector, iDisplayInfoMask, iDisplayInfoValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct AdapterInfo
    {
        public int iSize;
        public int iAdapterIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string strUDID;
        public int iBusNumber, iDeviceNumber, iFunctionNumber, iVendorID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string strAdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string strDisplayName;
        public int iPresent, iExist;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string strDriverPath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string strDriverPathExt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ADL_MAX_PATH)] public string strPNPString;
        public int iOSDisplayIndex;
    }
}
