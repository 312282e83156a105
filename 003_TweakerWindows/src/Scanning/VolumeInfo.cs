/*
 * Immutable record for one volume: letter, total and free gigabytes, and whether it is the system
 * volume.
 */
namespace Tweaker.Windows.Scanning;

public sealed record VolumeInfo(
    string Letter,
    long TotalGb,
    long FreeGb,
    bool IsSystem);
