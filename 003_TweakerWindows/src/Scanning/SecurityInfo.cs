namespace Tweaker.Windows.Scanning;

/// <summary>
/// Informasi device security ringkas.
/// </summary>
public sealed record SecurityInfo
{
    /// <summary>Virtualization-based Security sedang jalan; null bila tidak terdeteksi.</summary>
    public bool? VbsRunning { get; init; }

    /// <summary>HVCI (Memory Integrity) sedang jalan; null bila tidak terdeteksi.</summary>
    public bool? HvciRunning { get; init; }

    /// <summary>UEFI Secure Boot aktif; null bila tidak terdeteksi.</summary>
    public bool? SecureBoot { get; init; }
}
