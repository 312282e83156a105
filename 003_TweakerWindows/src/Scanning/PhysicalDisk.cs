/*
 * Immutable record for one physical disk: name, media, bus, size in gigabytes and drive letters.
 */
namespace Tweaker.Windows.Scanning;

public sealed record PhysicalDisk(
    string Name,
    string Media,
    string Bus,
    long SizeGb,
    IReadOnlyList<string> DriveLetters);
