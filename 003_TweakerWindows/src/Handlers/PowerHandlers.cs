using Tweaker.Core.Engine;
using Tweaker.Core.Model;

namespace Tweaker.Windows.Handlers;

/// <summary>
/// A power setting's AC and DC index in one plan (the active plan when Scheme is null; Pin fills it
/// in). Read as POWER with data "ac=5;dc=10". Power plans are machine-wide, so writes need elevation.
/// </summary>
public sealed class PowerSettingHandler : ActionHandler<PowerSettingAction>
{
    public override ActionState Read(PowerSettingAction a)
    {
        var scheme = a.Scheme ?? PowerApi.ActiveScheme();
        var ac = PowerApi.ReadValue(scheme, a.Subgroup, a.Setting, ac: true);
        var dc = PowerApi.ReadValue(scheme, a.Subgroup, a.Setting, ac: false);
        return ac is null || dc is null ? ActionState.Absent : new(true, "POWER", Format(ac.Value, dc.Value));
    }

    /// <summary>A side the action leaves open keeps its current index.</summary>
    public override ActionState Target(PowerSettingAction a)
    {
        if (a.Ac is null || a.Dc is null)
        {
            var current = Read(a);
            if (!current.Exists) return current;
            var (ac, dc) = Parse(current.Data);
            return new(true, "POWER", Format(a.Ac is { } x ? (uint)x : ac, a.Dc is { } y ? (uint)y : dc));
        }
        return new(true, "POWER", Format((uint)a.Ac.Value, (uint)a.Dc.Value));
    }

    public override void Write(PowerSettingAction a) =>
        Apply(a, a.Ac is { } ac ? (uint)ac : null, a.Dc is { } dc ? (uint)dc : null);

    public override void Restore(PowerSettingAction a, ActionState state)
    {
        // A setting the plan did not have cannot be removed again; there is nothing to put back.
        if (!state.Exists) return;
        var (ac, dc) = Parse(state.Data);
        Apply(a, ac, dc);
    }

    public override PowerSettingAction Pin(PowerSettingAction a) =>
        a.Scheme is null ? a with { Scheme = PowerApi.ActiveScheme() } : a;

    public override bool RequiresAdmin(PowerSettingAction a) => true;

    public override string Describe(PowerSettingAction a)
    {
        var scheme = a.Scheme ?? PowerApi.ActiveScheme();
        var plan = a.Scheme is null ? "active plan" : PowerApi.FriendlyName(scheme) ?? scheme.ToString();
        return $"Power setting {PowerApi.SettingName(scheme, a.Subgroup, a.Setting) ?? a.Setting.ToString()} ({plan})";
    }

    private static void Apply(PowerSettingAction a, uint? ac, uint? dc)
    {
        var active = PowerApi.ActiveScheme();
        var scheme = a.Scheme ?? active;
        if (ac is { } acValue) PowerApi.WriteValue(scheme, a.Subgroup, a.Setting, ac: true, acValue);
        if (dc is { } dcValue) PowerApi.WriteValue(scheme, a.Subgroup, a.Setting, ac: false, dcValue);
        // Changed indexes of the active plan take effect when it is activated again.
        if (scheme == active) PowerApi.SetActiveScheme(scheme);
    }

    public static string Format(uint ac, uint dc) => $"ac={ac};dc={dc}";

    /// <summary>Reads "ac=5;dc=10" (parts in any order, case ignored).</summary>
    public static (uint Ac, uint Dc) Parse(string? data)
    {
        uint? ac = null, dc = null;
        foreach (var part in (data ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            if (eq < 0) break;
            var value = uint.Parse(part[(eq + 1)..]);
            switch (part[..eq].Trim().ToLowerInvariant())
            {
                case "ac": ac = value; break;
                case "dc": dc = value; break;
            }
        }
        return ac is { } a && dc is { } d ? (a, d) : throw new FormatException($"'{data}' is not a power value (ac=..;dc=..).");
    }
}

/// <summary>The active power plan. Read as SCHEME with the plan GUID as data.</summary>
public sealed class PowerSchemeHandler : ActionHandler<PowerSchemeAction>
{
    public override ActionState Read(PowerSchemeAction a) => new(true, "SCHEME", PowerApi.ActiveScheme().ToString());

    public override ActionState Target(PowerSchemeAction a) => new(true, "SCHEME", a.Scheme.ToString());

    public override void Write(PowerSchemeAction a) => PowerApi.SetActiveScheme(a.Scheme);

    public override void Restore(PowerSchemeAction a, ActionState state) => PowerApi.SetActiveScheme(Guid.Parse(state.Data!));

    public override bool RequiresAdmin(PowerSchemeAction a) => false;

    public override string Describe(PowerSchemeAction a) => $"Active power plan: {PowerApi.FriendlyName(a.Scheme) ?? a.Scheme.ToString()}";
}
