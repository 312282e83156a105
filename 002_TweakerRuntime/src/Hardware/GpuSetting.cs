using System.Globalization;

namespace Tweaker.Runtime.Hardware;

/// <summary>One driver setting as the provider reads it. Values are text: "true"/"false", a choice value or a number.</summary>
public sealed record GpuSetting(
    string Id, string Name, string Description, string Group, GpuSettingKind Kind,
    bool Supported, string? UnsupportedReason, string? Value, IReadOnlyList<GpuChoice> Choices,
    int Min, int Max, int Step, string? ParentId)
{
    /// <summary>A setting listed by name only, so the boundary of what can be changed is visible.</summary>
    public static GpuSetting Unsupported(string id, string name, string description, string group, string reason) =>
        new(id, name, description, group, GpuSettingKind.Toggle, false, reason, null, [], 0, 0, 1, null);

    /// <summary>Whether the driver would take this value: a toggle's true/false, a listed choice, or a number on the step grid.</summary>
    public bool Accepts(string value) => Kind switch
    {
        GpuSettingKind.Toggle => value is "true" or "false",
        GpuSettingKind.Choice => Choices.Any(c => c.Value == value),
        GpuSettingKind.Number => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && n >= Min && n <= Max && (Step <= 1 || (n - Min) % Step == 0),
        _ => false,
    };

    /// <summary>The value as the user reads it.</summary>
    public string Display(string? value) => value is null ? "Unknown" : Kind switch
    {
        GpuSettingKind.Toggle => value == "true" ? "On" : "Off",
        GpuSettingKind.Choice => Choices.FirstOrDefault(c => c.Value == value)?.Label ?? value,
        _ => value,
    };
}
