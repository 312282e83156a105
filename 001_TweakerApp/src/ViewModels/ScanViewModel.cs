using System.Globalization;
using System.Windows.Input;

using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Core.Findings;
using Tweaker.Core.Knowledge;
using Tweaker.Core.Model;
using Tweaker.Core.Safety;
using Tweaker.Runtime.Scanning;

namespace Tweaker.App.ViewModels;

/// <summary>
/// Runs the full read-only scan and shows what it found.
///
/// The scan shows its progress on a strip at the top of the window and can be cancelled. When it finishes, the
/// result is handed to the main view model and the strip collapses; when it fails, the strip stays with the reason.
/// </summary>
public sealed class ScanViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public ScanViewModel(MainViewModel main)
    {
        _main = main;
        _phase = "";
        _checks = "";
        _step = "";
        _summary = "";
    }

    private bool _visible;

    /// <summary>The strip is on screen at all.</summary>
    public bool IsVisible
    {
        get => _visible;
        private set => Set(ref _visible, value);
    }

    private bool _shown;

    /// <summary>The strip is present and its width animates. Closing collapses instead of popping.</summary>
    public bool IsShown
    {
        get => _shown;
        private set => Set(ref _shown, value);
    }

    private ScanState _state;

    public ScanState State
    {
        get => _state;
        private set
        {
            Set(ref _state, value);
            Raise(nameof(IsRunning));
            Raise(nameof(IsComplete));
            Raise(nameof(IsFailed));
        }
    }

    public bool IsRunning => State == ScanState.Running;
    public bool IsComplete => State == ScanState.Complete;
    public bool IsFailed => State == ScanState.Failed;

    private double _fraction;

    public double Fraction
    {
        get => _fraction;
        private set
        {
            Set(ref _fraction, value);
            Raise(nameof(PercentText));
        }
    }

    public string PercentText => Percent.Of(Fraction);

    private string _phase;

    public string Phase
    {
        get => _phase;
        private set => Set(ref _phase, value);
    }

    private string? _phaseItems;

    public string? PhaseItems
    {
        get => _phaseItems;
        private set => Set(ref _phaseItems, value);
    }

    private string _checks;

    public string Checks
    {
        get => _checks;
        private set => Set(ref _checks, value);
    }

    private string _step;

    public string Step
    {
        get => _step;
        private set => Set(ref _step, value);
    }

    private string _summary;

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    private string? _error;

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    private string? _errorDetail;

    /// <summary>The full exception, kept behind a toggle.</summary>
    public string? ErrorDetail
    {
        get => _errorDetail;
        private set => Set(ref _errorDetail, value);
    }

    private bool _showDetail;

    public bool ShowDetail
    {
        get => _showDetail;
        private set => Set(ref _showDetail, value);
    }

    private CancellationTokenSource? _cts;

    public bool IsCancelling => _cts?.IsCancellationRequested ?? false;

    private ICommand? _cancelCommand;
    /// <summary>
    /// Cancel runs once per run: after the first request IsCancelling is true and the command turns
    /// itself off.
    /// </summary>
    public ICommand CancelCommand => _cancelCommand ??= new RelayCommand(() => { _cts?.Cancel(); Raise(nameof(IsCancelling)); }, () => IsRunning && !IsCancelling);
    private ICommand? _retryCommand;
    public ICommand RetryCommand => _retryCommand ??= new AsyncCommand(RunAsync, () => IsFailed);

    private ICommand? _detailCommand;
    public ICommand DetailCommand => _detailCommand ??= new RelayCommand(() => ShowDetail = !ShowDetail);

    private ICommand? _dismissCommand;
    public ICommand DismissCommand => _dismissCommand ??= new AsyncCommand(HideAsync, () => IsFailed);

    /// <summary>Live tests drive the failure path through the real UI instead of waiting for Windows to cooperate.</summary>
    public string? FailAt { get; set; }

    /// <summary>For UI tests only: how long each phase is held on screen. A scan takes microseconds, so a driven run could not otherwise be read or captured.</summary>
    public TimeSpan PhaseDelay { get; set; }

    /// <summary>
    /// Starts or restarts a scan. A second call while the strip is up and running returns at once,
    /// so a retry or a repeated menu click never runs two scans over the same strip.
    /// </summary>
    public async Task RunAsync()
    {
        if (IsVisible && IsRunning)
        {
            return;
        }

        // A fresh token source per run, so a cancel left over from an earlier run can never stop
        // this one.
        var run = _cts = new CancellationTokenSource();
        Raise(nameof(IsCancelling));

        State = ScanState.Running;
        Fraction = 0;
        Phase = "Scanning system";
        PhaseItems = null;
        Error = null;
        ErrorDetail = null;
        ShowDetail = false;
        IsVisible = true;
        IsShown = true;
        // The taskbar shows indeterminate progress until the first report arrives with a real
        // fraction.
        _main.Taskbar(0, indeterminate: true);

        var delay = PhaseDelay;
        // Progress is created on the calling thread, so reports raised inside Task.Run are posted
        // back to it and the bound properties change there.
        var progress = new Progress<ScanProgress>(p =>
        {
            Fraction = p.Fraction;
            Phase = p.Phase;
            PhaseItems = p.PhaseItems;
            Checks = string.Format(CultureInfo.InvariantCulture, "{0} of {1} checks completed", p.Completed, p.Total);
            // The phase index is clamped, so a final report past the last phase still reads as
            // "Step 3 of 3" and not "Step 4 of 3".
            Step = string.Format(CultureInfo.InvariantCulture, "Step {0} of {1}", Math.Min(p.PhaseIndex + 1, p.PhaseCount), p.PhaseCount);
            _main.Taskbar(p.Fraction);
        });

        var scan = new FullScan(App.Host) { FailAt = FailAt };

        // Taken before the scan starts so the main view model can tell whether something changed
        // while the scan ran.
        var generation = _main.ChangeGeneration;

        try
        {
            var token = _cts.Token;
            // The wrapper is used only when a delay is set; it sleeps on the scan's own thread,
            // which holds the scan back without blocking the UI.
            var result = await Task.Run(() => scan.Run(delay > TimeSpan.Zero ? new Slowed(progress, delay) : progress, token), token);

            Fraction = 1;
            State = ScanState.Complete;
            Phase = "Scan complete";
            PhaseItems = null;
            // Notes are left out of the finding count; one finding and one recommendation give "1
            // finding · 1 recommendation".
            Summary = string.Format(CultureInfo.InvariantCulture, "{0} · {1}",
                result.Findings.Count(f => f.Severity > Severity.Info) is 1 ? "1 finding" : $"{result.Findings.Count(f => f.Severity > Severity.Info)} findings",
                result.Recommendations is 1 ? "1 recommendation" : $"{result.Recommendations} recommendations");
            _main.Taskbar(null);

            await _main.ApplyScanAsync(result, generation);

            // The finished strip stays readable briefly before it collapses, unless a scan started
            // in the meantime owns it.
            await Task.Delay(700);
            if (_cts == run) await HideAsync();
        }
        catch (OperationCanceledException)
        {
            _main.Taskbar(null);
            // Cancelling does not count as a failure: the state is left as it was and the strip
            // closes.
            Shell.Report(ActivityLevel.Info, "Scan cancelled", new[] { "Results from the previous scan are still shown." }, true);
            await HideAsync();
        }
        catch (ScanFailedException e)
        {
            _main.Taskbar(Fraction, error: true);
            State = ScanState.Failed;
            Phase = "Scan interrupted";
            Error = e.Message;
            // The inner exception is shown when there is one, so the detail shows the real cause
            // and not only the wrapper.
            ErrorDetail = e.InnerException is { } inner ? inner.ToString() : e.ToString();
            App.Host.Log.Error("scan", e);
            Shell.Report(ActivityLevel.Error, "Scan interrupted", new[] { e.Message });
            // The retry and dismiss commands depend on IsFailed, so WPF is asked to query their
            // CanExecute again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// IsShown goes false first so the width collapses with its animation; the strip is removed
    /// only once that has had time to play.
    /// </summary>
    private async Task HideAsync()
    {
        IsShown = false;
        await Task.Delay(230);
        // A scan started during the animation has shown the strip again and keeps it.
        if (IsShown) return;
        IsVisible = false;
        _main.Taskbar(null);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Passes each report on, then blocks the reporting thread for the delay so a phase stays on
    /// screen.
    /// </summary>
    private sealed class Slowed : IProgress<ScanProgress>
    {
        private readonly IProgress<ScanProgress> _inner;
        private readonly TimeSpan _delay;

        public Slowed(IProgress<ScanProgress> inner, TimeSpan delay)
        {
            _inner = inner;
            _delay = delay;
        }

        public void Report(ScanProgress value)
        {
            _inner.Report(value);
            System.Threading.Thread.Sleep(_delay);
        }
    }
}
