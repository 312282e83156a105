/*
 * Exposes the per-game runtime settings and the machine summary to the view. The option lists back
 * combo boxes, and their positions are cast to the settings enums. So each getter indexes its list
 * by enum value, and each setter maps the picked string back by its position. Every setter goes
 * through SaveSettingsAsync, which updates _settings, raises all settings properties and writes
 * the entry on a worker thread.
 */
using System.IO;
using Tweaker.App.Infrastructure;
using Tweaker.Runtime.Games;

namespace Tweaker.App.ViewModels;

public sealed partial class GamesViewModel
{
    public bool HasHybridCpu => _topology.IsHybrid;
    /// <summary>
    /// Example: a hybrid topology with 8 performance and 16 efficiency cores reads "&lt;cpu
    /// name&gt; · hybrid, 8 performance + 16 efficiency cores".
    /// </summary>
    public string SystemCpu => _topology.IsHybrid
        ? $"{_cpuName} · hybrid, {_topology.PerformanceCores} performance + {_topology.EfficiencyCores} efficiency cores"
        : _cpuName;
    public string SystemGpu => _gpuName;
    public string SystemDisplay => _display is { } d ? $"{d.Width}×{d.Height} @ {d.RefreshHz} Hz" : "Unknown";

    public IReadOnlyList<string> Presets { get; } = ["Competitive", "Balanced", "Quality", "Custom"];
    public IReadOnlyList<string> PriorityOptions { get; } = ["Default", "Above normal", "High"];
    public IReadOnlyList<string> CpuOptions { get; } = ["Automatic", "Prefer performance cores", "Performance cores only"];
    public string Preset
    {
        // PresetOf works out the preset from the current values, and its enum value picks the
        // label.
        get => Presets[(int)_settings.PresetOf(HasHybridCpu)];
        set
        {
            var index = value == null ? -1 : Presets.ToList().IndexOf(value);
            // Only the first three labels map to a preset. Custom, null or an unknown string saves
            // nothing and raises again, so the view shows the actual preset.
            if (index is < 0 or > 2) { RaiseSettings(); return; }
            SaveSettingsAsync(GameSettings.For((GamePreset)index, HasHybridCpu));
        }
    }

    public string Priority
    {
        get => PriorityOptions[(int)_settings.Priority];
        // A known label's list position becomes the GamePriority value, so the list order must
        // match the enum; null or unknown labels are ignored.
        set { if (value != null && PriorityOptions.ToList().IndexOf(value) is >= 0 and var i) SaveSettingsAsync(_settings with { Priority = (GamePriority)i }); }
    }

    public string Cpu
    {
        get => CpuOptions[(int)_settings.Cpu];
        set { if (value != null && CpuOptions.ToList().IndexOf(value) is >= 0 and var i) SaveSettingsAsync(_settings with { Cpu = (CpuScheduling)i }); }
    }

    public bool BackgroundEfficiency { get => _settings.BackgroundEfficiency; set => SaveSettingsAsync(_settings with { BackgroundEfficiency = value }); }
    public bool BackgroundGuard { get => _settings.BackgroundGuard; set => SaveSettingsAsync(_settings with { BackgroundGuard = value }); }

    /// <summary>
    /// Raises every property that depends on _settings, including the CPU note and the general
    /// summary.
    /// </summary>
    void RaiseSettings()
    {
        foreach (var n in new[] { nameof(Preset), nameof(Priority), nameof(Cpu), nameof(BackgroundEfficiency), nameof(BackgroundGuard),
            nameof(CpuNote), nameof(GeneralSummary) }) Raise(n);
    }

    /// <summary>Why the CPU option matters on this machine.</summary>
    public string CpuNote => !HasHybridCpu
        ? "This processor has one kind of core, so Windows schedules games well on its own. Automatic is the right choice."
        : _settings.Cpu == CpuScheduling.PerformanceCoresOnly
            ? "Experimental. The game's default CPU sets are limited to the performance cores (Windows CPU sets, not a hard affinity mask). Measure before keeping it."
            : "Prefer performance cores uses Windows' high-performance QoS: the game stays on fast cores and is never throttled, also in the background.";

    async Task SaveSettingsAsync(GameSettings settings)
    {
        // Nothing is written when there is no entry, or when the value equals one already saved.
        // Raising still resets the bound controls to the current values.
        if (_selected?.Entry is not { } entry || (settings == _settings && entry.SettingsSaved)) { RaiseSettings(); return; }
        _settings = settings;
        RaiseSettings();
        try
        {
            var saved = await Task.Run(() => _service.SaveSettings(entry, settings));
            // Entries are records; the selection is replaced with the saved copy so the next
            // SettingsSaved check sees it, unless another game was selected during the save.
            var current = _selected?.Profile.Id == entry.ProfileId;
            if (current) _selected = _selected! with { Entry = saved };
            // The runtime reloads its game list so the saved settings reach it.
            _main.Runtime.ReloadGames();
            App.Host.Log.Info($"games: {entry.ProfileId} settings {settings}");
            // The note is only set while the saved game is still the selected one.
            if (current) SettingsNote = _main.Runtime.IsRunning ? "Saved. Applies from the next start of the game." : "Saved. Turn on the runtime optimizer to use these settings.";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Shell.Error(e);
        }
    }

    /// <summary>The runtime optimizer changed state: card actions and tabs update.</summary>
    public void RuntimeChanged()
    {
        // Each row updates its own runtime-dependent actions first, then the page-level properties
        // are raised.
        foreach (var row in Games) row.RuntimeChanged();
        foreach (var n in new[] { nameof(RuntimeText), nameof(RuntimeKind), nameof(CanStartRuntime), nameof(GeneralSummary) }) Raise(n);
    }
}
