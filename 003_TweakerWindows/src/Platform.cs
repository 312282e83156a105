using Microsoft.Win32;

namespace Tweaker.Windows;

/// <summary>Elevation and registry reads by hive name ("HKLM", "HKCU"), always in the 64-bit view.</summary>
public static class Platform
{
    /// <summary>True when the process runs with an elevated (administrator) token.</summary>
    public static bool IsElevated() => Environment.IsPrivilegedProcess;

    /// <summary>A REG_DWORD value; null when the key or value is missing or of another type.</summary>
    public static int? ReadDword(string hive, string key, string name) =>
        ReadValue(hive, key, name) is int v ? v : null;

    /// <summary>The raw value; null when the key or value is missing (or there is no registry).</summary>
    public static object? ReadValue(string hive, string key, string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var sub = Handlers.RegValue.Open(hive, key, writable: false);
        return sub?.GetValue(name);
    }

    internal static RegistryHive Hive(string hive) => hive.ToUpperInvariant() switch
    {
        "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
        "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
        "HKCR" or "HKEY_CLASSES_ROOT" => RegistryHive.ClassesRoot,
        "HKU" or "HKEY_USERS" => RegistryHive.Users,
        _ => throw new ArgumentException($"Unknown registry hive '{hive}'.", nameof(hive)),
    };
}
