using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using Tweaker.App.Controls;
using Tweaker.App.Infrastructure;
using Tweaker.Runtime.Scanning;

namespace Tweaker.App.ViewModels;

// top level view model. Owns the pages, shared status feedback, current scan
// result and the restart policy. Through Shell hooks it adapts every page's
// status, progress and activity reports into the activity log, toasts and the
// dialog host so pages keep calling static Shell methods.
public sealed class MainViewModel : ObservableObject
{
  // command line flag relaunch as admin uses to reopen on current page
  const string OpenPageFlag = "--open-page";

  // page that should be open on next start - null is default (overview)
  static int? OpenPageArgument()
  {
    string[] args = Environment.GetCommandLineArgs();
    int index = Array.IndexOf(args, OpenPageFlag);
    // The flag only counts when a value follows it; NumberStyles.None rejects signs, spaces and
    // separators, so "-1" or " 2" yield null rather than a page.
    return index >= 0 && index + 1 < args.Length
      && int.TryParse(args[index + 1],
          System.Globalization.NumberStyles.None,
          System.Globalization.CultureInfo.InvariantCulture,
          out int page)
        ? page
        : null;
  }

  // quotes argument so that current page detection cannot be disturbed
  // when install location contains spaces
  static string QuoteArgument(string a) => a.Length > 0 && a.IndexOfAny([' ', '\t', '"']) < 0
    ? a
    : "\"" + a.Replace("\"", "\\\"") + "\"";

  public MainViewModel()
  {
    Overview = new OverviewViewModel(this);
    Tweaks = new TweaksViewModel(this);
    Customize = new CustomizeViewModel(this);
    Debloat = new DebloatViewModel(this);
    Benchmark = new BenchmarkViewModel(this);
    Runtime = new RuntimeViewModel(this);
    Autostart = new AutostartViewModel();
    Memory = new MemoryViewModel();
    History = new HistoryViewModel(this);
    Settings = new SettingsViewModel(this);
    Hardware = new HardwareViewModel(this);
    Games = new GamesViewModel(this);
    var client = Tweaker.Runtime.Account.AuthService.CreateHttpClient(null);
    var log = App.Host.Log;
    Account = new AccountViewModel(new Tweaker.Runtime.Account.AccountService(
      new Tweaker.Runtime.Account.AuthService(client,
        new Tweaker.Runtime.Account.SecureSessionStore(App.Host.Paths.AccountSession, log),
        new Tweaker.Runtime.Account.SystemBrowser(), log, Tweaker.Runtime.Account.AccountConfig.CallbackPort, null),
      new Tweaker.Runtime.Account.SupabaseLicenseService(client),
      new Tweaker.Runtime.Account.DeviceIdentityService(),
      new Tweaker.Runtime.Account.LicenseStateStore(App.Host.Paths.LicenseState, log),
      new Tweaker.Runtime.Account.EntitlementTokenVerifier(
        Tweaker.Runtime.Account.AccountConfig.EntitlementVerifyPublicKey),
      log, null));
    var cfg = App.Host.Config;
    var chosen = cfg.UpdateChannel == "beta"
      ? Tweaker.Runtime.Updates.UpdateChannel.Beta
      : Tweaker.Runtime.Updates.UpdateChannel.Stable;
    Updates = new UpdatesViewModel(this,
      new Tweaker.Runtime.Updates.UpdateService(
        new Tweaker.App.Updates.VelopackUpdateBackend(
          Tweaker.App.Updates.AppVersion.UpdateSource, chosen),
        App.Host.Log, chosen),
      cfg.AutoCheckUpdates);
    Scan = new ScanViewModel(this);

    Pages =
    [
      Overview, Games, Tweaks, Customize, Debloat, Hardware, Runtime, Autostart,
      Memory, Benchmark, History, Settings
    ];
    NavigationView = CollectionViewSource.GetDefaultView(Pages);
    NavigationView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
    // A page index outside 0..Pages.Count-1, or no usable flag, falls back to the overview, so a
    // stale or edited argument cannot select a missing page.
    _selected = OpenPageArgument() is int page && page >= 0 && page < Pages.Count
      ? Pages[page]
      : Overview;
    // As the SelectedPage setter does, so a Hardware page opened here samples too.
    Hardware.IsVisible = ReferenceEquals(_selected, Hardware);

    Shell.StatusSink = s => Status = s;
    Shell.ProgressSink = (text, p) => { Activity = text; ActivityProgress = p; };
    Shell.ActivitySink = e =>
    {
      // Newest entries go first and the log is capped at 80, dropping the oldest from the end.
      Activities.Insert(0, e);
      while (Activities.Count > 80) Activities.RemoveAt(Activities.Count - 1);
    };
    Shell.ToastSink = ShowToast;
    Shell.DialogSink = ShowDialogAsync;

    RestartElevatedCommand = new AsyncCommand(RestartElevatedAsync);
    Shell.RestartElevatedSink = () => RestartElevatedCommand.Execute(null);
    ToggleActivityCommand = new RelayCommand(() => ShowActivity = !ShowActivity);
    NavigateCommand = new RelayCommand(p =>
    {
      if (p is PageViewModel page) Navigate(page);
    });
    // Scanning is disabled while a scan is shown or the tweaks page is applying changes.
    ScanCommand = new AsyncCommand(() => Scan.RunAsync(), () => !Scan.IsVisible && !Tweaks.IsChanging);
    DismissToastCommand = new RelayCommand(p =>
    {
      if (p is ToastViewModel toast) Toasts.Remove(toast);
    });
    _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
    _clock.Tick += (_, _) => RefreshShellState();

    // shell clock, runtime and the first scan only start once the license
    // has been granted
    Account.PropertyChanged += (_, e) =>
    {
      if (e.PropertyName == nameof(AccountViewModel.IsUnlocked)) OnLicenseChanged();
    };
  }

