/*
 * Holds the runtime switch state and two Windows setting rows for the game page. Each row names a
 * tweak in the host catalog. LoadWindowsSettingsAsync fills the row's Assessment from the engine.
 * ToggleWindowsSettingAsync either applies the tweak or undoes it, then assesses it again and
 * reports the outcome. The shared command gets the clicked row as its parameter and is enabled
 * only while that row can act.
 */
using System.Windows.Input;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;
using Tweaker.Runtime.Games;
using Tweaker.Windows;
using Tweaker.Windows.Gpu;

namespace Tweaker.App.ViewModels;

public sealed partial class GamesViewModel
{
    ICommand? _startRuntimeCommand, _windowsSettingCommand, _openGameModeCommand;

    public string RuntimeText => _main.Runtime.IsRunning ? "On" : "Off · these settings need it";
    public StatusKind RuntimeKind => _main.Runtime.IsRunning ? StatusKind.Signal : StatusKind.Warning;
    public bool CanStartRuntime => !_main.Runtime.IsRunning;
    public ICommand StartRuntimeCommand => _startRuntimeCommand ??= new AsyncCommand(() => _main.Runtime.StartAsync());

    /// <summary>The Windows Game Bar switch (gamedvr, user).</summary>
    public WindowsSettingRow Dvr { get; }
    /// <summary>The PCI Express power saving switch (AC power).</summary>
    public WindowsSettingRow Pcie { get; }

    public ICommand WindowsSettingCommand => _windowsSettingCommand ??= new AsyncCommand(
        p => ToggleWindowsSettingAsync((WindowsSettingRow)p!), p => p is WindowsSettingRow { CanAct: true });

    public ICommand OpenGameModeCommand => _openGameModeCommand ??= new RelayCommand(() =>
    {
        try
        {
            // UseShellExecute lets the shell resolve the settings URI; a launch failure is
            // reported instead of thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:gaming-gamemode") { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Shell.Report(ActivityLevel.Error, "Windows Settings could not be opened", [e.Message], true);
        }
    });

    /// <summary>Current state of the two Windows settings this page shows.</summary>
    async Task LoadWindowsSettingsAsync()
    {
        var host = App.Host;
        foreach (var row in new[] { Dvr, Pcie })
        {
            // A tweak missing from the catalog leaves the row with a null assessment.
            var tweak = host.Catalog.Find(row.TweakId);
            row.Assessment = tweak is null ? null : await Task.Run(() => host.Engine.Assess(tweak, host.Facts));
        }
    }

    async Task ToggleWindowsSettingAsync(WindowsSettingRow row)
    {
        var host = App.Host;
        if (host.Catalog.Find(row.TweakId) is not { } tweak || row.Assessment is not { } assessment) return;
        // It is a revert only when the setting is at its target and the engine records it as
        // applied by this app; any other state is an apply.
        var revert = row.AtTarget && assessment.AppliedByUs;
        // For an undo the engine is asked whether elevation is needed; for an apply the planned
        // actions are checked. If the user declines elevation, it stops here.
        if (revert
            ? await Task.Run(() => host.Engine.UndoRequiresAdmin(tweak.Id, null))
            : assessment.Status.Actions.Any(s => s.RequiresAdmin))
            if (!await Shell.EnsureElevatedAsync()) return;
        // Tweaks that need a benchmark ask for confirmation on apply only, never on undo.
        if (!revert && tweak.BenchmarkRequired &&
            !await Shell.ConfirmAsync(tweak.Name, tweak.Description, "Apply", danger: false,
                note: "This optimization should be measured. Run A/B test is the better path."))
            return;
        row.IsBusy = true;
        try
        {
            var outcomes = revert
                ? await Task.Run(() => host.Engine.UndoTweak(tweak.Id))
                : (await Task.Run(() => host.Engine.Apply([tweak], host.Facts, new ApplyOptions { AllowExperimental = true, Label = tweak.Name }))).Item2;
            _main.SystemChanged();
            row.Assessment = await Task.Run(() => host.Engine.Assess(tweak, host.Facts));
            // Success is judged from the fresh assessment, not from the outcomes. An undo counts
            // when the setting has left its target or is no longer attributed to this app; an
            // apply counts when the setting has reached its target.
            var ok = revert ? !row.AtTarget || !row.Assessment!.AppliedByUs : row.AtTarget;
            // The report lists each change as before → after, followed by any outcome messages.
            var detail = outcomes.SelectMany(o => o.Changes.Select(c => $"{c.Description}: {TweakText.Pretty(c.Before)} → {TweakText.Pretty(c.After)}"))
                .Concat(outcomes.Where(o => o.Message is not null).Select(o => o.Message!)).ToList();
            Shell.Report(ok ? ActivityLevel.Success : ActivityLevel.Error,
                string.Format(System.Globalization.CultureInfo.CurrentCulture, ok ? revert ? "Undid {0}" : "Applied {0}" : revert ? "Could not undo {0}" : "Could not apply {0}", tweak.Name),
                detail, true);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Shell.Error(e); }
        finally { row.IsBusy = false; }
    }
}
