using System.Management;

namespace Tweaker.Windows;

/// <summary>Creates a System Restore point through WMI (root\default SystemRestore). Needs administrator rights.</summary>
public static class RestorePoint
{
    private const uint ModifySettings = 12, BeginSystemChange = 100, ServiceDisabled = 1058;

    public static (bool Ok, string Message) TryCreate(string description)
    {
        try
        {
            var before = Latest();
            using var restore = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);
            using var args = restore.GetMethodParameters("CreateRestorePoint");
            args["Description"] = description;
            args["RestorePointType"] = ModifySettings;
            args["EventType"] = BeginSystemChange;
            using var result = restore.InvokeMethod("CreateRestorePoint", args, null);
            var code = Convert.ToUInt32(result["ReturnValue"]);
            if (code == ServiceDisabled)
                return (false, "System Restore is turned off for the system drive.");
            if (code != 0)
                return (false, $"Windows did not create the restore point (error {code}).");
            // Windows returns success but skips the point when one was made within the last 24 hours.
            return Latest() > before
                ? (true, $"Restore point \"{description}\" created.")
                : (false, "Windows skipped it: a restore point was already created in the last 24 hours.");
        }
        catch (ManagementException e)
        {
            return (false, "System Restore is not available: " + e.Message);
        }
        catch (UnauthorizedAccessException)
        {
            return (false, "Creating a restore point needs administrator rights.");
        }
    }

    /// <summary>The highest restore point sequence number, 0 when there is none.</summary>
    private static uint Latest()
    {
        using var searcher = new ManagementObjectSearcher(@"root\default", "SELECT SequenceNumber FROM SystemRestore");
        using var points = searcher.Get();
        return points.Cast<ManagementBaseObject>().Select(p => Convert.ToUInt32(p["SequenceNumber"])).DefaultIfEmpty(0u).Max();
    }
}
