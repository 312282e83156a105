namespace Tweaker.Windows.Scanning;

/// <summary>
/// Device security in brief.
/// </summary>
public sealed record SecurityInfo
{
    /// <summary>Virtualization-based Security is running; null when not detected.</summary>
    public bool? VbsRunning { get; init; }

    /// <summary>HVCI (Memory Integrity) is running; null when not detected.</summary>
    public bool? HvciRunning { get; init; }

    /// <summary>UEFI Secure Boot is on; null when not detected.</summary>
    public bool? SecureBoot { get; init; }
}
