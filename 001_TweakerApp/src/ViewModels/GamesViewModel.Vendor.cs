/*
 * Covers the vendor-specific parts of the detail page: the graphics profile note, frame pacing
 * texts, the FiveMInstall cache tools, the benchmark hand-off, and the apply-recommended and
 * revert actions. The two cache commands share CacheBusy and the sizes found by MeasureCacheAsync.
 * That measurement runs again after every clear, so the buttons' enabled state follows the disk.
 * ApplyRecommendedAsync and RevertAsync reuse SaveSettingsAsync and ToggleWindowsSettingAsync, so
 * bulk actions take the same save and report paths as single changes.
 */
using System.IO;
using System.Windows.Input;
using Tweaker.App.Infrastructure;
using Tweaker.Runtime.Games;
using Tweaker.Windows.Gpu;
using Tweaker.Windows.Processes;

namespace Tweaker.App.ViewModels;

public sealed partial class GamesViewModel
{
    ICommand? _clearTemporaryCacheCommand, _repairCacheCommand, _benchmarkCommand, _applyRecommendedCommand, _revertCommand;

    /// <summary>What cannot be changed per game, and where it is changed instead.</summary>
    public string GpuProfileText => _vendor switch
    {
        GpuVendor.Nvidia => "Not changed by MITAREL: per-game NVIDIA profiles need NVIDIA's profile interface, which MITAREL does not use. Set Power management mode (Prefer maximum performance) and Low Latency Mode per game in NVIDIA App › Graphics › Program settings.",
        GpuVendor.Amd => "Not changed by MITAREL: AMD's interface offers these settings only globally. Per-game profiles are in AMD Software › Gaming › the game's tile.",
        _ => "Not available for this graphics card."
    };

    /// <summary>
    /// The pacing texts stay empty until an installed game is selected and FramePacing.Advise has
    /// run.
    /// </summary>
    public string PacingDisplay => _pacing?.Display ?? "";
    public string PacingCap => _pacing?.Cap ?? "";
    public string PacingLatency => _pacing?.Latency ?? "";
    public string? PacingRefreshNote => _pacing?.RefreshNote;

    public string? FiveMCache { get => _fivemCache; private set => Set(ref _fivemCache, value); }
    public bool CacheBusy
    {
        get => _cacheBusy;
        // Changing the flag makes WPF query CanExecute again, so both cache buttons are disabled
        // while a clear runs.
        private set { Set(ref _cacheBusy, value); CommandManager.InvalidateRequerySuggested(); }
    }
    /// <summary>
    /// Each cache command is enabled only while no clear runs and its level has bytes to remove.
    /// </summary>
    public ICommand ClearTemporaryCacheCommand => _clearTemporaryCacheCommand ??= new AsyncCommand(() => ClearCacheAsync(FiveMCacheLevel.Temporary),
        () => !CacheBusy && _temporaryBytes > 0);
    public ICommand RepairCacheCommand => _repairCacheCommand ??= new AsyncCommand(() => ClearCacheAsync(FiveMCacheLevel.Repair),
        () => !CacheBusy && _repairBytes > 0);

    async Task MeasureCacheAsync()
    {
        if (_selected?.Entry is not { } entry) return;
        (_temporaryBytes, _repairBytes) = await Task.Run(() =>
            (FiveMInstall.Measure(entry.InstallDir, FiveMCacheLevel.Temporary).Sum(a => a.Bytes), FiveMInstall.Measure(entry.InstallDir, FiveMCacheLevel.Repair).Sum(a => a.Bytes)));
        // The repair total is taken to include the temporary one, so the second figure is their
        // difference. For example, 100 MB temporary and 350 MB repair reads "100 MB temporary ·
        // 250 MB server downloads".
        FiveMCache = $"{TweaksViewModel.Bytes(_temporaryBytes)} temporary · {TweaksViewModel.Bytes(_repairBytes - _temporaryBytes)} server downloads";
        CommandManager.InvalidateRequerySuggested();
    }