  public bool IsUnlocked => _unlocked;

  // first unlock starts the shell clock, the runtime (when enabled) and a scan;
  // losing the license closes the account panel and stops a running runtime
  void OnLicenseChanged()
  {
    if (Account.IsUnlocked == _unlocked) return;
    _unlocked = Account.IsUnlocked;
    Raise(nameof(IsUnlocked));
    if (_unlocked)
    {
      // A later relock and unlock only updates IsUnlocked; the clock, runtime start and first scan
      // run once per process.
      if (_initialized) return;
      _initialized = true;
      _clock.Start();
      RefreshShellState();
      if (App.Host.Config.RuntimeEnabled) Runtime.StartAsync();
      // The first scan is queued at ApplicationIdle so the unlocked window can render before
      // scanning begins.
      Application.Current.Dispatcher.BeginInvoke(new Func<Task>(() => Scan.RunAsync()),
        DispatcherPriority.ApplicationIdle);
      return;
    }
    Account.IsOpen = false;
    ShowActivity = false;
    // The stop task is not awaited; the license loss handler returns while the runtime winds down.
    if (Runtime.IsRunning) Runtime.StopAsync();
  }

  public ObservableCollection<PageViewModel> Pages { get; }
  public ICollectionView NavigationView { get; }
  public ObservableCollection<ActivityEntry> Activities { get; } = [];
  public ObservableCollection<ToastViewModel> Toasts { get; } = [];

  public OverviewViewModel Overview { get; }
  public TweaksViewModel Tweaks { get; }
  public CustomizeViewModel Customize { get; }
  public DebloatViewModel Debloat { get; }
  public BenchmarkViewModel Benchmark { get; }
  public RuntimeViewModel Runtime { get; }
  public AutostartViewModel Autostart { get; }
  public MemoryViewModel Memory { get; }
  public HistoryViewModel History { get; }
  public HardwareViewModel Hardware { get; }
  public GamesViewModel Games { get; }
  public SettingsViewModel Settings { get; }
  public AccountViewModel Account { get; }

