using System.Collections.Generic;

namespace Tweaker.Windows.Scanning;

/// <summary>
/// Informasi pagefile ringkas.
/// </summary>
/// <param name="Entries">Kumpulan pagefile (kosong jika tidak ada).</param>
/// <param name="SystemManaged">Pagefile dikelola sepenuhnya oleh sistem.</param>
/// <param name="Disabled">Paging dimatikan.</param>
public sealed record PagefileInfo(
    IReadOnlyList<string> Entries,
    bool SystemManaged,
    bool Disabled);
