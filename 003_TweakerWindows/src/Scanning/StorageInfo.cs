using System.Collections.Generic;

namespace Tweaker.Windows.Scanning;

/// <summary>
/// Informasi storage ringkas — kombinasi disk fisik dan volume/drive.
/// </summary>
public sealed record StorageInfo(
    IReadOnlyList<PhysicalDisk> Disks,
    IReadOnlyList<VolumeInfo> Volumes);
