using System.Text.Json;

namespace Tweaker.Runtime.Customize;

/// <summary>
/// One user-facing customization setting. Each exposes a <see cref="Control"/>
/// whose options in <see cref="Options"/> map to a set of registry writes.
/// </summary>
public sealed record CustomSetting
{
    public required string Id { get; init; }
    public required string Group { get; init; }
    public required string Title { get; init; }
    public string? Description { get; init; }
    public SettingControl Control { get; init; }
    public required IReadOnlyList<SettingOption> Options { get; init; }
    public SettingRefresh Refresh { get; init; }
    public string? PresenceKey { get; init; }
    public string? SystemParameter { get; init; }
    public int? MinBuild { get; init; }

    public string TweakId => "customize." + Id;

    /// <summary>
    /// A null MinBuild means every build is supported.
    /// </summary>
    public bool SupportedOn(int build) => MinBuild is null || build >= MinBuild;

    /// <summary>
    /// Any write to the HKLM hive in any option makes the whole setting need administrator rights,
    /// even if the chosen option writes only per-user keys. An empty Options list never requires
    /// it.
    /// </summary>
    public bool RequiresAdmin => Options.SelectMany(o => o.Writes).Any(w => w.Hive == "HKLM");
}
