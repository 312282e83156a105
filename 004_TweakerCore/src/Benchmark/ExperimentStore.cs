using System.Text.Json;

namespace Tweaker.Core.Benchmark;

/// <summary>
/// Experiments as one JSON file each (<c>&lt;id&gt;.json</c>) in a folder. Saving writes a
/// temporary file and moves it over the old one; a file that cannot be read is moved aside as
/// <c>.damaged-&lt;stamp&gt;</c> and left out.
/// </summary>
public sealed class ExperimentStore(string path)
{
    private readonly Lock _lock = new();

    /// <summary>Every readable experiment, newest first.</summary>
    public IReadOnlyList<Experiment> All()
    {
        if (!Directory.Exists(path)) return [];
        using (_lock.EnterScope())
            return [.. Directory.EnumerateFiles(path, "*.json").Select(Load).OfType<Experiment>().OrderByDescending(e => e.CreatedAt)];
    }

    public Experiment? Get(string id)
    {
        var file = FileOf(id);
        using (_lock.EnterScope())
            return File.Exists(file) ? Load(file) : null;
    }

    public void Save(Experiment experiment)
    {
        Directory.CreateDirectory(path);
        var file = FileOf(experiment.Id);
        var tmp = file + ".tmp";
        using (_lock.EnterScope())
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(experiment, Json.Options));
            File.Move(tmp, file, overwrite: true);
        }
    }

    private string FileOf(string id) => Path.Combine(path, id + ".json");

    private static Experiment? Load(string file)
    {
        try
        {
            return JsonSerializer.Deserialize<Experiment>(File.ReadAllText(file), Json.Options);
        }
        catch (JsonException)
        {
            // The timestamp keeps each broken file under its own name.
            try { File.Move(file, $"{file}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}"); } catch (IOException) { /* keep in place */ }
            return null;
        }
    }
}
