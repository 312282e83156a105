using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Hardware;

/// <summary>Built-in GPU tuning presets, applied in one click.</summary>
public static class GpuPresets
{
    /// <summary>Pairs of settings that may not both be on; Resolve turns one of a pair off.</summary>
    public static readonly IReadOnlyList<(string Turn, string Other)> Exclusive =
    [
        ("chill", "boost"), ("chill", "antiLag"),
    ];

    /// <summary>What a preset changes against how the settings stand. When both settings of an exclusive pair would end up on, the one not requested on is turned off; requesting both on throws. Only supported, non-action settings whose value differs and is accepted are returned.</summary>
    public static IReadOnlyList<(string Id, string Value)> Resolve(
        IReadOnlyList<(string Id, string Value)> requested, IReadOnlyDictionary<string, GpuSetting> current)
    {
        var wanted = new Dictionary<string, string>();
        foreach (var (id, value) in requested) wanted[id] = value;
        foreach (var (turn, other) in Exclusive)
        {
            // A setting absent from the request keeps its current state; one missing from both
            // counts as off.
            bool onTurn = wanted.TryGetValue(turn, out var t) ? t == "true" : current.TryGetValue(turn, out var ct) && ct.Value == "true";
            bool onOther = wanted.TryGetValue(other, out var o) ? o == "true" : current.TryGetValue(other, out var co) && co.Value == "true";
            if (!onTurn || !onOther) continue;
            // Only an explicit "true" in the request counts as asked for; a setting on merely
            // because it is already on can be switched off.
            bool requestedTurn = wanted.GetValueOrDefault(turn) == "true", requestedOther = wanted.GetValueOrDefault(other) == "true";
            // Both members of a pair asked on at once cannot be settled, so the preset is refused
            // rather than picking one.
            if (requestedTurn && requestedOther) throw new GpuTuningException($"{Name(turn, current)} and {Name(other, current)} cannot be on at the same time.");
            // With neither asked for, the first member of the pair is the one turned off.
            wanted[requestedTurn ? other : turn] = "false";
        }
        // Settings the driver lacks, action settings, unchanged values and values the setting
        // rejects are dropped, so a preset naming unknown ids still applies the rest.
        return wanted.Where(w => current.TryGetValue(w.Key, out var c) && c.Supported && c.Kind != GpuSettingKind.Action && c.Value != w.Value && c.Accepts(w.Value))
            .OrderBy(w => w.Value == "false" ? 0 : 1).Select(w => (w.Key, w.Value)).ToList(); // turn off before on
    }

    /// <summary>
    /// Falls back to the raw id when the driver does not report the setting, so the error message
    /// still names it.
    /// </summary>
    private static string Name(string id, IReadOnlyDictionary<string, GpuSetting> current) => current.TryGetValue(id, out var s) ? s.Name : id;

    public static readonly IReadOnlyList<GpuPresetDefinition> Amd =
    [
        new("competitive", "Competitive",
            "Lowest input latency and steady frame delivery: Anti-Lag on; Chill, Boost, frame generation, upscaling and Enhanced Sync off; VSync only when the game asks.",
            [
                ("chill", "false"), ("boost", "false"), ("antiLag", "true"), ("enhancedSync", "false"),
                ("vsync", "1"), ("frtc", "false"), ("afmf", "false"), ("rsr", "false"), ("mlaa", "false"),
                ("aa.mode", "0"), ("tess.mode", "0"),
            ]),
        new("balanced", "Balanced",
            "Competitive latency settings plus Radeon Image Sharpening for a crisper picture.",
            [
                ("chill", "false"), ("boost", "false"), ("antiLag", "true"), ("enhancedSync", "false"),
                ("vsync", "1"), ("afmf", "false"), ("rsr", "false"), ("mlaa", "false"),
                ("aa.mode", "0"), ("tess.mode", "0"), ("sharpening", "true"),
            ]),
        new("quality", "Quality",
            "Image quality first: 16x anisotropic filtering, sharpening, the game's own tessellation and VSync unless the game turns it off; Anti-Lag stays on.",
            // af is enabled explicitly alongside af.level.
            [
                ("chill", "false"), ("boost", "false"), ("antiLag", "true"), ("enhancedSync", "false"),
                ("vsync", "2"), ("mlaa", "false"), ("aa.mode", "0"),
                ("af", "true"), ("af.level", "16"), ("sharpening", "true"), ("tess.mode", "1"),
            ]),
    ];
}
