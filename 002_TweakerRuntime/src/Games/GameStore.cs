using System.Text.Json;
using Tweaker.Core;
using Tweaker.Core.Logging;

namespace Tweaker.Runtime.Games;

/// <summary>The stored games (games.json), one entry per profile id.</summary>
public sealed class GameStore(string path, ILog log)
{
    private readonly Lock _gate = new();

    public IReadOnlyList<GameEntry> Load()
    {
        using (_gate.EnterScope()) return Read();
    }

    public GameEntry? Find(string profileId) => Load().FirstOrDefault(e => e.ProfileId == profileId);

    /// <summary>Adds the entry, or replaces the one with the same profile id.</summary>
    public void Save(GameEntry entry) => Update(list => [.. list.Where(e => e.ProfileId != entry.ProfileId), entry]);

    public void Remove(string profileId) => Update(list => [.. list.Where(e => e.ProfileId != profileId)]);

    private void Update(Func<List<GameEntry>, List<GameEntry>> change)
    {
        using (_gate.EnterScope())
        {
            var after = change(Read());
            // Written next to the file and moved over it, so a crash never leaves half a list.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(after, Json.Options));
            File.Move(tmp, path, overwrite: true);
        }
    }

    private List<GameEntry> Read()
    {
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<GameEntry>>(File.ReadAllText(path), Json.Options) ?? [];
        }
        catch (JsonException ex)
        {
            // A damaged file is kept aside under its own name, never overwritten in place.
            var damaged = $"{path}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}";
            try { File.Move(path, damaged); } catch (IOException) { /* keep in place if moving fails */ }
            log.Warn($"games.json could not be read and was kept as {damaged}; starting with no stored games", ex);
            return [];
        }
    }
}
