using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Tweaker.Core.Model;

namespace Tweaker.Core.Safety;

/// <summary>The values one apply call changed, saved before writing so that every change can be undone.</summary>
public sealed record Snapshot
{
    public required string Id { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string? Label { get; init; }
    public IReadOnlyList<SnapshotEntry> Entries { get; init; } = [];

    [JsonIgnore]
    public bool FullyReverted => Entries.All(e => e.Reverted);
}

/// <summary>One recorded change: the action, the value before it and the value it wrote.</summary>
public sealed record SnapshotEntry
{
    public required string TweakId { get; init; }
    /// <summary>The tweak's name, for the restart list.</summary>
    public string? TweakName { get; init; }
    public required TweakAction Action { get; init; }
    public required string Description { get; init; }
    public required ActionState Before { get; init; }
    public required ActionState After { get; init; }
    /// <summary>Written by a turn-off (the inverse of the tweak's action) rather than an apply.</summary>
    public bool TurnedOff { get; init; }
    public RestartRequirement Restart { get; init; }
    public bool Reverted { get; init; }
}

/// <summary>
/// One JSON file per snapshot in a folder. Files are replaced whole (written to a temporary file,
/// then moved); an unreadable file is renamed aside and left out.
/// </summary>
public sealed class SnapshotStore(string directory)
{
    private readonly ConcurrentDictionary<string, Lock> _locks = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<Snapshot> All()
    {
        if (!Directory.Exists(directory)) return [];
        return Directory.GetFiles(directory, "*.json")
            .Select(f => Get(Path.GetFileNameWithoutExtension(f)))
            .OfType<Snapshot>()
            .OrderBy(s => s.CreatedAt)
            .ToList();
    }

    /// <summary>Every entry not yet reverted, oldest snapshot first.</summary>
    public IEnumerable<(Snapshot, SnapshotEntry)> ActiveEntries() =>
        All().SelectMany(s => s.Entries.Where(e => !e.Reverted).Select(e => (s, e)));

    public Snapshot? Get(string id)
    {
        using (LockFor(id).EnterScope()) return Load(id);
    }

    /// <summary>Starts an empty snapshot on disk.</summary>
    public Snapshot Create(string? label)
    {
        var snapshot = new Snapshot
        {
            Id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N")[..6],
            CreatedAt = DateTimeOffset.Now,
            Label = label,
        };
        using (LockFor(snapshot.Id).EnterScope()) Save(snapshot);
        return snapshot;
    }

    /// <summary>Adds an entry; returns its index.</summary>
    public int Add(string id, SnapshotEntry entry) => Update(id, s => s with { Entries = [.. s.Entries, entry] }).Entries.Count - 1;

    public void MarkReverted(string id, int index) =>
        Update(id, s => s with { Entries = s.Entries.Select((e, i) => i == index ? e with { Reverted = true } : e).ToList() });

    private Snapshot Update(string id, Func<Snapshot, Snapshot> change)
    {
        using (LockFor(id).EnterScope())
        {
            var updated = change(Load(id) ?? throw new InvalidOperationException($"snapshot {id} is missing or damaged"));
            Save(updated);
            return updated;
        }
    }

    private Lock LockFor(string id) => _locks.GetOrAdd(id, _ => new Lock());

    private string FileOf(string id) => Path.Combine(directory, id + ".json");

    private Snapshot? Load(string id)
    {
        var path = FileOf(id);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path), Json.Options)
                ?? throw new JsonException("empty snapshot");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // An action without its "$kind" throws NotSupportedException. Kept aside under its own
            // name, never overwritten, like the other stores do.
            try { File.Move(path, $"{path}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}"); } catch (IOException) { }
            return null;
        }
    }

    private void Save(Snapshot snapshot)
    {
        Directory.CreateDirectory(directory);
        var path = FileOf(snapshot.Id);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot, Json.Options));
        File.Move(tmp, path, overwrite: true);
    }
}
