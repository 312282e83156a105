using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Tweaker.Runtime.Account;

/// <summary>This PC as the licence server knows it: a stable hash, never the raw machine id, and a
/// name to show.</summary>
public sealed record DeviceIdentity(string Hash, string Name);

/// <summary>
/// Derives the identity from Windows' MachineGuid (64-bit registry view), salted with the product
/// name and hashed, so the id itself never leaves this PC.
/// </summary>
public sealed class DeviceIdentityService : IDeviceIdentityService
{
    private DeviceIdentity? _cached;

    public Task<DeviceIdentity> GetAsync() => Task.FromResult(_cached ??= Read());

    private static DeviceIdentity Read()
    {
        string? guid;
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            throw new InvalidOperationException("This PC's identity could not be read.", ex);
        }
        if (string.IsNullOrWhiteSpace(guid))
            throw new InvalidOperationException("This PC has no machine identity, so it cannot be activated.");

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(AccountConfig.Product + ":" + guid.Trim().ToLowerInvariant()));
        return new DeviceIdentity(Convert.ToHexStringLower(hash), Environment.MachineName);
    }
}