  public UpdatesViewModel Updates { get; }
  public ScanViewModel Scan { get; }
  public ScanResult? LastScan { get; private set; }
  public bool IsElevated => App.Host.Elevated;
  public string RightsText => IsElevated ? "Administrator" : "Standard user";
  public StatusKind RightsKind => IsElevated ? StatusKind.Positive : StatusKind.Warning;

  // single visible release identity, read from AppVersion
  public string Version => Tweaker.App.Updates.AppVersion.Current;
  public LegalViewModel Legal { get; } = new(new Tweaker.Runtime.Legal.AgreementStore(
    App.Host.Paths.AgreementAcceptance));

  string _status = "Ready";
  public string Status { get => _status; set => Set(ref _status, value); }
  string? _activity;
  public string? Activity
  {
    get => _activity;
    private set { Set(ref _activity, value); Raise(nameof(IsActive)); }
  }
  double? _activityProgress;
  public double? ActivityProgress
  {
    get => _activityProgress;
    private set
    {
      Set(ref _activityProgress, value);
      Raise(nameof(IsIndeterminate));
      Raise(nameof(ProgressValue));
    }
  }
  public bool IsActive => Activity is not null;
  public bool IsIndeterminate => IsActive && ActivityProgress is null;
  public double ProgressValue => ActivityProgress ?? 0;
  bool _showActivity;
  public bool ShowActivity { get => _showActivity; set => Set(ref _showActivity, value); }
  DialogViewModel? _dialog;
  public DialogViewModel? Dialog { get => _dialog; private set => Set(ref _dialog, value); }
  BatchViewModel? _batch;
  public BatchViewModel? Batch { get => _batch; private set => Set(ref _batch, value); }

  int _activeChanges;
  public int ActiveChanges { get => _activeChanges; private set => Set(ref _activeChanges, value); }
  bool _rebootPending;
  public bool RebootPending { get => _rebootPending; private set => Set(ref _rebootPending, value); }
  public string LastScanText => LastScan is { } s ? Relative(s.FinishedAt) : "Not yet";

  public string RuntimeValue => Runtime.IsResponsive ? "On" : "Not responding";
  public StatusKind RuntimeKind => Runtime.IsResponsive ? StatusKind.Signal : StatusKind.Fault;
  public bool RuntimeHealthy => Runtime.IsResponsive;
  public bool RuntimeActive => Runtime.IsRunning;

  // windows taskbar progress over current page work
  public TaskbarItemProgressState TaskbarState { get => _taskbarState; private set => Set(ref _taskbarState, value); }
  public double TaskbarValue { get => _taskbarValue; private set => Set(ref _taskbarValue, value); }
  TaskbarItemProgressState _taskbarState;
  double _taskbarValue;
  readonly DispatcherTimer _clock;
  bool _unlocked, _initialized;

  // runtime tile and sidebar runtime state change together; the overview and
  // games pages are told as well
  public void RuntimeStateChanged()
  {
    Raise(nameof(RuntimeValue));
    Raise(nameof(RuntimeKind));
    Raise(nameof(RuntimeActive));
    Raise(nameof(RuntimeHealthy));
    Overview.RaiseState();
    Games.RuntimeChanged();
  }

  public PageViewModel SelectedPage
  {
    get => _selected;
    set
    {
      // Set returns false when the page is already selected, so reselecting the same page neither
      // reloads it nor touches hardware sampling.
      if (value is null || !Set(ref _selected, value)) return;
      // the hardware page only samples while it is visible
      Hardware.IsVisible = ReferenceEquals(value, Hardware);
      // The load is fire and forget; LoadSafe catches its own errors so nothing escapes to the
      // setter.
      _ = LoadSafe(value);
    }
  }
  PageViewModel _selected;

  public ICommand RestartElevatedCommand { get; }

