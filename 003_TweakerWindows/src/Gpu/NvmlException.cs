namespace Tweaker.Windows.Gpu;

/// <summary>
/// A call to NVML that did not succeed. The codes are NVML's own <c>nvmlReturn_t</c> values.
/// </summary>
public sealed class NvmlException(int code, string operation)
    : Exception($"{operation} failed with NVML error {code} ({Describe(code)}).")
{
    public int Code { get; } = code;

    /// <summary>NVML_ERROR_GPU_IS_LOST: the GPU fell off the bus; the session has to be opened again.</summary>
    public bool GpuLost => Code == 15;

    /// <summary>NVML_ERROR_NO_PERMISSION: the call needs administrator rights.</summary>
    public bool NoPermission => Code == 4;

    /// <summary>NVML_ERROR_NOT_SUPPORTED: this GPU or driver does not offer the call.</summary>
    public bool NotSupported => Code == 3;

    /// <summary>Codes with no entry fall through to the generic "error N" text, so Describe never throws.</summary>
    public static string Describe(int code) => code switch
    {
        1 => "NVML was not initialized",
        2 => "invalid argument",
        3 => "not supported by this GPU or driver",
        4 => "administrator rights are required",
        6 => "not found",
        7 => "buffer too small",
        8 => "external power cables are not attached properly",
        9 => "the NVIDIA driver is not loaded",
        10 => "timed out",
        12 => "the NVML library was not found",
        13 => "the driver's NVML lacks this function",
        14 => "the GPU's infoROM is corrupted",
        15 => "the GPU is lost",
        16 => "the GPU needs a reset",
        17 => "blocked by the operating system",
        18 => "driver and library versions do not match",
        19 => "the GPU is in use",
        20 => "out of memory",
        21 => "no data",
        999 => "unknown driver error",
        _ => $"error {code}",
    };
}

/// <summary>The <c>nvmlClocksThrottleReasons</c> bits the provider reads; combined as a ulong mask.</summary>
public static class NvmlClocksThrottleReasons
{
    public const ulong GpuIdle = 0x1;
    public const ulong SwPowerCap = 0x4;
    public const ulong HwSlowdown = 0x8;
    public const ulong SwThermalSlowdown = 0x20;
    public const ulong HwThermalSlowdown = 0x40;
    public const ulong HwPowerBrakeSlowdown = 0x80;
}
