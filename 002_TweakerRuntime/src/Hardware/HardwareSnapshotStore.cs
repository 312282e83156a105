using System.Text.Json;
using Tweaker.Core;

namespace Tweaker.Runtime.Hardware;

/// <summary>One applied group of GPU changes, with the values they replaced.</summary>
public sealed record GpuChangeSet(string Label, DateTimeOffset At, IReadOnlyList<PlannedChange> Changes);

/// <summary>
/// The GPU changes made so far, newest last, per GPU (hardware-tuning.json). The first recorded
/// value of a setting is its original one.
/// </summary>
public sealed class HardwareSnapshotStore(string path)
{
    private readonly Lock _gate = new();

    internal IReadOnlyList<GpuChangeSet> Sets(string gpu)
    {
        using (_gate.EnterScope()) return Read().GetValueOrDefault(gpu) ?? [];
    }

    internal void Push(string gpu, GpuChangeSet set) => Update(gpu, list => [.. list, set]);

    internal void Pop(string gpu) => Update(gpu, list => list.Count == 0 ? list : list[..^1]);

    internal void Replace(string gpu, GpuChangeSet set) => Update(gpu, list => list.Count == 0 ? [set] : [.. list[..^1], set]);

    internal void Clear(string gpu) => Update(gpu, _ => []);

    private void Update(string gpu, Func<List<GpuChangeSet>, List<GpuChangeSet>> change)
    {
        using (_gate.EnterScope())
        {
            var all = Read();
            var list = change(all.GetValueOrDefault(gpu) ?? []);
            if (list.Count == 0) all.Remove(gpu); else all[gpu] = list;
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all, Json.Options));
            File.Move(tmp, path, overwrite: true);
        }
    }

    private Dictionary<string, List<GpuChangeSet>> Read()
    {
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, List<GpuChangeSet>>>(File.ReadAllText(path), Json.Options) ?? [];
        }
        catch (JsonException)
        {
            // Kept aside rather than overwritten; without it there is simply nothing to revert.
            try { File.Move(path, $"{path}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}"); } catch (IOException) { }
            return [];
        }
    }
}