  // confirm when the runtime is on, then relaunch elevated with the runas verb
  // on this executable; declining keeps the running instance
  async Task RestartElevatedAsync()
  {
    if (IsElevated) return;
    if (Runtime.IsRunning
      && !await Shell.ConfirmAsync("Restart as administrator",
        "The runtime optimizer is on. Restarting restores every process change made in this session.",
        "Restart as administrator", default)) return;

    // restores current page on the elevated instance, since page selection
    // is not part of saved settings; quoted so an install path containing
    // spaces cannot shift current page argument and start on the overview.
    // executable path may be null, which is reported instead of starting
    var exe = Environment.ProcessPath;
    if (exe is null) { Shell.Report(ActivityLevel.Error, "Restart as administrator was cancelled",
      new[] { "The path of MITAREL Tweaker could not be determined." }, true); return; }
    try
    {
      var start = new System.Diagnostics.ProcessStartInfo(exe)
      {
        UseShellExecute = true,
        Verb = "runas",
        WorkingDirectory = Path.GetDirectoryName(exe)
      };
      // an earlier page argument is replaced rather than repeated
      var arguments = Environment.GetCommandLineArgs().Skip(1).ToList();
      int flag = arguments.IndexOf(OpenPageFlag);
      // Math.Min keeps RemoveRange inside the list when the flag is the last argument and has no
      // value after it; otherwise it removes the flag and its value.
      if (flag >= 0) arguments.RemoveRange(flag, Math.Min(2, arguments.Count - flag));
      // The index is taken from the live page order, so Pages and the order OpenPageArgument
      // indexes into must stay the same across both instances.
      arguments.AddRange([OpenPageFlag, Pages.IndexOf(SelectedPage).ToString(
        System.Globalization.CultureInfo.InvariantCulture)]);
      start.Arguments = string.Join(" ", arguments.Select(QuoteArgument));
      App.Host.Log.Info("restart as administrator: " + exe);
      using var relaunch = System.Diagnostics.Process.Start(start);
    }
    catch (System.ComponentModel.Win32Exception ex)
    {
      // decline leaves this instance untouched; it was never stopped
      Shell.Report(ActivityLevel.Warning, "Restart as administrator was cancelled",
        ex.NativeErrorCode == 1223 ? null : [ex.Message], true);
      return;
    }

    // only after the elevated instance has been launched is a live runtime
    // host stopped and this instance closed through its own window close
    if (Runtime.IsRunning) await Runtime.StopAsync();
    if (Application.Current.MainWindow is MainWindow window) window.CloseWithoutAsking();
    else Application.Current.Shutdown();
  }

  // Windows restart goes through the same restart modal as closing, so a
  // decline leaves everything as it is; a running runtime is stopped before
  // the reboot
  public ICommand RestartWindowsCommand
    => _restartWindows ??= new AsyncCommand(async () =>
    {
      if (await AskRestartAsync(closing: false) is DialogChoice.Confirm)
        await RestartWindowsAsync();
    });
  ICommand? _restartWindows;

  public ICommand ToggleActivityCommand { get; }
  public ICommand NavigateCommand { get; }
  public ICommand ScanCommand { get; }

  public ICommand ReportBugCommand => _reportBug
    ??= new RelayCommand(() => OpenSupport(new Tweaker.Runtime.Account.SystemBrowser(), App.Host.Log));
  ICommand? _reportBug;