    async Task ClearCacheAsync(FiveMCacheLevel level)
    {
        if (_selected?.Entry is not { } entry) return;
        // The areas are measured again here, so the confirmation lists them and their total as
        // they are now.
        var areas = await Task.Run(() => FiveMInstall.Measure(entry.InstallDir, level));
        var total = areas.Sum(a => a.Bytes);
        var title = level == FiveMCacheLevel.Temporary ? "Clear temporary cache" : "Repair cache";
        if (!await Shell.ConfirmAsync(title,
            level == FiveMCacheLevel.Temporary
                ? "Removes the browser and helper caches FiveM rebuilds on its own. Server list, favourites, settings, mods and GTA V files are kept."
                : "Also removes the assets downloaded from servers. Each server downloads its resources again on your next join, which can take a while. Use it when a server shows missing or broken content.",
            $"Remove {TweaksViewModel.Bytes(total)}", danger: false, details: areas.Select(a => $"{a.RelativePath}  {TweaksViewModel.Bytes(a.Bytes)}  ({a.Description})").ToList(),
            note: "Maintenance for loading problems, not an FPS improvement. FiveM must be closed.")) return;
        // The finally below clears this flag and measures again, whether the clear succeeded or
        // failed.
        CacheBusy = true;
        try
        {
            // An InvalidOperationException from the clear is shown as information with its
            // message; IO and access errors go to the error path.
            var result = await Task.Run(() => FiveMInstall.Clear(entry.InstallDir, level));
            // Every finished clear is written to the journal with its file count, freed bytes and
            // messages. A non-zero Skipped count turns the report into a warning.
            App.Host.Journal.Append(new Tweaker.Core.Safety.JournalEntry { Operation = "fivem-cache", Message = $"{level}: {result.Deleted} files, {result.FreedBytes} bytes; {string.Join("; ", result.Messages)}" });
            App.Host.Log.Info($"FiveM cache {level}: {string.Join("; ", result.Messages)}");
            Shell.Report(result.Skipped == 0 ? ActivityLevel.Success : ActivityLevel.Warning,
                $"FiveM cache: {TweaksViewModel.Bytes(result.FreedBytes)} freed", result.Messages, true);
        }
        catch (InvalidOperationException e) { await Shell.InfoAsync(title, e.Message); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Shell.Error(e); }
        finally { CacheBusy = false; await MeasureCacheAsync(); }
    }

    public ICommand BenchmarkCommand => _benchmarkCommand ??= new RelayCommand(() =>
    {
        if (_selected is not { Entry: { } entry } selected) return;
        // The process name depends on the profile. FiveM profiles take it from the saved build in
        // the install's ini, one built-in profile uses a fixed name, and all others use the
        // executable's file name.
        var process = selected.Profile.IsFiveM ? FiveMInstall.GameProcessName(FiveMInstall.ReadIni(entry.InstallDir).SavedBuild)
            : selected.Profile == GameProfiles.Valorant ? "VALORANT-Win64-Shipping.exe"
            : Path.GetFileName(entry.ExecutablePath);
        _main.Benchmark.PrepareForGame(process);
        _main.Navigate(_main.Benchmark);
    }, () => IsInstalled);

    /// <summary>The global preset, runtime switch and the game's Windows settings in one action.</summary>
    public ICommand ApplyRecommendedCommand => _applyRecommendedCommand ??= new AsyncCommand(ApplyRecommendedAsync, () => IsInstalled);
    public ICommand RevertCommand => _revertCommand ??= new AsyncCommand(RevertAsync, () => IsInstalled);

    async Task ApplyRecommendedAsync()
    {
        // Recommended means the Balanced preset, resolved for whether this CPU is hybrid.
        var recommended = GameSettings.For(GamePreset.Balanced, HasHybridCpu);
        var manual = new List<string> { "Preset Balanced for this game" };
        // The Game Bar row is included only when it is available and not yet at its target, so the
        // toggle below can only apply it.
        var dvr = Dvr is { IsAvailable: true, AtTarget: false };
        if (dvr) manual.Add("Game Bar background recording off");
        if (!await Shell.ConfirmAsync("Apply recommended", "These changes are made. Each one can be undone with Revert changes.",
            "Apply", danger: false, details: manual)) return;
        // Settings are saved first. The Windows toggle after it may still ask for elevation or a
        // benchmark confirmation.
        await SaveSettingsAsync(recommended);
        if (dvr) await ToggleWindowsSettingAsync(Dvr);
        GeneralExpanded = true;
    }

    async Task RevertAsync()
    {
        if (_selected?.Entry is not { } entry) return;
        // Only rows at their target and attributed to this app by the engine are reverted; OfType
        // drops null rows.
        var mitarelWindows = new[] { Dvr, Pcie }.OfType<WindowsSettingRow>().Where(r => r.AtTarget && r.Assessment?.AppliedByUs == true).ToList();
        var manual = new List<string> { "This game's runtime settings back to the global ones" };
        manual.AddRange(mitarelWindows.Select(r => $"{r.Title}: restore the previous value"));
        if (!await Shell.ConfirmAsync("Revert changes",
            "Puts this game back to the global runtime settings and undoes the Windows settings MITAREL changed on this page. Settings that were changed outside MITAREL stay as they are.",
            "Revert", danger: false, details: manual)) return;
        // The stored entry is preferred over the selected copy, falling back to it when the store
        // has none. Settings return to the default and SettingsSaved to false.
        var cleared = (_service.Store.Find(entry.ProfileId) ?? entry) with { Settings = GameSettings.Default, SettingsSaved = false };
        await Task.Run(() => _service.Store.Save(cleared));
        _selected = _selected! with { Entry = cleared };
        // The displayed values come from the global configuration, which now applies to this game.
        _settings = GameSettings.FromGlobal(App.Host.Config);
        RaiseSettings();
        _main.Runtime.ReloadGames();
        // Each chosen row still meets the revert condition, so toggling it undoes the change.
        foreach (var row in mitarelWindows) await ToggleWindowsSettingAsync(row);
        SettingsNote = "Reverted. The global runtime settings apply to this game again.";
        GeneralExpanded = true;
    }
}
