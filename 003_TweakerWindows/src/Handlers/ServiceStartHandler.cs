using Microsoft.Win32;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;

namespace Tweaker.Windows.Handlers;

/// <summary>
/// A service's start type in its Services key (Start and DelayedAutostart), which the service
/// manager reads at boot. Read as STARTTYPE; a service that is not installed reads as absent and is
/// left alone.
/// </summary>
public sealed class ServiceStartHandler : ActionHandler<ServiceStartAction>
{
    private const string Services = @"SYSTEM\CurrentControlSet\Services\";

    public override ActionState Read(ServiceStartAction a)
    {
        using var key = RegValue.Open("HKLM", Services + a.Service, writable: false);
        if (key?.GetValue("Start") is not int start) return ActionState.Absent;
        return new(true, "STARTTYPE", Format(start, key.GetValue("DelayedAutostart") is 1));
    }

    public override ActionState Target(ServiceStartAction a)
    {
        using var key = RegValue.Open("HKLM", Services + a.Service, writable: false);
        var (start, delayed) = Parse(a.StartType);
        return key is null ? ActionState.Absent : new(true, "STARTTYPE", Format(start, delayed));
    }

    public override void Write(ServiceStartAction a) => Restore(a, Target(a));

    public override void Restore(ServiceStartAction a, ActionState state)
    {
        // A service that is not installed is not created.
        if (!state.Exists) return;
        using var key = RegValue.Open("HKLM", Services + a.Service, writable: true)
            ?? throw new InvalidOperationException($"Service {a.Service} is not installed.");
        var (start, delayed) = Parse(state.Data!);
        key.SetValue("Start", start, RegistryValueKind.DWord);
        if (delayed || key.GetValue("DelayedAutostart") is not null)
            key.SetValue("DelayedAutostart", delayed ? 1 : 0, RegistryValueKind.DWord);
    }

    public override bool RequiresAdmin(ServiceStartAction a) => true;

    public override string Describe(ServiceStartAction a) => $"Service {a.Service} start type";

    /// <summary>Start 0–4 (and DelayedAutostart for 2) as BOOT, SYSTEM, AUTOMATIC(_DELAYED), MANUAL, DISABLED.</summary>
    public static string Format(int start, bool delayed) => start switch
    {
        0 => "BOOT",
        1 => "SYSTEM",
        2 => delayed ? "AUTOMATIC_DELAYED" : "AUTOMATIC",
        3 => "MANUAL",
        4 => "DISABLED",
        _ => start.ToString(),
    };

    public static (int Start, bool Delayed) Parse(string startType) => startType.ToUpperInvariant() switch
    {
        "BOOT" => (0, false),
        "SYSTEM" => (1, false),
        "AUTOMATIC" => (2, false),
        "AUTOMATIC_DELAYED" => (2, true),
        "MANUAL" => (3, false),
        "DISABLED" => (4, false),
        _ => (int.Parse(startType), false),
    };
}