  // opens the support server. Browser launch throws when nothing can take a
  // web address, so this is reported rather than left to die on the dispatcher
  // - which would end the application instead of showing an outcome
  internal static bool OpenSupport(Tweaker.Runtime.Account.IBrowserLauncher browser, Tweaker.Core.Logging.ILog log)
  {
    try { browser.Open(new Uri("https://support.example/")); return true; }
    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
      or FileNotFoundException or UriFormatException)
    {
      log.Warn("support page could not be opened", ex);
      Shell.Report(ActivityLevel.Warning, "Could not open the support page.", null, true);
      return false;
    }
  }
  public ICommand DismissToastCommand { get; }

  public void Navigate(PageViewModel page) => SelectedPage = page;

  // a change to the system starts a new generation and marks the scan backed
  // pages stale
  public void SystemChanged()
  {
    ChangeGeneration++;
    App.Host.Invalidate();
    Tweaks.Stale = true; Games.Stale = true; Overview.Stale = true; History.Stale = true;
    RefreshShellState();
  }

  // raised on every system change; a scan that finished for an older
  // generation marks the state pages stale so they are read again
  public int ChangeGeneration { get; private set; }

  // every scan consuming page receives the result, then the open page is
  // loaded and the tweaks page may be warmed in the background
  public async Task ApplyScanAsync(ScanResult result, int generation)
  {
    LastScan = result;
    foreach (var page in Pages.OfType<IScanConsumer>())
      page.Accept(result);
    // A system change during the scan bumped ChangeGeneration, so the result may predate it;
    // History is not marked here because the scan result does not reset it.
    if (generation != ChangeGeneration)
    {
      App.Host.Log.Info("scan finished after a change; optimization states are read again");
      Tweaks.Stale = true; Games.Stale = true; Overview.Stale = true;
    }
    RefreshShellState();
    Raise(nameof(LastScanText));
    await LoadSafe(SelectedPage);
    PrewarmRequested?.Invoke(Tweaks);
  }
  public event Action<PageViewModel>? PrewarmRequested;

  // stored changes and the pending restart list are real I/O, so they are read
  // off the dispatcher; a failed read is logged and the badges keep their values
  public async void RefreshShellState()
  {
    var host = App.Host;
    try
    {
      var (changes, pending) = await Task.Run(() =>
      {
        // Counts distinct tweak ids, so several stored entries for one tweak show as a single
        // active change.
        var active = host.Snapshots.ActiveEntries().Select(e => e.Item2.TweakId).Distinct().Count();
        return (active, host.Restarts.Pending().Count > 0);
      });
      ActiveChanges = changes;
      RebootPending = pending;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    { host.Log.Warn("shell state", ex); }
    History.RaiseBadge();
    Raise(nameof(LastScanText));
    RuntimeStateChanged();
  }

  // single restart policy shared by close and the toolbar restart button: one
  // modal lists what is pending, confirm restarts Windows, the close variant
  // additionally offers to close anyway
  public async Task<bool> ConfirmCloseAsync()
  {
    // With nothing pending the window closes without a dialog.
    if (App.Host.Restarts.Pending().Count == 0) return true;
    // Cancel returns false and keeps the window open; Alternate closes without restarting; Confirm
    // closes only if the restart command succeeded.
    return await AskRestartAsync(closing: true) switch
    {
      DialogChoice.Confirm => await RestartWindowsAsync(),
      DialogChoice.Alternate => true,
      _ => false
    };
  }

  Task<DialogChoice> AskRestartAsync(bool closing) => Shell.ChooseAsync(new DialogRequest
  {
    Title = "Restart required",
    Body = "Some changes only take effect after Windows restarts. Until then, the old setting stays active.",
    Details = [.. App.Host.Restarts.Pending()
      .Select(p => p.Undo ? $"{p.Name} (undone)" : p.Name)],
    ConfirmText = "Restart now",
    CancelText = closing ? "Cancel" : "Later",
    AlternateText = closing ? "Close anyway" : null
  });

  async Task<bool> RestartWindowsAsync()
  {
    // stop a live runtime host before the reboot
    if (Runtime.IsRunning) await Runtime.StopAsync();
    try
    {
      // shutdown.exe is taken from the system directory by full path and started without the
      // shell, with an immediate restart.
      using var shutdown = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
        Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 0")
      { CreateNoWindow = true, UseShellExecute = false });
      // Without the shell, Process.Start returns a process or throws, so the null-forgiving
      // operator relies on that.
      await shutdown!.WaitForExitAsync();
      if (shutdown.ExitCode == 0) return true;
      Shell.Report(ActivityLevel.Error, "Windows could not be restarted",
        [$"shutdown.exe exit code {shutdown.ExitCode}"], true);
    }
    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
    { Shell.Report(ActivityLevel.Error, "Windows could not be restarted", [ex.Message], true); }
    return false;
  }

  // value 0..1; a null value that is not indeterminate clears it
  public void Taskbar(double? value = null, bool indeterminate = false, bool error = false)
  {
    // Error only shows while a value or indeterminate state is given; a null value without
    // indeterminate always clears the bar, even with error set.
    TaskbarState = value is null && !indeterminate ? TaskbarItemProgressState.None
      : error ? TaskbarItemProgressState.Error
      : indeterminate ? TaskbarItemProgressState.Indeterminate
      : TaskbarItemProgressState.Normal;
    TaskbarValue = value ?? 0;
  }

  // batch modal: runs work while the batch dialog is shown, then waits until
  // the dialog is closed
  public async Task RunBatchAsync(BatchViewModel batch, Func<BatchViewModel, Task> work)
  {
    Batch = batch;
    Taskbar(0);
    try
    {
      // taskbar follows the batch fraction only while the work runs
      PropertyChangedEventHandler onFraction = (_, e) => { if (e.PropertyName == nameof(BatchViewModel.Fraction)) Taskbar(batch.Fraction); };
      batch.PropertyChanged += onFraction;
      await work(batch);
      batch.PropertyChanged -= onFraction;
      Taskbar(null);
      await batch.Closed;
    }
    finally
    {
      Taskbar(null);
      Batch = null;
    }
  }

  // last three results on screen, each gone after its own deadline
  void ShowToast(ActivityEntry e)
  {
    var toast = new ToastViewModel(e);
    Toasts.Add(toast);
    while (Toasts.Count > 3) Toasts.RemoveAt(0);
    // Errors stay 8 seconds, all other levels 4.5.
    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(e.Kind == ActivityLevel.Error ? 8 : 4.5) };
    timer.Tick += (_, _) =>
    {
      timer.Stop();
      Toasts.Remove(toast);
    };
    timer.Start();
  }

  Task<DialogChoice> ShowDialogAsync(DialogRequest request)
  {
    var vm = new DialogViewModel(request);
    Dialog = vm;
    // command result is continued on the UI thread and the dialog closes before
    // the waiter resumes - both the awaiter and a caller that dropped the task
    // see the dialog already gone
    return vm.Result.ContinueWith(t =>
    {
      Application.Current.Dispatcher.Invoke(() => { if (ReferenceEquals(Dialog, vm)) Dialog = null; });
      // t.Result rethrows, wrapped, if the dialog's result task faulted, so callers see that
      // failure instead of a choice.
      return t.Result;
    });
  }

  // loads page the first time it is shown; a stale page is reloaded instead
  // and its marker consumed. Errors land in the activity area, since a first
  // render is not covered by the async command pipeline
  static async Task LoadSafe(PageViewModel page)
  {
    try
    {
      // A stale page reloads even if loaded before, and clears its marker first so a concurrent
      // selection does not reload it twice.
      if (page is IStalePage { Stale: true } stale)
      {
        stale.Stale = false;
        await page.ReloadAsync();
        return;
      }
      await page.EnsureLoadedAsync();
    }
    catch (Exception ex) when (ex is not OutOfMemoryException) { Shell.Error(ex); }
  }

  // shared relative time formats for last scan label (and any page that wants
  // the same words)
  internal static string Relative(DateTimeOffset t)
  {
    // Minutes and hours are truncated, for example 119 seconds shows "1 min ago" and 25 hours
    // falls through to a date stamp.
    var delta = DateTimeOffset.Now - t;
    return delta.TotalSeconds < 60 ? "Just now"
      : delta.TotalMinutes < 60 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} min ago", (int)delta.TotalMinutes)
      : delta.TotalHours < 24 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} h ago", (int)delta.TotalHours)
      : Stamp(t);
  }

  /// <summary>
  /// Invariant culture keeps month names in English regardless of the user's locale.
  /// </summary>
  internal static string Stamp(DateTimeOffset t) => t.ToLocalTime().ToString("MMM d, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
