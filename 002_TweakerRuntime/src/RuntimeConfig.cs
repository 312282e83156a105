using System.Text.Json;
using System.Text.Json.Serialization;
using Tweaker.Core;

namespace Tweaker.Runtime;

/// <summary>
/// Settings of the runtime agent itself (<c>config.json</c>).
/// The games the runtime and the memory advisor also take as fullscreen games are user-maintained
/// (<see cref="CustomGames"/>, editable in the file like the rest), the
/// rest are the process lists the runtime assumes by default.
/// </summary>
public sealed record RuntimeConfig
{
    public bool EcoQosBackground { get; init; } = true;
    public bool EcoQosBrowsers { get; init; }
    public bool GamePriorityAboveNormal { get; init; } = true;
    public bool GameHighQos { get; init; }
    public IReadOnlyList<string> SuspendWhileGaming { get; init; } = [];
    public IReadOnlyList<string> ExtraEcoQos { get; init; } = [];

    /// <summary>Processes the runtime must never touch (exe names), regardless of the other lists.</summary>
    public IReadOnlyList<string> NeverTouch { get; init; } = [];

    /// <summary>Executables counted as fullscreen games by the runtime and the memory advisor, in addition to the built-in game engines.</summary>
    public IReadOnlyList<string> CustomGames { get; init; } = [];

    public bool RuntimeEnabled { get; init; } = true;
    /// <summary>
    /// Normalized clamps this to the range 1..60, so 0 becomes 1 and 120 becomes 60.
    /// </summary>
    public int PollSeconds { get; init; } = 3;

    /// <summary>Allow inspecting the game's module list.</summary>
    public bool InspectGameModules { get; init; } = true;

    /// <summary>Explicit path to presentmon.exe (Intel PresentMon) for frame-time gating.</summary>
    public string PresentMonPath { get; init; } = "";

    /// <summary>Check for a Tweaker update automatically.</summary>
    public bool AutoCheckUpdates { get; init; } = true;

    /// <summary>Update channel: "stable" or "beta".</summary>
    public string UpdateChannel { get; init; } = "stable";

    public static RuntimeConfig Load(string path, Core.Logging.ILog? log = null)
    {
        if (!File.Exists(path))
        {
            // A missing file is normal on first run and is not logged; nothing is written until
            // Save is called.
            return new RuntimeConfig();
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<RuntimeConfig>(File.ReadAllText(path), Json.Options);
            // The file may hold the JSON literal null; that gives the defaults, and every parsed
            // file then goes through Normalized.
            return (parsed ?? new RuntimeConfig()).Normalized();
        }
        catch (JsonException ex)
        {
            // The timestamp keeps each broken file under its own name, so a second failure does
            // not overwrite the first copy.
            var damaged = $"{path}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}";
            // If the move fails, the broken file stays in place and defaults are used anyway, so
            // the next load hits the same error again.
            try { File.Move(path, damaged); } catch (IOException) { /* keep in place if moving fails */ }
            log?.Warn($"config.json could not be read and was kept as {damaged}; using defaults", ex);
            return new RuntimeConfig();
        }
    }

    /// <summary>Repair entries a config file can get wrong (older or hand-edited): poll in range, known channel, no null lists.</summary>
    private RuntimeConfig Normalized() => this with
    {
        SuspendWhileGaming = SuspendWhileGaming ?? [],
        ExtraEcoQos = ExtraEcoQos ?? [],
        NeverTouch = NeverTouch ?? [],
        CustomGames = CustomGames ?? [],
        PollSeconds = Math.Clamp(PollSeconds, 1, 60),
        UpdateChannel = string.Equals(UpdateChannel, "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable",
    };

    public void Save(string path)
    {
        // Writing to a temporary file and then moving it over the target means a crash during the
        // write leaves the old config.json whole.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json.Options));
        File.Move(tmp, path, overwrite: true);
    }
}
