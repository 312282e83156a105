/*
 * Builds a tweak definition that turns one autostart entry on or off, so startup changes go
 * through the same tweak pipeline as other tweaks. IdFor gives the id, and Create wraps the
 * entry's own action together with descriptive text for the user.
 */
using Tweaker.Core.Model;
using Tweaker.Windows.Startup;

namespace Tweaker.Runtime;

/// <summary>
/// Enabling or disabling autostart entries, like the Task Manager's startup page does.
/// Undoable through the snapshot mechanism, like every other tweak.
/// </summary>
public static class AutostartTweak
{
    /// <summary>
    /// The id depends only on the entry's key and not on the enable flag, so the enable and disable
    /// definitions of one entry share it; key "X" gives "autostart:X".
    /// </summary>
    public static string IdFor(AutostartEntry entry) => "autostart:" + entry.Key;

    /// <summary>
    /// Each definition carries exactly one action, from entry.ToAction(enable). Enabling and
    /// disabling differ only in that action and in the wording of Name and Description.
    /// </summary>
    public static TweakDefinition Create(AutostartEntry entry, bool enable) => new()
    {
        Id = IdFor(entry),
        Name = (enable ? "Enable" : "Disable") + " startup: " + entry.Name,
        Category = TweakCategory.Startup,
        Description = (enable ? "Enables" : "Disables") + " the startup entry \"" + entry.Name
            + "\" through Explorer\\StartupApproved, like Task Manager.",
        Technical = "The Run entry or shortcut stays in place; only the approval flag changes.",
        Effect = new Effect
        {
            Summary = "Fewer background processes after sign-in.",
            Magnitude = EffectMagnitude.Measurable,
            Metrics = ["ram", "boot"],
        },
        Confidence = Confidence.Verified,
        Actions = [entry.ToAction(enable)],
        Measurement = "After signing in again: the process is no longer running.",
        Sources =
        [
            new SourceRef
            {
                Title = "Windows: Configure startup applications",
                Url = "https://support.microsoft.com/windows/configure-startup-applications-in-windows-115a420a-0bff-4a6f-90e0-1934c844e473",
            },
        ],
    };
}
