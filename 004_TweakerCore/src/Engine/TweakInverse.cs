using System.Text.Json;
using Tweaker.Core.Model;

namespace Tweaker.Core.Engine;

/// <summary>The action that writes the off (Windows default) side of an action.</summary>
public static class TweakInverse
{
    /// <summary>Null when the off state has no single value.</summary>
    public static TweakAction? Invert(TweakAction action) => action switch
    {
        RegistryAction { Delete: false, OffValue: null } r => r with { Value = null, Delete = true },
        RegistryAction { OffValue: { } same, Value: { } value } when JsonElement.DeepEquals(same, value) => null,
        RegistryAction { OffValue: { } off } r => r with { Value = off, Delete = false, OffValue = null },
        RegistryKeyAction k => k with { Present = !k.Present, DefaultValue = k.Present ? null : "" },
        PowerSettingAction p when p.OffAc is not null || p.OffDc is not null =>
            p with { Ac = p.OffAc, Dc = p.OffDc, OffAc = null, OffDc = null },
        PowerSchemeAction { OffScheme: { } scheme } s => s with { Scheme = scheme, OffScheme = null },
        ServiceStartAction { OffStartType: { } type } s => s with { StartType = type, OffStartType = null },
        ScheduledTaskAction t => t with { Enabled = !t.Enabled },
        BootOptionAction { Value: not null } b => b with { Value = null },
        StartupApprovedAction a => a with { Enabled = !a.Enabled },
        _ => null,
    };
}
