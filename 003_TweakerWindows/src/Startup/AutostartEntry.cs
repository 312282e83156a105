using Tweaker.Core.Knowledge;
using Tweaker.Core.Model;

namespace Tweaker.Windows.Startup;

/// <summary>
/// One program that starts with Windows. <paramref name="ApprovedFolder"/> ("Run", "Run32", "StartupFolder")
/// and <paramref name="ValueName"/> locate its Explorer\StartupApproved flag under <paramref name="Hive"/>.
/// </summary>
public sealed record AutostartEntry(
    string Key,
    string Name,
    string? Product,
    string Command,
    string Hive,
    StartupLocation Location,
    string Assessment,
    ProcessCategory Category,
    bool Enabled,
    string ApprovedFolder,
    string ValueName)
{
    /// <summary>The action that turns the entry on or off the way Task Manager does.</summary>
    public TweakAction ToAction(bool enable) =>
        new StartupApprovedAction { Hive = Hive, Folder = ApprovedFolder, Name = ValueName, Enabled = enable };
}
