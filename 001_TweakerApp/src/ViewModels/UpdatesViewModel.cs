/*
 * Presents UpdateService state to the UI and drives its check, download and restart. Every display
 * property is computed from the service's current State on each read. The service's Changed event
 * is marshalled to the UI dispatcher, where Refresh raises change notifications for those
 * properties and requeries the commands. Restart stops the running runtime before the update is
 * applied. A background check runs once, shortly after start-up.
 */
using System.Globalization;
using System.Windows;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.App.Updates;
using Tweaker.Runtime;
using Tweaker.Runtime.Updates;

namespace Tweaker.App.ViewModels;

// Binds the update service to the UI.
public sealed class UpdatesViewModel : ObservableObject, IDisposable
{
    static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);

    readonly MainViewModel _main;
    readonly UpdateService _service;
    bool _autoCheck;

    public UpdatesViewModel(MainViewModel main, UpdateService service, bool autoCheck)
    {
        _main = main;
        _service = service;
        _autoCheck = autoCheck;
        // Changed may be raised off the UI thread. BeginInvoke queues Refresh onto the dispatcher,
        // and nothing runs once Application.Current is null.
        _service.Changed += _ =>
            Application.Current?.Dispatcher.BeginInvoke(new Action(Refresh));
    }

    UpdateState State => _service.State;

    public string CurrentVersion => AppVersion.Current;

    public string ChannelText => _service.Channel == UpdateChannel.Beta ? "Beta" : "Stable";

    public bool IsInstalled => State.Status != UpdateStatus.NotInstalled;

    public bool AutoCheck
    {
        get => _autoCheck;
        set
        {
            // An unchanged value writes nothing. A change saves a copy of the whole config with
            // only AutoCheckUpdates replaced.
            if (!Set(ref _autoCheck, value)) return;
            App.Host.SaveConfig(App.Host.Config with { AutoCheckUpdates = value });
        }
    }

    /// <summary>
    /// Statuses without an arm, such as one that has not been checked yet, read "Not checked yet".
    /// </summary>
    public string StatusText => State.Status switch
    {
        UpdateStatus.NotInstalled => "Updates work in the installed version",
        UpdateStatus.Checking => "Checking…",
        UpdateStatus.UpToDate => "Up to date",
        UpdateStatus.Available => Format("Version {0} available", State.LatestVersion),
        UpdateStatus.Downloading => Format("Downloading… {0}%", State.Progress),
        UpdateStatus.Ready or UpdateStatus.Pending => Format("Update ready — version {0}", State.LatestVersion),
        UpdateStatus.Unreachable => "Cannot reach update server",
        UpdateStatus.Failed => "Update failed",
        _ => "Not checked yet",
    };

    public StatusKind StatusKind => State.Status switch
    {
        UpdateStatus.UpToDate => StatusKind.Positive,
        UpdateStatus.Checking or UpdateStatus.Downloading or UpdateStatus.Available
            or UpdateStatus.Ready => StatusKind.Signal,
        UpdateStatus.Pending => StatusKind.Signal,
        UpdateStatus.Unreachable => StatusKind.Warning,
        UpdateStatus.Failed => StatusKind.Fault,
        _ => StatusKind.Off,
    };

    public string? Detail
    {
        get
        {
            // A service message takes precedence. The last-checked time shows only while UpToDate,
            // converted to local time and formatted as month, day and 24-hour time.
            if (State.Message != null) return State.Message;
            if (State.LastChecked is { } at && State.Status == UpdateStatus.UpToDate)
                return string.Format(CultureInfo.CurrentCulture, "Last checked {0:MMM d, HH:mm}",
                    at.ToLocalTime());
            return null;
        }
    }

    /// <summary>
    /// Progress counts 0–100 and the bar wants 0–1: 45 becomes 0.45.
    /// </summary>
    public double ProgressFraction => State.Progress / 100.0;

    public bool IsDownloading => State.Status == UpdateStatus.Downloading;

    /// <summary>
    /// No check is offered while the service is busy, or once an update is Ready and only needs a
    /// restart.
    /// </summary>
    public bool CanCheck => IsInstalled && !State.IsBusy && State.Status != UpdateStatus.Ready;

    /// <summary>
    /// A failure after a version became known lets the download be retried.
    /// </summary>
    public bool CanDownload => State.Status == UpdateStatus.Available
        || (State.Status == UpdateStatus.Failed && State.LatestVersion != null);

    public bool CanRestart => State.Status == UpdateStatus.Ready;

    // Shown above the page only when there is something worth interrupting for.
    public bool ShowNotice => State.Status is UpdateStatus.Available or UpdateStatus.Downloading
        or UpdateStatus.Ready or UpdateStatus.Pending;

    public string? NoticeText => State.Status switch
    {
        UpdateStatus.Available => Format("Update available — {0}", State.LatestVersion),
        UpdateStatus.Downloading => Format("Downloading… {0}%", State.Progress),
        UpdateStatus.Ready or UpdateStatus.Pending => Format("Update ready — {0}", State.LatestVersion),
        _ => null,
    };

    /// <summary>
    /// Download and restart cannot both apply, because one needs Available or Failed and the other
    /// Ready, so the order of the tests does not matter here.
    /// </summary>
    public string? NoticeActionText => CanDownload ? "Download" : CanRestart ? "Restart & Update" : null;

    /// <summary>
    /// Each command is created once, on first read, and kept in the property's backing field.
    /// </summary>
    public System.Windows.Input.ICommand NoticeCommand => field ??= new RelayCommand(() =>
    {
        if (CanRestart) RestartCommand.Execute(null);
        else if (CanDownload) DownloadCommand.Execute(null);
    });

    public System.Windows.Input.ICommand CheckCommand => field ??= new AsyncCommand(
        () => _service.CheckAsync(), () => CanCheck);

    public System.Windows.Input.ICommand DownloadCommand => field ??= new AsyncCommand(
        () => _service.DownloadAsync(), () => CanDownload);

    public System.Windows.Input.ICommand RestartCommand => field ??= new AsyncCommand(RestartAsync, () => CanRestart);

    async Task RestartAsync()
    {
        // The callback runs as part of the apply, stopping the runtime if it is running and
        // logging the target version. A non-null Message in the result means the apply failed, and
        // it is shown in a dialog.
        var result = await _service.ApplyAsync(async () =>
        {
            if (_main.Runtime.IsRunning) await _main.Runtime.StopAsync();
            App.Host.Log.Info("applying update " + State.LatestVersion);
        });
        if (result.Message is { } message)
            await Shell.InfoAsync("Update failed", message);
    }

    // One quiet background check a little after start-up.
    public async Task StartBackgroundCheckAsync()
    {
        // Skipped when auto-check is off, outside an installed build, or with an update already
        // Ready or an operation running, as they stand after the delay.
        await Task.Delay(StartupDelay);
        // State is read after the delay, so an operation started in the meantime suppresses this
        // check.
        if (!_autoCheck || !IsInstalled || State.Status == UpdateStatus.Ready || State.IsBusy) return;
        await _service.CheckAsync();
    }

    static string Format(string format, object value) =>
        string.Format(CultureInfo.CurrentCulture, format, value);

    void Refresh()
    {
        // Only these properties are re-announced. A new State-derived property has to be added
        // here, or the UI will keep its first value.
        foreach (var property in new[]
        {
            nameof(StatusText), nameof(StatusKind), nameof(Detail), nameof(ProgressFraction),
            nameof(IsDownloading), nameof(CanCheck), nameof(CanDownload), nameof(CanRestart),
            nameof(ShowNotice), nameof(NoticeText), nameof(NoticeActionText), nameof(IsInstalled),
        })
            Raise(property);
        // The commands' CanExecute reads the same State, so the UI re-asks them after each change.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The view-model owns the service and disposes it along with itself.
    /// </summary>
    public void Dispose() => _service.Dispose();
}
