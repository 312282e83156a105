/*
 * Lists the programs that start with Windows and lets the user switch each one on or off.
 * AutostartViewModel fills Items from a shared scan result in Accept, or from its own background
 * scan in LoadAsync. Each AutostartEntry is wrapped in an AutostartItem, which turns its hive,
 * location and catalogue category into display text. A toggle checks elevation, then asks for
 * confirmation on locked items, then applies one AutostartTweak through the engine off the UI
 * thread. Finally it re-scans so the item shows the state Windows actually reports.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Engine;
using Tweaker.Core.Knowledge;
using Tweaker.Core.Model;
using Tweaker.Runtime;
using Tweaker.Runtime.Scanning;
using Tweaker.Windows.Startup;

namespace Tweaker.App.ViewModels;

/// <summary>One option to start with Windows, explained in the same words the rest of the app uses.</summary>
public sealed class AutostartItem : ObservableObject
{
    public AutostartItem(AutostartEntry entry)
    {
        Entry = entry;
    }

    public AutostartEntry Entry { get; private set; }

    public string Name => Entry.Name;

    /// <summary>
    /// Empty parts are dropped before joining, so an entry with no Product under HKCU in the
    /// startup folder reads "Your account · Startup folder".
    /// </summary>
    public string Meta => string.Join(" · ", new[] { Entry.Product, Scope, Location }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>The program Windows starts.</summary>
    public string Command => Entry.Command;

    /// <summary>
    /// Any hive string other than exactly "HKLM" is shown as the user's own account.
    /// </summary>
    public string Scope => Entry.Hive == "HKLM" ? "All users" : "Your account";

    public string Location => Entry.Location switch
    {
        StartupLocation.LocalMachineWow => "Registry (32-bit)",
        StartupLocation.Folder => "Startup folder",
        _ => "Registry",
    };

    public string Assessment => Entry.Assessment;

    /// <summary>
    /// A short verdict from the knowledge catalogue, so a security component is visibly different from a vendor
    /// updater the moment the page comes up. Nothing here turns anything off; the control is there either way.
    /// </summary>
    public string Advice => Entry.Category switch
    {
        ProcessCategory.CloudConnection or ProcessCategory.UpdateService => "Can be off",
        ProcessCategory.SecurityEssential or ProcessCategory.AntiCheat => "Keep on",
        ProcessCategory.WindowsComponent => "",
        _ => "Your choice",
    };

    /// <summary>
    /// Pairs with Advice; WindowsComponent falls through to Neutral, matching its empty Advice
    /// text.
    /// </summary>
    public StatusKind AdviceKind => Entry.Category switch
    {
        ProcessCategory.CloudConnection or ProcessCategory.UpdateService => StatusKind.Signal,
        ProcessCategory.SecurityEssential or ProcessCategory.AntiCheat => StatusKind.Positive,
        _ => StatusKind.Neutral,
    };

    /// <summary>A security or anti-cheat component: turning it off needs an explicit confirmation.</summary>
    public bool Locked => Entry.Category is ProcessCategory.SecurityEssential or ProcessCategory.AntiCheat;

    public bool IsOn => Entry.Enabled;

    private bool _busy;

    public bool IsBusy
    {
        get => _busy;
        set => Set(ref _busy, value);
    }

    private bool _expanded;

    public bool IsExpanded
    {
        get => _expanded;
        set => Set(ref _expanded, value);
    }

    /// <summary>
    /// Only IsOn is re-raised. Calling it with the unchanged entry makes bound controls re-read the
    /// current state, so a switch the user flipped goes back when nothing was applied.
    /// </summary>
    public void Update(AutostartEntry e)
    {
        Entry = e;
        Raise(nameof(IsOn));
    }
}

/// <summary>
/// Programs that start with Windows, each listed with the knowledge catalogue's advice. Turning one off keeps the
/// entry, so it can be turned on again.
/// </summary>
public sealed class AutostartViewModel : PageViewModel, IScanConsumer
{
    public ObservableCollection<AutostartItem> Items { get; } = new();
    public string Summary { get; private set; } = "";

    public override string Title => "Startup";
    public override string Icon => "\uE7E8";
    public override string Group => "System";

    private ICommand? _toggleCommand;
    /// <summary>
    /// The toggle runs without being awaited, and clicks on an item that is busy applying are
    /// ignored.
    /// </summary>
    public ICommand ToggleCommand => _toggleCommand ??= new RelayCommand(p =>
    {
        if (p is AutostartItem item && !item.IsBusy)
        {
            _ = ToggleAsync(item);
        }
    });

    private ICommand? _expandCommand;
    public ICommand ExpandCommand => _expandCommand ??= new RelayCommand(p =>
    {
        if (p is AutostartItem item)
        {
            item.IsExpanded = !item.IsExpanded;
        }
    });

    public void Accept(ScanResult result)
    {
        Fill(result.Autostart);
        MarkLoaded();
    }

    protected override async Task LoadAsync()
    {
        // The scan runs on a worker thread, and Fill runs back on the caller's context after the
        // await.
        var entries = await Task.Run(() => new AutostartScanner(App.Host.Knowledge).Scan());
        Fill(entries);
    }

    private void Fill(IReadOnlyList<AutostartEntry> entries)
    {
        Items.Clear();
        // Entries that are on sort first, because descending order on a bool puts true before
        // false; ties sort by name, ignoring case.
        foreach (var entry in entries.OrderByDescending(e => e.Enabled).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Items.Add(new AutostartItem(entry));
        }

        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // With 10 items and 3 switched on, this reads "3 of 10 programs start with Windows…".
        Summary = $"{Items.Count(i => i.IsOn)} of {Items.Count} programs start with Windows. Turning one off works like Task Manager: the entry stays and can be turned on again.";
        Raise(nameof(Summary));
    }

    private async Task ToggleAsync(AutostartItem item)
    {
        // The target state is decided from the item's state when the user clicked.
        var enable = !item.IsOn;

        // Machine-wide entries live under HKLM and need elevation.
        if (item.Entry.Hive == "HKLM" && !App.Host.Elevated)
        {
            // Nothing is applied on this path, even if elevation succeeds; the item is only
            // re-raised so its switch shows the old state.
            await Shell.EnsureElevatedAsync();
            item.Update(item.Entry);
            return;
        }

        // Confirmation is asked only when turning a locked item off. If the user declines, locked
        // stays true and the request is dropped below.
        var locked = !enable && item.Locked;
        if (locked)
        {
            locked = !await Shell.ConfirmAsync(
                "Turn off " + item.Name,
                "This is a security or anti-cheat component. Without it, protection or some games stop working.",
                "Turn off anyway",
                danger: true);
        }

        if (locked)
        {
            item.Update(item.Entry);
            return;
        }

        item.IsBusy = true;
        try
        {
            var tweak = AutostartTweak.Create(item.Entry, enable);
            var (_, outcomes) = await Task.Run(() => App.Host.Engine.Apply(
                new[] { tweak },
                App.Host.LightFacts,
                new ApplyOptions { Label = tweak.Name }));
            await Task.Delay(250);

            // Single throws unless exactly one outcome comes back; that exception is caught below
            // and reported through Shell.Error.
            var outcome = outcomes.Single();
            // An entry already in the requested state counts as success.
            var ok = outcome.Kind is OutcomeKind.Applied or OutcomeKind.AlreadyCompliant;
            Shell.Report(
                ok ? ActivityLevel.Success : ActivityLevel.Warning,
                ok ? $"{item.Name} {(enable ? "starts" : "no longer starts")} with Windows" : $"Could not apply {item.Name}",
                outcome.Message is null ? null : new[] { outcome.Message },
                true);

            // Re-read the entry rather than assuming its new state.
            var fresh = (await Task.Run(() => new AutostartScanner(App.Host.Knowledge).Scan()))
                .FirstOrDefault(e => e.Key.Equals(item.Entry.Key, StringComparison.OrdinalIgnoreCase));
            // If the key is missing from the fresh scan, the item keeps its old entry and the
            // summary is left as it was.
            if (fresh is not null)
            {
                item.Update(fresh);
                UpdateSummary();
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Shell.Error(e);
        }
        finally
        {
            // Busy is cleared on success and on failure, so the item can be toggled again.
            item.IsBusy = false;
        }
    }
}
