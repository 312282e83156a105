using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;

using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;

namespace Tweaker.App.ViewModels;


/// <summary>
/// One row in the <see cref="BatchViewModel"/> list. Rendered through <see cref="StatusTag"/>
/// so the batch speaks the same indicator vocabulary as every other surface rather than a private one.
/// </summary>
public sealed class BatchItem : ObservableObject
{
    private BatchItemState _state;
    private string? _detail;

    public BatchItem(string key, string name)
    {
        Key = key;
        Name = name;
        // Defaults to "Applying"; a restore batch can override it through the init-only
        // RunningText.
        RunningText = "Applying";
    }

    /// <summary>Stable key so the host can report progress by identity rather than by position.</summary>
    public string Key { get; }

    public string Name { get; }

    public BatchItemState State
    {
        get => _state;
        set
        {
            // Kind and StateText are computed from State, so both are raised here for the binding
            // to refresh the indicator and its words together.
            Set(ref _state, value);
            Raise(nameof(Kind));
            Raise(nameof(StateText));
        }
    }

    /// <summary>The detail shown once the item settles, e.g. a failure reason. Null while pending.</summary>
    public string? Detail
    {
        get => _detail;
        set => Set(ref _detail, value);
    }

    /// <summary>Verb shown while the item is running, e.g. "Applying".</summary>
    public string RunningText { get; init; }

    public StatusKind Kind => State switch
    {
        BatchItemState.Running => StatusKind.Signal,
        BatchItemState.Done    => StatusKind.Positive,
        BatchItemState.Failed  => StatusKind.Fault,
        BatchItemState.Skipped => StatusKind.Warning,
        _ => StatusKind.Off,
    };

    public string StateText => State switch
    {
        BatchItemState.Running => RunningText,
        BatchItemState.Done    => "Completed",
        BatchItemState.Failed  => "Failed",
        BatchItemState.Skipped => "Skipped",
        _                      => "Pending",
    };
}

/// <summary>
/// A batch apply or restore in flight, shown as progress rather than as a chain of pop-ups.
/// </summary>
public sealed class BatchViewModel : ObservableObject
{
    private int _done;
    private bool _finished;
    private ICommand? _close;

    private readonly TaskCompletionSource _closed = new();

    public BatchViewModel(string title, IEnumerable<BatchItem> items)
    {
        Title = title;
        // Items are copied in once; the counter and fraction assume the list does not change
        // afterwards.
        foreach (BatchItem item in items) Items.Add(item);
    }

    public ObservableCollection<BatchItem> Items { get; } = [];

    public string Title { get; }

    /// <summary>Items that have settled either way; failure still counts as settled.</summary>
    public int Done
    {
        get => _done;
        private set
        {
            Set(ref _done, value);
            Raise(nameof(Fraction));
            Raise(nameof(Counter));
        }
    }

    /// <summary>Settled items as a fraction of the whole, for a determinate bar. An empty batch is
    /// treated as complete rather than as division by zero.</summary>
    public double Fraction => Items.Count == 0 ? 1 : (double)Done / Items.Count;

    /// <summary>
    /// Invariant culture keeps the digits consistent regardless of the user's locale, e.g. "3 of
    /// 7".
    /// </summary>
    public string Counter => string.Format(CultureInfo.InvariantCulture, "{0} of {1}", Done, Items.Count);

    /// <summary>True once every item has settled, which is what lets the window show its one way out.</summary>
    public bool Finished
    {
        get => _finished;
        private set => Set(ref _finished, value);
    }

    /// <summary>The overall outcome of the batch. Null until the batch has finished.</summary>
    public string? Outcome { get; private set; }

    /// <summary>
    /// Completes when the window closes.
    /// </summary>
    public Task Closed => _closed.Task;

    /// <summary>
    /// Created lazily and cached so the window always binds to the same command instance.
    /// </summary>
    public ICommand CloseCommand => _close ??= new RelayCommand(
        () => _closed.TrySetResult(),
        () => Finished);

    public BatchItem? Find(string key) => Items.FirstOrDefault(i => i.Key == key);

    /// <summary>Marks an item as in flight.</summary>
    public void Start(string key)
    {
        BatchItem? item = Find(key);
        // Unknown keys are ignored, so a host reporting an item not in the list changes nothing.
        if (item is not null) item.State = BatchItemState.Running;
    }

    /// <summary>
    /// Settles an item and credits the overall count. <paramref name="ok"/> false is a real failure;
    /// <paramref name="skipped"/> marks an item the host chose not to process, which the user should be
    /// able to tell apart from one that broke.
    /// </summary>
    public void Complete(string key, bool ok, string? detail = null, bool skipped = false)
    {
        BatchItem? item = Find(key);
        if (item is null) return;

        // Skipped wins over ok, so a host that passes skipped with ok false still shows a warning
        // rather than a failure.
        item.State = skipped ? BatchItemState.Skipped : ok ? BatchItemState.Done : BatchItemState.Failed;
        item.Detail = detail;
        // Recounted from every item's state rather than incremented, so settling the same key
        // twice or re-settling an item never credits it more than once.
        Done = Items.Count(x => x.State is BatchItemState.Done or BatchItemState.Failed or BatchItemState.Skipped);
    }

    /// <summary>
    /// Says the batch is settled and releases the window's button.
    /// </summary>
    public void Finish(string outcome)
    {
        // Outcome is set and raised before Finished flips, so anything reacting to Finished
        // already sees the outcome.
        Outcome = outcome;
        Raise(nameof(Outcome));
        Finished = true;
        // The close command's can-execute reads Finished, and WPF only asks again when requery is
        // suggested; without this the button can stay disabled after the batch ends.
        CommandManager.InvalidateRequerySuggested();
    }
}
