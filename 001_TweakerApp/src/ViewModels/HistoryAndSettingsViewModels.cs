/*
 * Backs two pages. The history page merges change snapshots and removed apps into a timeline
 * grouped by day, and shows the tail of the operation journal next to it. It can undo a single
 * event or every active change. The settings page splits the tweak catalog into optimizations and
 * researched entries, and exposes the sibling view models owned by the main view model. Each
 * LoadAsync reads App.Host data and then refills its observable collections. Undo paths check for
 * elevation, run the engine on a worker thread and report through Shell. They then notify the main
 * view model and reload both the customize page and history.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.App.Updates;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;
using Tweaker.Core.Safety;
using Tweaker.Runtime.Apps;
using System.Windows.Input;

namespace Tweaker.App.ViewModels;

public sealed class HistoryViewModel : PageViewModel, IStalePage
{
    private readonly MainViewModel _main;
    public HistoryViewModel(MainViewModel main)
    {
        _main=main;
        Days = new ObservableCollection<TimelineDay>();
        Journal = new ObservableCollection<JournalRow>();
    }

    public override string Title=>"History";
    /// <summary>
    /// Shows the active change count as invariant-culture digits; null hides the badge when there
    /// are no active changes.
    /// </summary>
    public override string? Badge => _main.ActiveChanges > 0 ? _main.ActiveChanges.ToString(CultureInfo.InvariantCulture) : null;
    public override string Icon=>"\uE81C";
    public override string Group=>"Measure";
    public bool Stale { get; set; }

    public ObservableCollection<TimelineDay> Days { get; }
    public ObservableCollection<JournalRow> Journal { get; }
    public bool HasEvents=>Days.Count>0;
    public bool HasActive=>_main.ActiveChanges>0;

    /// <summary>
    /// The can-execute check admits only a TimelineEvent with CanUndo set, which is what makes the
    /// unchecked cast in the execute delegate hold.
    /// </summary>
    public ICommand UndoCommand =>field ??= new AsyncCommand(p=>UndoEventAsync((TimelineEvent)p),p=>p is TimelineEvent t && t.CanUndo);
    public ICommand ExpandCommand =>field ??= new RelayCommand(p=>{if(p is TimelineEvent t)t.IsExpanded=!t.IsExpanded;});
    public ICommand UndoAllCommand=>field ??= new AsyncCommand(UndoAllAsync,()=>HasActive);

    protected override async Task LoadAsync()
    {
        var host = App.Host;
        // All three reads run in one Task.Run to keep store and journal I/O off the UI thread.
        // Snapshots are ordered newest first and capped at 120; the journal read is capped at 120
        // entries.
        var debloat = new DebloatService(host.Paths,host.Journal);
        (List<Snapshot> snaps,IReadOnlyList<RemovedApp> removed,IReadOnlyList<JournalEntry> journal)=
            await Task.Run(()=>(host.Snapshots.All().OrderByDescending(s=>s.CreatedAt).Take(120).ToList(),debloat.Removed(),host.Journal.ReadTail(120)));

        var events = new List<TimelineEvent>();
        foreach(var snapshot in snaps)
        {
            // Without a label, the title joins the distinct catalog names of the entries, falling
            // back to raw ids. Entries for tweaks a, a and b therefore give "A, B". The icon
            // depends only on the first entry's id prefix. An event stays undoable until the
            // snapshot is fully reverted.
            events.Add(new TimelineEvent(snapshot.Id,snapshot.CreatedAt,
                snapshot.Label??string.Join(", ",snapshot.Entries.Select(e=>host.Catalog.Find(e.TweakId)?.Name??e.TweakId).Distinct()),
                snapshot.Entries.FirstOrDefault()?.TweakId is {} id
                    ? id.StartsWith("customize.",StringComparison.Ordinal) ? "\uE771" : id.StartsWith("autostart:",StringComparison.Ordinal) ? "\uE7E8" : "\uE945"
                    : "\uE945",
                !snapshot.FullyReverted,
                snapshot.Entries.Select(e=>new TimelineChange(e.Description,TweakText.Pretty(e.Before,e.Action),TweakText.Pretty(e.After,e.Action))).ToList()));
        }
        // Removed apps get ids prefixed "app:" and no change rows. The trailing true and app
        // arguments are what UndoEventAsync later checks through IsApp and App. Such an event
        // stays undoable until the app is restored.
        foreach(var app in removed) events.Add(new TimelineEvent("app:"+app.Name,app.RemovedAt,
            "Removed "+app.DisplayName,"\uE74D",!app.Restored,[],true,app));

        Days.Clear();
        // Sorting before grouping keeps days newest first, because GroupBy keeps first-seen order.
        // It also keeps events descending within a day. Days are keyed on local dates, so a UTC
        // timestamp near midnight can fall on a different day.
        foreach(var group in events.OrderByDescending(e=>e.At).GroupBy(e=>e.At.ToLocalTime().Date))
            Days.Add(new TimelineDay(DayTitle(group.Key),group.ToList()));

        Journal.Clear();
        // Rows appear in the reverse of the order ReadTail returns. The detail text is the tweak
        // id plus the action, or the message when the action is null; Trim drops the stray space
        // left by a null id.
        foreach(var entry in journal.AsEnumerable().Reverse())
            Journal.Add(new JournalRow(entry.Timestamp.ToLocalTime().ToString("MMM d, HH:mm:ss",CultureInfo.InvariantCulture),
                Operation(entry.Operation),(entry.TweakId+" "+(entry.Action??entry.Message)).Trim(),entry.Success));
        // Both properties are computed, so collection changes alone do not notify the view about
        // them.
        Raise(nameof(HasEvents)); Raise(nameof(HasActive));
    }

    /// <summary>
    /// Group keys are local dates, so comparing them with DateTime.Today matches. Older days get
    /// English weekday and month names through the invariant culture.
    /// </summary>
    private static string DayTitle(DateTime d)=>d==DateTime.Today?"Today":d==DateTime.Today.AddDays(-1)?"Yesterday":d.ToString("dddd, MMMM d",CultureInfo.InvariantCulture);

    /// <summary>
    /// Unknown operation codes are shown exactly as stored.
    /// </summary>
    private static string Operation(string op)=>op switch
    {
        "apply"=>"Applied","undo"=>"Undone","skip"=>"Skipped","rollback"=>"Rolled back","conflict"=>"Conflict","error"=>"Error",
        "app-remove"=>"App removed","app-restore"=>"App restored","memory-trim"=>"Memory trimmed","clean-temp"=>"Temp files cleaned",
        "experiment-new"=>"Experiment created","runtime-begin"=>"Game session started","runtime-end"=>"Game session ended",
        "runtime-recover"=>"Session recovered",
        _=>op
    };

    private async Task UndoEventAsync(TimelineEvent e)
    {
        // App events bypass the engine entirely. A failed restore that came back with a store URI
        // offers to open it through the shell. Without a URI, or if the user declines, an error is
        // reported instead. Either way the page reloads.
        if(e.IsApp && e.App is {} app)
        {
            var result = await Task.Run(()=>new DebloatService(App.Host.Paths,App.Host.Journal).Restore(app));
            var error = result.Error; var store = result.StoreUri;
            if(error is null)
                Shell.Report(ActivityLevel.Success, "Restored " + app.DisplayName);
            else
            {
                bool openStore = store is not null
                    && await Shell.ConfirmAsync(string.Format(CultureInfo.InvariantCulture, "Could not restore {0}", app.DisplayName), error + " You can reinstall it from the Microsoft Store.",
                        "Open in Store", danger: false);
                if (openStore) Process.Start(new ProcessStartInfo(store!) { UseShellExecute = true });
                else Shell.Report(ActivityLevel.Error, string.Format(CultureInfo.InvariantCulture, "Could not restore {0}", app.DisplayName), [error]);
            }
            await ReloadAsync(); return;
        }

        // The admin check is scoped to this snapshot id. If elevation is refused, nothing is
        // undone.
        bool needsAdmin = await Task.Run(()=>App.Host.Engine.UndoRequiresAdmin(null,e.Id));
        if(needsAdmin && !await Shell.EnsureElevatedAsync("Undoing this change requires administrator privileges."))
            return;

        await RunUndoAsync(()=>App.Host.Engine.UndoSnapshot(e.Id),e.Title);
    }

    private async Task UndoAllAsync()
    {
        // Elevation is settled before the confirmation dialog; declining either one leaves every
        // change in place.
        bool needsAdmin = await Task.Run(()=>App.Host.Engine.UndoRequiresAdmin());
        if(needsAdmin && !await Shell.EnsureElevatedAsync("Undoing this change requires administrator privileges."))
            return;
        if(!await Shell.ConfirmAsync("Restore system state","Every change MITAREL Tweaker made is set back to its original value.",
            "Restore everything"))
            return;
        await RunUndoAsync(()=>App.Host.Engine.UndoAll(),"Restore system state");
    }

    /// <summary>
    /// Conflicts, safety refusals and failures count as notes. Any note turns the report into a
    /// warning and also opens a dialog listing them. Every recorded change is formatted as
    /// "Description: before → after". Progress is cleared in finally, but exceptions from the undo
    /// still propagate. The follow-up reloads run only after a successful call.
    /// </summary>
    private async Task RunUndoAsync(Func<IReadOnlyList<TweakOutcome>> undo,string title)
    {
        Shell.Progress(title);
        try
        {
            var result=await Task.Run(undo);
            var notes=result.Where(o=>o.Kind is OutcomeKind.Conflict or OutcomeKind.RefusedForSafety or OutcomeKind.Failed).ToList();
            var actions = result.SelectMany(o => o.Changes.Select(c => $"{c.Description}: {TweakText.Pretty(c.Before, null)} → {TweakText.Pretty(c.After, null)}")).ToList();
            if(notes.Count>0)
            {
                Shell.Report(ActivityLevel.Warning, title + ": incomplete", notes.Select(o=>o.TweakId+": "+o.Message).Concat(actions));
                await Shell.InfoAsync("Not everything was undone",
                    "Some values were changed elsewhere after Tweaker set them, or could not be written.",
                    notes.Select(o=>o.TweakId+": "+o.Message).ToList());
            }
            else Shell.Report(ActivityLevel.Success, string.Format(CultureInfo.InvariantCulture, "Undid {0}", title), actions);
            _main.SystemChanged();
            await _main.Customize.ReloadAsync();
            await ReloadAsync();
        }
        finally
        {
            Shell.Progress (null);
        }
    }
}

/// <summary>
/// Kind maps Rejected to Off, DoNotUse to Fault and every other confidence to Warning. Reason
/// prefers the rejection reason over the effect summary.
/// </summary>
public sealed class ResearchItem(TweakDefinition t) : ObservableObject
{
    private bool _expanded;
    public TweakDefinition Tweak { get; } = t;
    public string Name => Tweak.Name;
    public string Verdict => TweakText.Evidence(Tweak.Confidence);
    public string Reason => Tweak.RejectionReason??Tweak.Effect.Summary;
    public StatusKind Kind => Tweak.Confidence is Confidence.Rejected ? StatusKind.Off
        : Tweak.Confidence is Confidence.DoNotUse ? StatusKind.Fault : StatusKind.Warning;
    public IReadOnlyList<SourceRef> Sources => Tweak.Sources;
    public bool IsExpanded { get => _expanded; set => Set(ref _expanded,value); }
}

public sealed class SettingsViewModel : PageViewModel
{
    private readonly MainViewModel _main;
    public SettingsViewModel(MainViewModel main)
    {
        _main=main;
        Tabs=[new FilterOption("General"),new FilterOption("Research")];
        CatalogInfo="";
        Research=new ObservableCollection<ResearchItem>();
    }

    public override string Title=>"Settings";
    public override string Icon=>"\uE713";
    public override string Group=>"App";

    public IReadOnlyList<FilterOption> Tabs { get; }
    private FilterOption? _tab;
    /// <summary>
    /// The getter falls back to the first tab. The setter ignores null and raises IsResearch only
    /// when Set reports an actual change.
    /// </summary>
    public FilterOption Tab { get => _tab??=Tabs[0]; set { if(value is not null && Set(ref _tab,value)) Raise(nameof(IsResearch)); } }
    public bool IsResearch=>Tab==Tabs[1];

    public RuntimeViewModel Runtime => _main.Runtime;
    public BenchmarkViewModel Benchmark => _main.Benchmark;
    public string DataFolder=>App.Host.Paths.Root;
    public string Version=>AppVersion.Current;
    public UpdatesViewModel Updates => _main.Updates;
    public LegalViewModel Legal => _main.Legal;
    public string CatalogInfo { get; private set; }
    public ObservableCollection<ResearchItem> Research { get; }

    /// <summary>
    /// Explorer is launched from the Windows directory by full path. ArgumentList passes the data
    /// folder as one argument, so spaces in it survive.
    /// </summary>
    public ICommand OpenFolderCommand => field ??= new RelayCommand(()=>Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe")){ArgumentList={DataFolder}}));
    public ICommand ExpandCommand=>field ??= new RelayCommand(p=>{if(p is ResearchItem r)r.IsExpanded=!r.IsExpanded;});
    /// <summary>
    /// Only absolute https URLs are opened; anything else is silently ignored.
    /// </summary>
    public ICommand OpenSourceCommand=>field ??= new RelayCommand(p=>{
        if(p is SourceRef s && Uri.TryCreate(s.Url,UriKind.Absolute,out var u) && u.Scheme==Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true });
    });

    protected override async Task LoadAsync()
    {
        var all = App.Host.Catalog.All;
        // The same predicate splits the catalog for the summary text, the tab count and the list.
        // For example, 10 entries with 7 applicable, 1 Windows-managed and 2 neither give "8
        // optimizations and 2 …" and a Research count of 2.
        CatalogInfo = $"{all.Count(t=>t.IsApplicableKind||t.IsWindowsManaged)} optimizations and {all.Count(t=>!t.IsApplicableKind&&!t.IsWindowsManaged)} researched and rejected entries";
        Raise(nameof(CatalogInfo));
        Tabs[1].Count=all.Count(t=>!t.IsApplicableKind&&!t.IsWindowsManaged);
        Research.Clear();
        // Research items are sorted by the Confidence enum's order, then by name.
        foreach(var t in all.Where(t=>!t.IsApplicableKind&&!t.IsWindowsManaged).OrderBy(t=>t.Confidence).ThenBy(t=>t.Name))
            Research.Add(new ResearchItem(t));
        await _main.Benchmark.EnsureLoadedAsync();
    }
}

/// <summary>
/// A positional record, so rows with equal values compare equal and are immutable once built.
/// </summary>
public sealed record ActionRow(string Description,string Current,string Target,bool AtTarget,bool Admin,string? Error);
