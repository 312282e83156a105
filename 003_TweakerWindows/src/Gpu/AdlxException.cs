namespace Tweaker.Windows.Gpu;

/// <summary>
/// A call to ADLX that did not succeed. The codes are ADLX's own
/// <c>ADLX_RESULT</c> values.
/// </summary>
public sealed class AdlxException(int code, string operation)
    : Exception($"{operation} failed with AMD ADLX error {code} ({Describe(code)}).")
{
    /// <summary>
    /// The raw ADLX_RESULT value, kept for checks that the two flags below do not cover.
    /// </summary>
    public int Code { get; } = code;

    /// <summary>A code that means the GPU is no longer usable.</summary>
    public bool GpuLost => Code is 7 or 10 or 11 or 14 or 18;

    /// <summary>
    /// Only code 12 counts as unsupported; it is kept apart from the GpuLost codes, so a caller can
    /// tell a missing feature from a GPU that has to be acquired again.
    /// </summary>
    public bool NotSupported => Code == 12;

    /// <summary>
    /// Codes with no entry, such as 0 or negative values, fall through to the generic "error N"
    /// text, so Describe never throws.
    /// </summary>
    public static string Describe(int code) => code switch
    {
        3 => "the driver reported a failure",
        4 => "invalid arguments",
        5 => "unsupported ADLX version",
        6 => "unknown interface",
        7 => "ADLX was terminated",
        8 => "the AMD driver could not be initialized",
        9 => "not found",
        10 => "the GPU object is no longer valid",
        11 => "orphaned objects",
        12 => "not supported by this GPU or driver",
        13 => "another operation is pending",
        14 => "the GPU is inactive",
        15 => "the GPU is in use",
        16 => "the operation timed out",
        17 => "the feature is not active",
        18 => "a reset is needed",
        _ => $"error {code}",
    };
}
