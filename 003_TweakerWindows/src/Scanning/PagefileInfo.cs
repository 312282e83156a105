using System.Collections.Generic;

namespace Tweaker.Windows.Scanning;

/// <summary>
/// Page file settings in brief.
/// </summary>
/// <param name="Entries">The page files (empty when there are none).</param>
/// <param name="SystemManaged">The page file is managed entirely by the system.</param>
/// <param name="Disabled">Paging is off.</param>
public sealed record PagefileInfo(
    IReadOnlyList<string> Entries,
    bool SystemManaged,
    bool Disabled);
