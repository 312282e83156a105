namespace Tweaker.Runtime.Hardware;

/// <summary>
/// One reading of the GPU's sensors, the same for every vendor. A sensor the driver does not
/// report is null, so it shows as unavailable rather than as zero.
/// </summary>
public sealed record GpuTelemetry(
    double? TemperatureC, double? HotspotC, double? UtilizationPercent,
    int? GpuClockMhz, int? MemoryClockMhz, long? VramUsedMb, long? VramTotalMb,
    int? FanRpm, double? FanPercent, double? PowerWatts, double? PowerLimitWatts,
    double? ThermalLimitC, string? Throttling)
{
    /// <summary>The Hardware page's name for <see cref="GpuClockMhz"/>.</summary>
    public int? ClockMhz => GpuClockMhz;

    /// <summary>The Hardware page's name for <see cref="MemoryClockMhz"/>.</summary>
    public int? VramClockMhz => MemoryClockMhz;

    /// <summary>The Hardware page's name for <see cref="ThermalLimitC"/>: where the card starts to slow down.</summary>
    public double? SlowdownTemperatureC => ThermalLimitC;
}
