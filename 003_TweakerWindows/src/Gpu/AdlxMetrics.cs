namespace Tweaker.Windows.Gpu;

/// <summary>
/// The current metrics of a GPU, as the driver reports them. Anything the GPU
/// did not report is <c>null</c>.
/// </summary>
public sealed record AdlxMetrics(
    double? Usage,
    int? ClockMhz,
    int? VramClockMhz,
    double? Temperature,
    double? HotspotTemperature,
    double? PowerWatts,
    double? BoardPowerWatts,
    int? FanRpm,
    int? FanRpmMax,
    int? VramUsedMb);
