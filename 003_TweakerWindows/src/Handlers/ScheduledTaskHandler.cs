using System.Xml.Linq;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;

namespace Tweaker.Windows.Handlers;

/// <summary>
/// A scheduled task enabled or disabled through schtasks.exe. Read as TASK with ENABLED or
/// DISABLED; a task that does not exist reads as absent and is left alone.
/// </summary>
public sealed class ScheduledTaskHandler : ActionHandler<ScheduledTaskAction>
{
    public override ActionState Read(ScheduledTaskAction a)
    {
        var (code, xml, _) = WindowsHandlers.RunTool("schtasks.exe", "/Query", "/TN", a.Path, "/XML");
        return code != 0 ? ActionState.Absent : new(true, "TASK", Format(EnabledInXml(xml)));
    }

    public override ActionState Target(ScheduledTaskAction a) =>
        Read(a).Exists ? new(true, "TASK", Format(a.Enabled)) : ActionState.Absent;

    public override void Write(ScheduledTaskAction a) => Restore(a, Target(a));

    public override void Restore(ScheduledTaskAction a, ActionState state)
    {
        if (!state.Exists) return;
        WindowsHandlers.RunToolChecked("schtasks.exe", "/Change", "/TN", a.Path, Parse(state.Data!) ? "/ENABLE" : "/DISABLE");
    }

    public override bool RequiresAdmin(ScheduledTaskAction a) => true;

    public override string Describe(ScheduledTaskAction a) => $"Scheduled task {a.Path}";

    public static string Format(bool enabled) => enabled ? "ENABLED" : "DISABLED";

    public static bool Parse(string state) => state.Equals("ENABLED", StringComparison.OrdinalIgnoreCase);

    /// <summary>The task definition's Settings/Enabled; a task without the element is enabled.</summary>
    public static bool EnabledInXml(string xml)
    {
        var enabled = XDocument.Parse(xml).Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Enabled" && e.Parent?.Name.LocalName == "Settings");
        return enabled is null || !enabled.Value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
    }
}
