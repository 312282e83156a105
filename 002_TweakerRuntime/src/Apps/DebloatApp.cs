using Tweaker.Core.Knowledge;
using Tweaker.Windows.Apps;

namespace Tweaker.Runtime.Apps;

/// <summary>An installed Store package as the Apps tab shows it.</summary>
public sealed record DebloatApp
{
    public required InstalledApp Package { get; init; }

    /// <summary>What the catalogue knows about it; null for an unknown package.</summary>
    public KnownApp? Known { get; init; }
    public AppGroup Group { get; init; }
    public bool Protected { get; init; }
    public string? Description { get; init; }

    public string DisplayName => string.IsNullOrWhiteSpace(Package.DisplayName) ? Package.Name : Package.DisplayName;
}
