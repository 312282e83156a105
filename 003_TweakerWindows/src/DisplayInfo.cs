/*
 * Reports each desktop-attached display's current resolution and refresh rate, together with the
 * highest refresh rate it offers at that same resolution, through the Win32 EnumDisplayDevicesW
 * and EnumDisplaySettingsW calls. Adapters are walked by index until the enumeration ends. For
 * each adapter, its first attached monitor supplies the display name.
 */
using System.Runtime.InteropServices;

namespace Tweaker.Windows;

/// <summary>The active displays and their modes, the primary display first.</summary>
public static class DisplayInfo
{
    public static IReadOnlyList<DisplayMode> Read()
    {
        var result = new List<DisplayMode>();
        var adapter = new DISPLAY_DEVICEW { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICEW>() };
        // cb is reset before every call because the API reads it as the structure size. The loop
        // ends at the first index for which no adapter is returned.
        for (uint i = 0; EnumDisplayDevicesW(null, i, ref adapter, 0); i++, adapter.cb = (uint)Marshal.SizeOf<DISPLAY_DEVICEW>())
        {
            // Adapters not attached to the desktop are skipped.
            if ((adapter.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
            var mode = new DEVMODEW { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>() };
            // An adapter whose current settings cannot be read is left out of the result.
            if (!EnumDisplaySettingsW(adapter.DeviceName, ENUM_CURRENT_SETTINGS, ref mode)) continue;
            var (width, height, hz) = (mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayFrequency);

            // The highest refresh rate offered at the current resolution.
            var max = hz;
            var probe = new DEVMODEW { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>() };
            // Mode indexes are probed from 0 until the call fails, and only modes at the current
            // resolution count. For example, a current 1920x1080 at 60 Hz, with offered modes
            // 1920x1080 at 144 Hz and 2560x1440 at 165 Hz, gives a maximum of 144.
            for (var m = 0; EnumDisplaySettingsW(adapter.DeviceName, m, ref probe); m++)
                if (probe.dmPelsWidth == width && probe.dmPelsHeight == height && probe.dmDisplayFrequency > max)
                    max = probe.dmDisplayFrequency;

            var monitor = new DISPLAY_DEVICEW { cb = (uint)Marshal.SizeOf<DISPLAY_DEVICEW>() };
            // Passing the adapter's name enumerates its monitors, and index 0 is the first. An
            // empty name is used when there is no monitor.
            var monitorName = EnumDisplayDevicesW(adapter.DeviceName, 0, ref monitor, 0) ? monitor.DeviceString : "";
            result.Add(new DisplayMode(adapter.DeviceName, monitorName, (adapter.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0,
                (int)width, (int)height, (int)hz, (int)max));
        }
        // OrderByDescending is a stable sort, so the primary display comes first and the rest keep
        // their enumeration order.
        return [.. result.OrderByDescending(d => d.Primary)];
    }

    private const uint DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1, DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;
    private const int ENUM_CURRENT_SETTINGS = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICEW
    {
        public uint cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// dmSize must be set before each call so the API knows the structure's size. The field order
    /// and sizes must match the Win32 layout, or values are read from the wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODEW
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevicesW(string? device, uint index, ref DISPLAY_DEVICEW info, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string device, int mode, ref DEVMODEW info);
}
