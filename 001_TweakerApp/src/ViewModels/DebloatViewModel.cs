/*
 * Lists the preinstalled Store apps that a shared scan or a background load returns. The user
 * ticks removable ones, and the page then removes or restores them through the debloat service.
 * Each DebloatAppRow keeps a reference to the page and calls SelectionChanged when its tick really
 * changes, so the count, the text and the command states follow. Fill replaces the master list
 * _all and the removed history. Rebuild copies into the bound Apps collection only the rows that
 * match the current tab and search text. After a removal batch or a restore, the page signals
 * SystemChanged and reloads, which runs Fill again with fresh data.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;

using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Runtime.Apps;
using Tweaker.Runtime.Scanning;

namespace Tweaker.App.ViewModels;

/// <summary>One installed Store app, with its recommendation and whether it is picked for removal.</summary>
public sealed class DebloatAppRow : ObservableObject
{
    /// <summary>
    /// The owning page, told about every actual change of IsSelected.
    /// </summary>
    private readonly DebloatViewModel _page;
    private bool _selected;

    public DebloatAppRow(DebloatViewModel page, DebloatApp app)
    {
        _page = page;
        App = app;
    }

    public DebloatApp App { get; }
    public string Name => App.DisplayName;
    public string? Description => App.Description;
    public string? Publisher => App.Package.Publisher;

    /// <summary>
    /// Label for the catalogue group; any group without its own case, System included, shows the
    /// protected text.
    /// </summary>
    public string Recommendation => App.Group switch
    {
        AppGroup.Recommended => S.RecRemove,
        AppGroup.Optional => S.RecOptional,
        AppGroup.Keep => S.RecKeep,
        _ => S.RecProtected,
    };

    /// <summary>
    /// Badge style: Optional falls to Neutral, together with any other group not listed here.
    /// </summary>
    public StatusKind RecommendationKind => App.Group switch
    {
        AppGroup.Recommended => StatusKind.Signal,
        AppGroup.Keep => StatusKind.Positive,
        AppGroup.System => StatusKind.Off,
        _ => StatusKind.Neutral,
    };

    /// <summary>Protected components cannot be picked.</summary>
    public bool CanSelect => !App.Protected;

    public bool IsSelected
    {
        get => _selected;
        // Set returns false when the value is unchanged, so a repeated assignment does not notify
        // the page. On a protected row the assignment is dropped and the tick stays false.
        set { if (CanSelect && Set(ref _selected, value)) _page.SelectionChanged(); }
    }
}

/// <summary>A Store app removed through this page, which can be registered again.</summary>
public sealed record RemovedAppRow(RemovedApp App)
{
    public string Name => App.DisplayName;
    public string State => App.Restored ? S.Restored : S.RemovedByTweaker;
    /// <summary>
    /// Restore is offered once only: not after a restore and not while one is pending.
    /// </summary>
    public bool CanRestore => !App.Restored && !App.Pending;
}

/// <summary>
/// Preinstalled Store apps for this account, grouped by what the catalogue recommends. Removal goes through the batch
/// window and is recorded, so a removed app can be restored.
/// </summary>
public sealed class DebloatViewModel : PageViewModel, IScanConsumer
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Every row from the last Fill; Apps is a filtered view of it, so ticks survive a change of
    /// tab or search.
    /// </summary>
    private readonly List<DebloatAppRow> _all = [];
    private FilterOption _filter;
    private string _search = "";

    public DebloatViewModel(MainViewModel main)
    {
        _main = main;
        // The tab order matters: Rebuild and IsSystemTab identify the tabs by index 0, 1 and 2,
        // and the first tab is the default.
        Filters = [new FilterOption(S.TabRecommended), new FilterOption(S.TabInstalled), new FilterOption(S.TabSystem)];
        _filter = Filters[0];
    }

    public override string Title => S.Debloat;
    public override string Icon => "\uE74D";
    public override string Group => "System";
    public string Subtitle => S.DebloatSubtitle;

    public IReadOnlyList<FilterOption> Filters { get; }
    /// <summary>
    /// A null value is ignored, so a tab is always chosen; a real change rebuilds the list and
    /// refreshes IsSystemTab.
    /// </summary>
    public FilterOption Filter { get => _filter; set { if (value != null && Set(ref _filter, value)) { Rebuild(); Raise(nameof(IsSystemTab)); } } }
    public string Search { get => _search; set { if (Set(ref _search, value ?? "")) Rebuild(); } }
    public bool IsSystemTab => _filter == Filters[2];

    public ObservableCollection<DebloatAppRow> Apps { get; } = [];
    public ObservableCollection<RemovedAppRow> Removed { get; } = [];

    /// <summary>
    /// Counts over _all, not Apps, so rows hidden by the tab or the search still count.
    /// </summary>
    public int SelectedCount => _all.Count(a => a.IsSelected);
    public string SelectedText => string.Format(CultureInfo.InvariantCulture, S.SelectedCount, SelectedCount);

    public ICommand SelectRecommendedCommand => field ??= new RelayCommand(() =>
    {
        // Adds the recommended rows to the current picks without clearing the others; protected
        // rows ignore the assignment.
        foreach (var row in _all.Where(a => a.App.Group == AppGroup.Recommended)) row.IsSelected = true;
    });

    public ICommand ClearSelectionCommand => field ??= new RelayCommand(() =>
    {
        foreach (var row in _all) row.IsSelected = false;
    }, () => SelectedCount > 0);

    /// <summary>
    /// Enabled only while at least one row is ticked; SelectionChanged makes WPF ask again.
    /// </summary>
    public ICommand ReviewCommand => field ??= new AsyncCommand(ReviewAndRemoveAsync, () => SelectedCount > 0);

    /// <summary>
    /// The restore task is not awaited; RestoreAsync reports its own result and reloads.
    /// </summary>
    public ICommand RestoreCommand => field ??= new RelayCommand(p => { if (p is RemovedAppRow r) _ = RestoreAsync(r); });

    internal void SelectionChanged()
    {
        Raise(nameof(SelectedCount));
        Raise(nameof(SelectedText));
        // Makes commands such as ClearSelection and Review evaluate their can-execute conditions
        // again.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Takes the app list from the shared scan instead of scanning again; only the removed history
    /// is read here.
    /// </summary>
    public void Accept(ScanResult result)
    {
        Fill(result.Apps, Service.Removed());
        MarkLoaded();
    }

    protected override async Task LoadAsync()
    {
        // Both reads run together on a worker thread, and Fill runs once both have finished.
        var (apps, removed) = await Task.Run(() => (Service.Scan(), Service.Removed()));
        Fill(apps, removed);
    }

    /// <summary>
    /// Created on first use and reused afterwards, built from the host's paths and journal.
    /// </summary>
    private DebloatService Service => field ??= new(App.Host.Paths, App.Host.Journal);

    private void Fill(IReadOnlyList<DebloatApp> apps, IReadOnlyList<RemovedApp> removed)
    {
        _all.Clear();
        _all.AddRange(apps.Select(a => new DebloatAppRow(this, a)));
        // Tab badge counts. Installed counts every unprotected app and System every protected one,
        // so these two together cover every row.
        Filters[0].Count = _all.Count(a => a.App.Group == AppGroup.Recommended);
        Filters[1].Count = _all.Count(a => !a.App.Protected);
        Filters[2].Count = _all.Count(a => a.App.Protected);
        Removed.Clear();
        // Newest removal first.
        foreach (var r in removed.OrderByDescending(r => r.RemovedAt)) Removed.Add(new RemovedAppRow(r));
        Rebuild();
        // A refill creates new rows with nothing ticked, so the count, the text and the commands
        // are refreshed.
        SelectionChanged();
    }

    private void Rebuild()
    {
        Apps.Clear();
        // Tab 0 keeps recommended apps, tab 1 all unprotected apps, and any other tab the
        // protected ones. An empty search then keeps everything; otherwise the name must contain
        // the text, ignoring case in the current culture. Example: "xbox" on tab 1 keeps each
        // unprotected app whose name contains Xbox.
        foreach (var row in _all.Where(a => ReferenceEquals(_filter, Filters[0]) ? a.App.Group == AppGroup.Recommended
                     : ReferenceEquals(_filter, Filters[1]) ? !a.App.Protected
                     : a.App.Protected)
                 .Where(a => _search.Length == 0 || a.Name.Contains(_search, StringComparison.CurrentCultureIgnoreCase)))
            Apps.Add(row);
    }

    private async Task ReviewAndRemoveAsync()
    {
        // The picks are copied before the dialog opens, so the dialog, the batch and the summary
        // all use the same fixed list.
        var picked = _all.Where(a => a.IsSelected).ToList();
        if (!await Shell.ConfirmAsync(string.Format(CultureInfo.InvariantCulture, S.ReviewTitle, picked.Count), S.ReviewBody,
                S.RemoveSelected, danger: true, details: [.. picked.Select(a => a.Name)])) return;

        // Each batch item is keyed by the package full name, the same key that Start and Complete
        // use below.
        var batch = new BatchViewModel(S.RemovingApps,
            picked.Select(a => new BatchItem(a.App.Package.FullName, a.Name) { RunningText = S.ItemRemoving }));
        await _main.RunBatchAsync(batch, async b =>
        {
            int removed = 0;
            // Removes one package at a time on a worker thread. A null error counts as a success;
            // a failure is recorded on its item and the loop goes on.
            foreach (var row in picked)
            {
                b.Start(row.App.Package.FullName);
                var error = await Task.Run(() => Service.Remove(row.App));
                if (error is null) removed++;
                b.Complete(row.App.Package.FullName, error is null, error);
            }
            var summary = string.Format(CultureInfo.InvariantCulture, S.RemovedApps, removed);
            b.Finish(summary);
            // Success only when every pick was removed; for example, 3 of 4 gives a warning that
            // still names all four.
            Shell.Report(removed == picked.Count ? ActivityLevel.Success : ActivityLevel.Warning, summary,
                picked.Select(a => a.Name));
        });
        // Reached only after a confirmed batch: tells the main view that the system changed, then
        // reloads the list and the history.
        _main.SystemChanged();
        await ReloadAsync();
    }

    private async Task RestoreAsync(RemovedAppRow row)
    {
        // Restore returns an error text, null on success, and a store target used to offer a
        // reinstall.
        var (error, store) = await Task.Run(() => Service.Restore(row.App));
        if (error is null)
            Shell.Report(ActivityLevel.Success, "Restored " + row.Name);
        else if (store is not null && await Shell.ConfirmAsync(string.Format(CultureInfo.InvariantCulture, S.RestoreFailed, row.Name),
                     error + " You can reinstall it from the Microsoft Store.", S.OpenInStore))
            Process.Start(new ProcessStartInfo(store) { UseShellExecute = true });
        else
            Shell.Report(ActivityLevel.Error, string.Format(CultureInfo.InvariantCulture, S.RestoreFailed, row.Name), [error]);
        // Runs on every path, failure included, so the removed list shows the current state.
        _main.SystemChanged();
        await ReloadAsync();
    }
}
