using System.Collections.Generic;

namespace Tweaker.Windows.Scanning;

/// <summary>
/// Storage in brief: the physical disks and the volumes (drives).
/// </summary>
public sealed record StorageInfo(
    IReadOnlyList<PhysicalDisk> Disks,
    IReadOnlyList<VolumeInfo> Volumes);
