/*
 * Pairs a labelled option with the registry value writes it applies, plus optional default,
 * key-presence, parameter and minimum-build metadata.
 */
using Tweaker.Core.Model;

namespace Tweaker.Runtime.Customize;

public sealed record SettingWrite(string Hive, string Key, string Name, RegKind Kind, object? Value);

public sealed record SettingOption(
    string Label,
    IReadOnlyList<SettingWrite> Writes,
    bool IsWindowsDefault = false,
    bool KeyPresent = false,
    string? ParameterValue = null,
    int? MinBuild = null);
