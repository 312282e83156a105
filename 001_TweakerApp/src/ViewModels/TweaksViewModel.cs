/*
 * Backs the performance page, which lists system tweaks with their assessed state and lets the
 * user apply, undo or turn them off. Assessments come in from LoadAsync, which assesses the whole
 * catalog off the UI thread, or from a scan through Accept. Build merges them into _all, Refresh
 * recomputes counts and the badge, and Rebuild regroups the filtered rows into Sections. Each
 * toggle picks a path from the row's NextAction, runs the engine on the thread pool, waits at
 * least Pace, reassesses the row and reports the result to Shell. The page also runs a recommended
 * batch through MainViewModel and offers two maintenance actions: a restore point and temp
 * cleanup.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;
using Tweaker.Core.Safety;
using Tweaker.Runtime;
using Tweaker.Runtime.Maintenance;
using Tweaker.Runtime.Scanning;
using Tweaker.Windows;

namespace Tweaker.App.ViewModels;

public sealed class TweaksViewModel : PageViewModel, IStalePage, IScanConsumer
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Full unfiltered row list that Sections is derived from. Build reuses TweakItem instances by
    /// Id, so per-row state such as IsExpanded survives a new scan.
    /// </summary>
    private List<TweakItem> _all = [];
    private FilterOption _filter;
    private string _search = "";
    /// <summary>
    /// Count of recommended rows, set by Refresh. Badge shows it only when it is above zero.
    /// </summary>
    private int _openRecommended;
    private string _summary = "";
    /// <summary>
    /// Id asked for by SelectById that could not be resolved yet. Build expands and focuses that
    /// row once it exists, then clears this field.
    /// </summary>
    private string? _focusId;
    private ICommand? _toggleCommand;
    private ICommand? _applyRecommendedCommand;
    private ICommand? _experimentCommand;
    private ICommand? _openWindowsSettingCommand;
    private ICommand? _openSourceCommand;

    public ObservableCollection<OptimizationSection> Sections { get; } = new();

    public TweaksViewModel(MainViewModel main)
    {
        _main = main;
        // Order matters: index 0 is All, 1 is Recommended and 2 is Active. Rebuild, Refresh,
        // ShowMaintenance and SelectById all refer to these filters by index.
        Filters = new[] { new FilterOption("All"), new FilterOption("Recommended"), new FilterOption("Active") };
        _filter = Filters[0];
        RestorePoint = new MaintenanceAction("Create restore point", "A Windows restore point before larger changes. Windows creates at most one per day.", "Create restore point", new AsyncCommand(CreateRestorePointAsync));
        // The Windows temp folder is named only when the host was elevated at construction.
        // MeasureTempAsync later builds the same sentence again with file count and size.
        TempFiles = new MaintenanceAction("Clean temporary files", $"Removes temporary files older than a day from your temp folder{(App.Host.Elevated ? " and the Windows temp folder" : "")}.", "Clean temporary files", new AsyncCommand(CleanTempAsync));
    }

    public override string Title => "Performance";
    public override string Icon => "\uE945";
    public override string Group => "System";
    public override string? Badge => _openRecommended > 0 ? _openRecommended.ToString(CultureInfo.InvariantCulture) : null;
    public bool Stale { get; set; }

    public IReadOnlyList<FilterOption> Filters { get; }
    public MaintenanceAction RestorePoint { get; }
    public MaintenanceAction TempFiles { get; }

    public IReadOnlyList<MaintenanceAction> Maintenance => [RestorePoint, TempFiles];

    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public bool HasItems => Sections.Count > 0;
    /// <summary>
    /// Rebuilds the batch list on every read, so it stays in step with RecommendedBatch. Refresh
    /// raises it after the counts change.
    /// </summary>
    public bool CanApplyRecommended => RecommendedBatch().Count > 0;
    public bool IsChanging => _all.Any(i => i.IsApplying);
    /// <summary>
    /// Maintenance actions appear only under the All filter with an empty search box.
    /// </summary>
    public bool ShowMaintenance => _filter == Filters[0] && Search.Length == 0;

    /// <summary>
    /// A null filter is ignored. Rebuild and the ShowMaintenance notice run only when Set reports a
    /// change.
    /// </summary>
    public FilterOption Filter { get => _filter; set { if (value != null && Set(ref _filter, value)) { Rebuild(); Raise(nameof(ShowMaintenance)); } } }
    /// <summary>
    /// Null is coerced to an empty string, so the Search.Length checks here and in Rebuild never
    /// see null.
    /// </summary>
    public string Search { get => _search; set { if (Set(ref _search, value ?? "")) { Rebuild(); Raise(nameof(ShowMaintenance)); } } }

    public ICommand ToggleCommand => _toggleCommand ??= new RelayCommand(p =>
    {
        // RunToggle is not awaited. It reports errors itself and clears IsApplying, so a failed
        // toggle does not leave the row busy and a cancelled one shows the real state again.
        if (p is not TweakItem item || !item.CanToggle) return;
        _ = RunToggle(item);
    });

    /// <summary>
    /// The finally also runs when ToggleAsync returns early, for example after a declined elevation
    /// or confirmation, before IsApplying was ever set.
    /// </summary>
    private async Task RunToggle(TweakItem item)
    {
        try { await ToggleAsync(item); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Shell.Error(ex); }
        finally { item.IsApplying = false; }
    }

    public ICommand ApplyRecommendedCommand => _applyRecommendedCommand ??= new AsyncCommand(ApplyRecommendedAsync, () => RecommendedBatch().Count > 0);
    /// <summary>
    /// Execute casts without a check and relies on the CanExecute predicate to pass only a
    /// TweakItem that allows an experiment.
    /// </summary>
    public ICommand ExperimentCommand => _experimentCommand ??= new RelayCommand(p => StartExperiment((TweakItem)p!), p => p is TweakItem i && i.CanExperiment);
    public ICommand OpenWindowsSettingCommand => _openWindowsSettingCommand ??= new RelayCommand(p =>
    {
        // Only ms-settings: URIs are passed to the shell. Any other WindowsSetting value, or a
        // missing one, does nothing.
        if (p is TweakItem { Tweak.WindowsSetting: { } uri } item && uri.StartsWith("ms-settings:", StringComparison.Ordinal))
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); App.Host.Log.Info($"opened {uri} for {item.Id}"); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            { Shell.Report(ActivityLevel.Error, "Windows Settings could not be opened", [ex.Message], true); }
        }
    });
    public ICommand OpenSourceCommand => _openSourceCommand ??= new RelayCommand(p =>
    {
        // Only absolute https URLs are opened. Anything else is ignored without a message.
        if (p is SourceRef s && Uri.TryCreate(s.Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    });

    public void SelectById(string id)
    {
        // The field is set directly and only Filter and ShowMaintenance are raised, because Rebuild
        // runs later in Build or below once the item is found. An item that is not loaded yet
        // leaves _focusId pending for Build.
        _focusId = id; _filter = Filters[0]; Raise(nameof(Filter)); Raise(nameof(ShowMaintenance));
        var item = _all.FirstOrDefault(i => i.Id == id);
        // When the row is already loaded, it is expanded and the pending id is cleared. Rebuild
        // then applies the All filter that was set directly above, and FocusRequested fires once
        // the row is in Sections.
        if (item is not null) { item.IsExpanded = true; _focusId = null; Rebuild(); FocusRequested?.Invoke(item); }
    }

    public event Action<TweakItem>? FocusRequested;

    /// <summary>
    /// A scan result goes through the same Build path as the initial load, so existing rows get the
    /// fresh assessments.
    /// </summary>
    public void Accept(ScanResult result) => Build(result.Assessments);

    protected override async Task LoadAsync()
    {
        var host = App.Host;
        // Every catalog tweak is assessed against host.Facts on the thread pool, which keeps the
        // UI thread free during load.
        var assessed = await Task.Run(() => host.Catalog.All.Select(t => host.Engine.Assess(t, host.Facts)).ToList());
        Build(assessed);
        // Not awaited: the page finishes loading before the temp size is known, and the detail
        // text updates when measuring ends.
        MeasureTempAsync();
    }

    private void Build(IReadOnlyList<Assessment> assessments)
    {
        // Ids must be unique: a duplicate Id in _all makes ToDictionary throw.
        var existing = _all.ToDictionary(i => i.Id);
        // Only applicable or Windows-managed tweaks become rows, in assessment order. Rows whose
        // tweak no longer appears are dropped, and known rows keep their instance with the new
        // Assessment.
        _all = assessments.Where(a => a.Tweak.IsApplicableKind || a.Tweak.IsWindowsManaged)
            .Select(a =>
            {
                if (!existing.TryGetValue(a.Tweak.Id, out var item)) return new TweakItem(a);
                item.Assessment = a; return item;
            }).ToList();
        // The focused row is expanded before Refresh so the rebuilt sections show it open.
        // FocusRequested is raised only after Refresh, once the row is in Sections.
        if (_focusId is not null) { var f = _all.FirstOrDefault(i => i.Id == _focusId); if (f is not null) f.IsExpanded = true; }
        Refresh();
        if (_focusId is not null)
        {
            var f = _all.FirstOrDefault(i => i.Id == _focusId);
            if (f is not null) { _focusId = null; FocusRequested?.Invoke(f); }
        }
    }

    private void Refresh()
    {
        // Example: 12 rows, 3 recommended and 5 on give "3 recommended for this PC · 5 active" and
        // filter counts of 12, 3 and 5.
        int recommended = _all.Count(i => i.Recommended), on = _all.Count(i => i.IsOn);
        _openRecommended = recommended; RaiseBadge();
        Summary = $"{recommended} recommended for this PC · {on} active";
        Filters[0].Count = _all.Count; Filters[1].Count = recommended; Filters[2].Count = on;
        Raise(nameof(CanApplyRecommended));
        Rebuild();
        // Makes WPF re-query CanExecute, so ApplyRecommendedCommand and the row commands reflect
        // the new states.
        CommandManager.InvalidateRequerySuggested();
    }

    private void Rebuild()
    {
        // Filter 1 keeps recommended rows and filter 2 keeps active ones. Search matches name,
        // description or category display text, ignoring case under the current culture.
        var filtered = _all.Where(i => _filter == Filters[1] ? i.Recommended : _filter == Filters[2] ? i.IsOn : true)
            .Where(i => Search.Length == 0 || i.Name.Contains(Search, StringComparison.CurrentCultureIgnoreCase) || i.Description.Contains(Search, StringComparison.CurrentCultureIgnoreCase) || TweakText.Category(i.Category).Contains(Search, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        var next = new List<OptimizationSection>();
        // Recommended rows form the first section, highest ImpactRank first and then by name. They
        // are left out of the category sections so each row appears once.
        var recommended = filtered.Where(i => i.Recommended).OrderByDescending(i => i.ImpactRank).ThenBy(i => i.Name).ToList();
        if (recommended.Count > 0) next.Add(new OptimizationSection("Recommended for this PC", null, recommended));

        // Fixed category order. A non-recommended row whose category is not in this list never
        // shows in any section.
        foreach (var c in new[] { TweakCategory.Cpu, TweakCategory.Hardware, TweakCategory.Gpu, TweakCategory.Memory, TweakCategory.Storage, TweakCategory.Network, TweakCategory.System })
        {
            // Within a category, active rows come first, then higher impact, then name.
            var rows = filtered.Where(i => i.Category == c && !i.Recommended).OrderBy(i => i.IsOn ? 0 : 1).ThenByDescending(i => i.ImpactRank).ThenBy(i => i.Name).ToList();
            if (rows.Count > 0) next.Add(new OptimizationSection(TweakText.Category(c), TweakText.CategoryBlurb(c), rows));
        }

        // The collection is replaced only when a section title or the row references differ. An
        // unchanged layout raises no collection events, so the list is not redrawn.
        if (next.Count != Sections.Count || !next.Zip(Sections).All(p => p.First.Title == p.Second.Title && p.First.Items.SequenceEqual(p.Second.Items, ReferenceEqualityComparer.Instance)))
        {
            Sections.Clear(); foreach (var s in next) Sections.Add(s);
        }
        Raise(nameof(HasItems));
    }

    /// <summary>
    /// Tells MainViewModel the system changed, reassesses just this tweak off the UI thread, then
    /// refreshes counts and sections.
    /// </summary>
    private async Task ReassessAsync(TweakItem item)
    {
        var host = App.Host;
        _main.SystemChanged();
        item.Assessment = await Task.Run(() => host.Engine.Assess(item.Tweak, host.Facts));
        Refresh();
    }

    private async Task ToggleAsync(TweakItem item)
    {
        var host = App.Host;
        host.Log.Debug($"toggle {item.Id}: state {item.Assessment.Status.State}, on {item.IsOn}, by Tweaker {item.Assessment.AppliedByUs}, turned off by Tweaker {item.Assessment.TurnedOffByUs} -> {item.NextAction}");
        // Revert and Restore both go through UndoAsync. Any other NextAction value does nothing.
        switch (item.NextAction)
        {
            case TweakToggle.Apply:
                await ApplyAsync(item);
                break;
            case TweakToggle.Revert:
            case TweakToggle.Restore:
                await UndoAsync(item);
                break;
            case TweakToggle.TurnOff:
                await TurnOffAsync(item);
                break;
        }
    }

    private async Task TurnOffAsync(TweakItem item)
    {
        var host = App.Host;
        // Returns before IsApplying is set, so a declined elevation leaves the row idle.
        if (item.RequiresAdmin && !await Shell.EnsureElevatedAsync()) return;
        item.IsApplying = true;
        try
        {
            var started = DateTime.UtcNow;
            var (snapshot, outcome) = await Task.Run(() => host.Engine.TurnOff(item.Tweak, host.Facts, new ApplyOptions { Label = $"Turned off {item.Name}" }));
            await MinimumDuration(started);
            // PendingRestart counts as success, the same as Applied.
            bool ok = outcome.Kind is OutcomeKind.Applied or OutcomeKind.PendingRestart;
            var details = outcome.Changes.Select(c => $"{c.Description}: {TweakText.Pretty(c.Before)} → {TweakText.Pretty(c.After)}").ToList();
            if (!ok && outcome.Message is { } m) details.Insert(0, m);
            if (ok) details.Add("The previous value is saved. Turn it on again to restore it.");
            if (snapshot is not null) details.Add("Snapshot " + snapshot.Id);
            await ReassessAsync(item);
            // Checked after reassessing: if the row still reads as on and no restart is pending,
            // the result is reported as a failure, even though the engine succeeded.
            if (ok && item.IsOn && !item.PendingRestart)
            {
                ok = false;
                details.Insert(0, "The value was written, but Windows does not report the new state. Nothing else was changed.");
            }
            string summary = ok ? $"Turned off {item.Name}" : $"Could not turn off {item.Name}";
            Shell.Report(ok ? ActivityLevel.Success : ActivityLevel.Error, summary, details);
            item.LastResult = new ActivityEntry(DateTime.Now, ok ? ActivityLevel.Success : ActivityLevel.Error, summary, details);
        }
        finally { item.IsApplying = false; }
    }

    private async Task ApplyAsync(TweakItem item)
    {
        var host = App.Host;
        if (item.RequiresAdmin && !await Shell.EnsureElevatedAsync()) return;

        bool force = false;
        if (item.Contraindicated)
        {
            // A contraindicated tweak needs a danger confirmation that lists the active
            // contraindications. Only then is Force passed to the engine.
            if (!await Shell.ConfirmAsync("Not advised for this PC", "This optimization is contraindicated here. It is still applied with a snapshot and can be undone.", "Apply anyway", danger: true, item.ActiveContraindications)) return;
            force = true;
        }
        else if (item.BenchmarkRequired || item.Confidence == Confidence.Experimental)
        {
            // Dry run that previews the changes for the dialog. Single expects exactly one outcome
            // for the single tweak.
            var dry = await Task.Run(() => host.Engine.Apply([item.Tweak], host.Facts, new ApplyOptions { DryRun = true, AllowExperimental = true }).Outcomes.Single());
            if (!await Shell.ConfirmAsync($"Apply {item.Name}", "These values will change. The previous state is saved as a snapshot.", "Apply",
                details: dry.Changes.Select(c => $"{c.Description}\n{TweakText.Pretty(c.Before)}  →  {TweakText.Pretty(c.After)}").ToList(),
                note: "This optimization should be measured. Run A/B test is the better path.")) return;
        }

        item.IsApplying = true;
        try
        {
            var started = DateTime.UtcNow;
            // Experimental changes are allowed only when the tweak itself is experimental. A
            // benchmark-required tweak at another confidence is applied without that flag.
            var (snapshot, outcomes) = await Task.Run(() => host.Engine.Apply([item.Tweak], host.Facts, new ApplyOptions { Force = force, AllowExperimental = item.Confidence == Confidence.Experimental, Label = item.Name }));
            await MinimumDuration(started);
            var o = outcomes.Single();
            bool ok = o.Kind is OutcomeKind.Applied or OutcomeKind.PendingRestart;
            var details = o.Changes.Select(c => $"{c.Description}: {TweakText.Pretty(c.Before)} → {TweakText.Pretty(c.After)}").ToList();
            // The restart hint goes first only on success. On failure the engine message takes the
            // top line.
            if (item.RestartText is { } rs && ok) details.Insert(0, rs + " to finish.");
            if (!ok && o.Message is { } m) details.Insert(0, m);
            if (snapshot is not null) details.Add("Snapshot " + snapshot.Id);
            await ReassessAsync(item);
            // Mirror of the turn-off check: a successful write that still reads as off, with no
            // restart pending, becomes a failure.
            if (ok && !item.IsOn && !item.PendingRestart)
            {
                ok = false;
                details.Insert(0, "The value was written, but Windows does not report the new state. Nothing else was changed.");
            }
            string summary = ok ? $"Applied {item.Name}" : $"Could not apply {item.Name}";
            Shell.Report(ok ? ActivityLevel.Success : ActivityLevel.Error, summary, details);
            item.LastResult = new ActivityEntry(DateTime.Now, ok ? ActivityLevel.Success : ActivityLevel.Error, summary, details);
        }
        finally { item.IsApplying = false; }
    }

    private async Task UndoAsync(TweakItem item)
    {
        // The engine decides whether the undo needs admin rights, rather than the row's
        // RequiresAdmin, and is asked off the UI thread.
        bool needsAdmin = await Task.Run(() => App.Host.Engine.UndoRequiresAdmin(item.Id));
        if (needsAdmin && !await Shell.EnsureElevatedAsync("Undoing this change requires administrator privileges.")) return;
        item.IsApplying = true;
        try
        {
            var started = DateTime.UtcNow;
            var outcomes = await Task.Run(() => App.Host.Engine.UndoTweak(item.Id, force: false));
            await MinimumDuration(started);
            // Windows, an app or you changed it later: never overwrite silently
            if (outcomes.Any(o => o.Kind == OutcomeKind.Conflict)
                && await Shell.ConfirmAsync("Value was changed elsewhere",
                    "After the change, Windows, an app or you changed the value again. Undoing overwrites that with the original value.",
                    "Restore original value", danger: true, outcomes.Select(o => o.Message ?? "").ToList()))
            {
                // The second undo with force runs only after the user confirms
                // overwriting. If the user declines, the conflict outcomes remain, so ok is false
                // and a warning is reported.
                outcomes = await Task.Run(() => App.Host.Engine.UndoTweak(item.Id, force: true));
            }
            // AlreadyCompliant counts as success, since the value already equals what undo would
            // write.
            bool ok = outcomes.All(o => o.Kind is OutcomeKind.Reverted or OutcomeKind.AlreadyCompliant);
            // Each outcome adds its change lines, plus its message whenever it is not Reverted.
            var details = outcomes.SelectMany(o => o.Changes.Select(c => $"{c.Description}: {TweakText.Pretty(c.Before)} → {TweakText.Pretty(c.After)}")
                .Concat(o.Kind != OutcomeKind.Reverted && o.Message is { } m ? [m] : Array.Empty<string>())).ToList();
            string summary = ok ? $"Undid {item.Name}" : $"Could not undo {item.Name}";
            // A failed undo is reported as a Warning, not an Error as in apply and turn off.
            // Reassessment comes after the report here.
            Shell.Report(ok ? ActivityLevel.Success : ActivityLevel.Warning, summary, details);
            item.LastResult = new ActivityEntry(DateTime.Now, ok ? ActivityLevel.Success : ActivityLevel.Warning, summary, details);
            await ReassessAsync(item);
        }
        finally { item.IsApplying = false; }
    }

    // a change that ran in a blink must still look like work, or it never feels registered
    private static readonly TimeSpan Pace = TimeSpan.FromMilliseconds(350);
    private static async Task MinimumDuration(DateTime startedUtc)
    {
        // Example: an engine call that took 120 ms waits another 230 ms; one that took 400 ms does
        // not wait.
        var remaining = Pace - (DateTime.UtcNow - startedUtc);
        if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
    }

    /// <summary>
    /// Leaves out anything that would need its own confirmation or measurement: contraindicated,
    /// experimental or benchmark-required tweaks, and rows that cannot toggle.
    /// </summary>
    private List<TweakItem> RecommendedBatch() =>
        _all.Where(i => i.Recommended && i.CanToggle && !i.Contraindicated && i.Confidence != Confidence.Experimental && !i.BenchmarkRequired).ToList();

    private async Task ApplyRecommendedAsync()
    {
        var host = App.Host;
        var batch = RecommendedBatch();
        // Elevation is asked once for the whole batch when any member needs admin rights.
        if (batch.Any(i => i.RequiresAdmin) && !await Shell.EnsureElevatedAsync()) return;
        // Each confirmation line shows the row's Current and Target values.
        if (!await Shell.ConfirmAsync($"Apply {batch.Count} recommended optimizations", "The previous state is saved as one snapshot, so every change can be undone.",
            "Apply", details: batch.Select(i => $"{i.Name}\n{i.Current}  →  {i.Target}").ToList(),
            note: batch.Any(i => i.Tweak.Restart == RestartRequirement.Reboot) ? "Some changes take effect after a restart." : null)) return;

        // Batch items use the tweak Ids, which the Progress callback below passes to Start and
        // Complete.
        var page = new BatchViewModel("Applying optimizations", batch.Select(i => new BatchItem(i.Id, i.Name)));
        await _main.RunBatchAsync(page, async b =>
        {
            foreach (var i in batch) i.IsApplying = true;
            (Snapshot? Snapshot, IReadOnlyList<TweakOutcome> Outcomes) result;
            // Cleared in finally, so an apply that throws does not leave every row busy.
            try
            {
                // Progress is called from the engine's worker thread. A null outcome marks a
                // start. Waiting on Shell.OnUi holds the worker until the batch page has shown
                // each step.
                result = await Task.Run(() => host.Engine.Apply(batch.Select(i => i.Tweak).ToList(), host.Facts,
                    new ApplyOptions { Label = "Recommended for this PC", Progress = (id, outcome) => Shell.OnUi(() => { if (outcome is null) b.Start(id); else b.Complete(id, outcome is { Kind: OutcomeKind.Applied or OutcomeKind.PendingRestart }, outcome.Kind is OutcomeKind.Applied or OutcomeKind.PendingRestart ? null : outcome.Message); }).Wait() }));
            }
            finally { foreach (var i in batch) i.IsApplying = false; }

            // Example: 5 outcomes with 4 successes give "Applied 4 of 5 optimizations" at Warning
            // level.
            int ok = result.Outcomes.Count(o => o.Kind is OutcomeKind.Applied or OutcomeKind.PendingRestart);
            string summary = ok == result.Outcomes.Count ? $"Applied {ok} optimizations" : $"Applied {ok} of {result.Outcomes.Count} optimizations";
            b.Finish(summary);
            Shell.Report(ok == result.Outcomes.Count ? ActivityLevel.Success : ActivityLevel.Warning, summary,
                result.Outcomes.Select(o => host.Catalog.Find(o.TweakId)?.Name + ": " + TweakText.Outcome(o.Kind)).Append(result.Snapshot is null ? "" : "Snapshot " + result.Snapshot.Id), true);

            // the batch changed the system: every active count on the page is now wrong
            _main.SystemChanged();
            // Each batch tweak is reassessed in turn off the UI thread before one Refresh updates
            // the counts and sections.
            foreach (var item in batch) item.Assessment = await Task.Run(() => host.Engine.Assess(item.Tweak, host.Facts));
            Refresh();
        });
    }

    private async Task CreateRestorePointAsync()
    {
        if (!await Shell.EnsureElevatedAsync()) return;
        RestorePoint.IsBusy = true;
        try
        {
            // A failed restore point is reported as a Warning, with the message that TryCreate
            // returns.
            var (ok, message) = await Task.Run(() => Tweaker.Windows.RestorePoint.TryCreate("Tweaker"));
            Shell.Report(ok ? ActivityLevel.Success : ActivityLevel.Warning,
                ok ? "Restore point created" : "Restore point not created", [message], true);
        }
        finally { RestorePoint.IsBusy = false; }
    }

    private async Task MeasureTempAsync()
    {
        bool admin = App.Host.Elevated;
        var size = await Task.Run(() => TempCleaner.Measure(admin));
        // Counts are formatted invariantly, so 12345 files reads "12,345 files".
        TempFiles.Detail = $"Removes temporary files older than a day from your temp folder{(admin ? " and the Windows temp folder" : "")}." +
            $" {size.Files.ToString("N0", CultureInfo.InvariantCulture)} files, {Bytes(size.Bytes)}.";
    }

    private async Task CleanTempAsync()
    {
        TempFiles.IsBusy = true;
        try
        {
            bool admin = App.Host.Elevated;
            var result = await Task.Run(() => TempCleaner.Clean(admin));
            // Always reported as Success. Skipped counts files that were in use and kept.
            Shell.Report(ActivityLevel.Success, "Freed " + Bytes(result.FreedBytes),
                [$"{result.Deleted:N0} files removed, {result.Skipped:N0} in use and kept"], true);
            App.Host.Journal.Append(new JournalEntry { Operation = "clean-temp", Message = $"{result.Deleted} files, {result.FreedBytes} bytes" });
            // Measures again so the detail text shows what is left after cleaning.
            await MeasureTempAsync();
        }
        finally { TempFiles.IsBusy = false; }
    }

    /// <summary>
    /// Binary units with thresholds at 1 GiB and 1 MiB: 1610612736 gives "1.5 GB", 5242880 gives "5
    /// MB" and 3000 gives "3 KB".
    /// </summary>
    internal static string Bytes(long b) => b >= 1024L * 1024 * 1024 ? (b / 1073741824.0).ToString("F1", CultureInfo.InvariantCulture) + " GB" : b >= 1024 * 1024 ? (b / 1048576.0).ToString("F0", CultureInfo.InvariantCulture) + " MB" : (b / 1024.0).ToString("F0", CultureInfo.InvariantCulture) + " KB";

    private void StartExperiment(TweakItem item)
    {
        // The experiment is prepared on the benchmark page before navigating there, so that page
        // opens with this tweak selected.
        _main.Benchmark.PrepareExperiment(item.Id);
        _main.Navigate(_main.Benchmark);
    }
}
