namespace Tweaker.Windows.Gpu;

/// <summary>
/// The fan settings AMD allows to be changed. The speed range and the temperature
/// range are the limits of the card.
/// </summary>
public sealed record AdlxFanState(
    AdlxRange SpeedRange,
    AdlxRange TemperatureRange,
    IReadOnlyList<FanPoint> Points,
    bool ZeroRpmSupported,
    bool ZeroRpmOn,
    IReadOnlyList<FanPoint> DefaultPoints,
    bool? DefaultZeroRpm);
