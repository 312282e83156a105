using System.Text.Json;

namespace Tweaker.Core.Safety;

/// <summary>A change that takes effect only after Windows restarts.</summary>
public sealed record PendingRestart
{
    public required string TweakId { get; init; }
    public required string Name { get; init; }
    /// <summary>The pending change is an undo.</summary>
    public bool Undo { get; init; }
    public DateTimeOffset At { get; init; }
}

/// <summary>
/// The changes waiting for a restart, kept in one JSON file. An entry recorded before the last boot
/// has taken effect and is dropped.
/// </summary>
public sealed class RestartTracker(string path)
{
    private readonly Lock _lock = new();

    public bool IsPending(string tweakId) => Pending().Any(p => p.TweakId == tweakId);

    public IReadOnlyList<PendingRestart> Pending()
    {
        using (_lock.EnterScope()) return Load();
    }

    /// <summary>Records a change for the next restart. An undo of a change still waiting cancels both.</summary>
    public void Add(string tweakId, string name, bool undo)
    {
        using (_lock.EnterScope())
        {
            var list = Load();
            var earlier = list.FindIndex(p => p.TweakId == tweakId);
            if (earlier >= 0)
            {
                var cancels = list[earlier].Undo != undo;
                list.RemoveAt(earlier);
                if (cancels) { Save(list); return; }
            }
            list.Add(new PendingRestart { TweakId = tweakId, Name = name, Undo = undo, At = DateTimeOffset.Now });
            Save(list);
        }
    }

    /// <summary>The entries recorded since the last boot; older ones have taken effect and are left out.</summary>
    private List<PendingRestart> Load()
    {
        if (!File.Exists(path)) return [];
        try
        {
            var boot = DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
            return (JsonSerializer.Deserialize<List<PendingRestart>>(File.ReadAllText(path), Json.Options) ?? []).Where(p => p.At > boot).ToList();
        }
        catch (JsonException)
        {
            try { File.Move(path, $"{path}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}"); } catch (IOException) { }
            return [];
        }
    }

    private void Save(List<PendingRestart> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json.Options));
        File.Move(tmp, path, overwrite: true);
    }
}
