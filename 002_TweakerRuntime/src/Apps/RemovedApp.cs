namespace Tweaker.Runtime.Apps;

/// <summary>A removed package and how to put it back (removed-apps.json).</summary>
public sealed record RemovedApp
{
    public required string Name { get; init; }
    public string? FullName { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>The package's AppxManifest.xml, registered again to restore it.</summary>
    public string? Manifest { get; init; }

    /// <summary>The Store product to reinstall from when registering fails.</summary>
    public string? StoreId { get; init; }

    /// <summary>Written before the removal and settled after it.</summary>
    public bool Pending { get; init; }
    public bool Restored { get; init; }
    public DateTimeOffset RemovedAt { get; init; } = DateTimeOffset.Now;
}
