namespace Tweaker.Runtime.Hardware;

/// <summary>The data a GPU provider ships for its presets: which settings one preset sets.</summary>
/// <param name="Targets">Setting id to value, applied in order.</param>
public sealed record GpuPresetDefinition(string Id, string Name, string Description,
    IReadOnlyList<(string SettingId, string Value)> Targets);
