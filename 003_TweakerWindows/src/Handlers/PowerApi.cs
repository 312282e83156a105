using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Tweaker.Windows.Handlers;

/// <summary>Power plans and their setting indexes through powrprof.dll.</summary>
public static unsafe class PowerApi
{
    public static readonly Guid PowerSaver = new("a1841308-3541-4fab-bc81-f71556f20b4a");

    private const uint ERROR_SUCCESS = 0, ERROR_FILE_NOT_FOUND = 2;

    public static Guid ActiveScheme()
    {
        Check(PowerGetActiveScheme(IntPtr.Zero, out var ptr));
        try { return Marshal.PtrToStructure<Guid>(ptr); }
        finally { LocalFree(ptr); }
    }

    /// <summary>Activates a plan; also how changed values of the active plan take effect.</summary>
    public static void SetActiveScheme(Guid scheme) => Check(PowerSetActiveScheme(IntPtr.Zero, &scheme));

    /// <summary>The plan's name; null when Windows does not know the plan.</summary>
    public static string? FriendlyName(Guid scheme) => ReadName(&scheme, null, null);

    /// <summary>A setting's name as powercfg shows it; null when unknown.</summary>
    public static string? SettingName(Guid scheme, Guid subgroup, Guid setting) => ReadName(&scheme, &subgroup, &setting);

    /// <summary>The AC (plugged in) or DC (battery) index; null when the plan lacks the setting.</summary>
    public static uint? ReadValue(Guid scheme, Guid subgroup, Guid setting, bool ac)
    {
        uint value;
        var rc = ac ? PowerReadACValueIndex(IntPtr.Zero, &scheme, &subgroup, &setting, out value)
            : PowerReadDCValueIndex(IntPtr.Zero, &scheme, &subgroup, &setting, out value);
        if (rc == ERROR_FILE_NOT_FOUND) return null;
        Check(rc);
        return value;
    }

    public static void WriteValue(Guid scheme, Guid subgroup, Guid setting, bool ac, uint value) =>
        Check(ac ? PowerWriteACValueIndex(IntPtr.Zero, &scheme, &subgroup, &setting, value)
            : PowerWriteDCValueIndex(IntPtr.Zero, &scheme, &subgroup, &setting, value));

    private static string? ReadName(Guid* scheme, Guid* subgroup, Guid* setting)
    {
        uint size = 0;
        if (PowerReadFriendlyName(IntPtr.Zero, scheme, subgroup, setting, null, ref size) != ERROR_SUCCESS || size < 2)
            return null;
        var buffer = new byte[size];
        fixed (byte* p = buffer)
            if (PowerReadFriendlyName(IntPtr.Zero, scheme, subgroup, setting, p, ref size) != ERROR_SUCCESS)
                return null;
        return System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');
    }

    private static void Check(uint rc)
    {
        if (rc != ERROR_SUCCESS) throw new Win32Exception((int)rc);
    }

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, Guid* schemeGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(IntPtr rootPowerKey, Guid* schemeGuid, Guid* subGroupOfPowerSettingsGuid,
        Guid* powerSettingGuid, byte* buffer, ref uint bufferSize);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, Guid* schemeGuid, Guid* subGroupOfPowerSettingsGuid,
        Guid* powerSettingGuid, out uint acValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, Guid* schemeGuid, Guid* subGroupOfPowerSettingsGuid,
        Guid* powerSettingGuid, out uint dcValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteACValueIndex(IntPtr rootPowerKey, Guid* schemeGuid, Guid* subGroupOfPowerSettingsGuid,
        Guid* powerSettingGuid, uint acValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteDCValueIndex(IntPtr rootPowerKey, Guid* schemeGuid, Guid* subGroupOfPowerSettingsGuid,
        Guid* powerSettingGuid, uint dcValueIndex);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);
}
