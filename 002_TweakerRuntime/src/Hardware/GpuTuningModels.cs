/*
 * Immutable records that carry GPU tuning data: fan control capabilities and curves, auto-tuning
 * install details, hardware facts, planned setting changes and the report of applying them.
 */
namespace Tweaker.Runtime.Hardware;

using Tweaker.Windows.Gpu;

public sealed record FanControl(
    bool Supported, string? UnsupportedReason,
    IReadOnlySet<FanMode> Modes,
    AdlxRange SpeedRange, AdlxRange TemperatureRange,
    IReadOnlyList<FanPoint> Current, IReadOnlyList<FanPoint>? Default,
    bool ZeroRpmSupported, bool ZeroRpmOn, string? Note = null,
    bool SupportsCurve = false)
{
    /// <summary>
    /// Reports unsupported fan control, with the reason, empty modes and current points, default
    /// ranges, no default curve, and zero-RPM off.
    /// </summary>
    public static FanControl None(string reason)
        => new(false, reason, new HashSet<FanMode>(), default, default, Array.Empty<FanPoint>(), null, false, false);
}

public sealed record AutoTuningInfo(bool Installed, string? AppPath, string Guidance);

public sealed record HardwareFact(
    string Label, string Value, HardwareStatus Status, string? Detail = null);

public sealed class GpuTuningException(string message, Exception? inner = null) : Exception(message, inner);

public sealed record PlannedChange(
    string Id, string Name, string From, string To,
    string? RawFrom = null, string? RawTo = null);

/// <summary>
/// Error and RolledBack are optional and default to null and false.
/// </summary>
public sealed record TuningReport(
    bool Success, IReadOnlyList<PlannedChange> Changes,
    string? Error = null, bool RolledBack = false);
