namespace Tweaker.Runtime.Hardware;

/// <summary>
/// One reading of the GPU's sensors, the same for every vendor. A sensor the driver does not
/// report is null, so it shows as unavailable rather than as zero.
/// </summary>
public sealed record GpuTelemetry(
    double? TemperatureC, double? HotspotC, double? UtilizationPercent,
    int? ClockMhz, int? VramClockMhz, long? VramUsedMb, long? VramTotalMb,
    int? FanRpm, double? FanPercent, double? PowerWatts, double? PowerLimitWatts,
    double? SlowdownTemperatureC, string? Throttling);
