/*
 * Loads a GPU tuning provider off the UI thread and fills the Hardware page's observable
 * collections with settings, presets, fan modes, platform facts and live telemetry. Setting
 * changes, fan modes and one-shot driver actions all go through HardwareTuningService, which
 * plans, applies, reverts and restores them and keeps the snapshots that make undo possible. Each
 * change path holds IsChanging for its duration, which disables the commands, and reloads settings
 * or fan state afterwards so the page shows what the driver reports. Telemetry is polled only
 * while the page is visible and the provider is Ready. LoadAsync must run first, because most
 * members return early while the provider is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Tweaker.App.Infrastructure;
using Tweaker.Runtime.Hardware;
using Tweaker.Windows.Gpu;

namespace Tweaker.App.ViewModels;

/// <summary>GPU readings, settings and fan control, with a record of what changed and a way back.</summary>
public sealed partial class HardwareViewModel : PageViewModel, IDisposable
{
    /// <summary>
    /// Used to navigate to the benchmark page and to read memory facts from the last system scan.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// The snapshot store is kept at the hardware tuning path, and its saved values are what revert
    /// and restore-original work from.
    /// </summary>
    private readonly HardwareTuningService _tuning;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so Telemetry rows are changed there. The interval
    /// is one second normally and five seconds after a failed read.
    /// </summary>
    private readonly DispatcherTimer _telemetryTimer;

    /// <summary>
    /// Null until LoadAsync creates it. It is created once, reused on every reload and disposed in
    /// Dispose.
    /// </summary>
    private IGpuTuningProvider? _provider;
    private bool _visible;
    /// <summary>
    /// Set while a read is in flight, so a tick that fires before the previous read finishes
    /// returns without reading.
    /// </summary>
    private bool _reading;
    private bool _changing;
    private string? _message;
    private string? _fanMessage;
    private string? _customError;
    private string? _fanNote;
    private string? _fanCurrent;
    private string? _lastChange;
    /// <summary>
    /// The last fan capabilities read. When the provider is not Ready or the read throws, this is
    /// FanControl.None, which carries the reason.
    /// </summary>
    private FanControl? _fan;

    public ObservableCollection<ValueRow> Telemetry { get; } = [];
    public ObservableCollection<FactRow> Platform { get; } = [];
    public ObservableCollection<GpuSettingGroup> Groups { get; } = [];
    public ObservableCollection<PresetRow> PresetRows { get; } = [];

    public ObservableCollection<FanModeRow> FanModes { get; } = [];
    public ObservableCollection<FanPointRow> CustomPoints { get; } = [];

    public HardwareViewModel(MainViewModel main)
    {
        _main = main;
        _tuning = new(new HardwareSnapshotStore(App.Host.Paths.HardwareTuning), App.Host.Log);
        _telemetryTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        // Each tick awaits one read, and overlap is prevented by _reading rather than by the
        // timer.
        _telemetryTimer.Tick += async (_, _) => await ReadTelemetryAsync();
    }

    public override string Title => "Hardware";
    public override string Icon => "\uE950";
    public override string Group => "System";

    /// <summary>Telemetry is read only while the page is on screen; nothing runs in the background.</summary>
    public bool IsVisible
    {
        get => _visible;
        set
        {
            // The flag is stored even when the provider is not ready yet, so that LoadAsync can
            // start the timer later if the page is still visible.
            _visible = value;
            if (value && _provider?.State == ProviderState.Ready)
                _telemetryTimer.Start();
            else
                _telemetryTimer.Stop();
        }
    }

    public string GpuName => _provider?.Gpu.Name ?? "Detecting graphics card…";

    /// <summary>
    /// Joins vendor, driver and vendor library with " · " and drops null parts. For example, an
    /// Intel GPU with driver "31.0" gives "Intel · Driver 31.0", because Intel has no library
    /// entry.
    /// </summary>
    public string GpuDetail => _provider is null ? ""
        : string.Join(" · ", new[]
        {
            _provider.Vendor switch
            {
                GpuVendor.Nvidia => "NVIDIA",
                GpuVendor.Amd => "AMD",
                GpuVendor.Intel => "Intel",
                _ => "Unknown vendor",
            },
            _provider.Gpu.DriverVersion is { } d ? "Driver " + d : null,
            _provider.Vendor switch { GpuVendor.Nvidia => "NVIDIA NVML", GpuVendor.Amd => "AMD ADLX", _ => null },
        }.Where(s => s is not null));

    public bool IsReady => _provider?.State == ProviderState.Ready;

    public string? Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    public bool HasSettings => Groups.Count > 0;
    public bool HasPresets => PresetRows.Count > 0;

    public bool IsChanging
    {
        get => _changing;
        private set
        {
            // Commands are re-queried only when the value actually changed, so buttons bound to
            // IsChanging enable and disable with it.
            if (Set(ref _changing, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string? LastChange
    {
        get => _lastChange;
        // CanRevert is computed from the tuning service rather than a field, so it is raised by
        // hand here.
        private set { Set(ref _lastChange, value); Raise(nameof(CanRevert)); }
    }

    /// <summary>
    /// Asks the tuning service whether it holds saved values for this provider. Revert and
    /// restore-original share this condition.
    /// </summary>
    public bool CanRevert => _provider is not null && _tuning.CanRevert(_provider);

    public ICommand RevertCommand => _revert ??= new AsyncCommand(async () =>
    {
        if (_provider is null) return;
        // Change reports the outcome and reloads settings afterwards.
        await Change(() => _tuning.RevertLastAsync(_provider), "Last GPU change reverted");
    }, () => CanRevert && !IsChanging);
    private ICommand? _revert;

    public ICommand RestoreOriginalCommand => _restore ??= new AsyncCommand(async () =>
    {
        if (_provider is null) return;
        // Restoring the original values asks for confirmation first, unlike revert, which undoes
        // only the last change.
        if (!await Shell.ConfirmAsync("Restore original GPU settings?", "Every graphics setting MITAREL Tweaker changed on this GPU goes back to its value before the first change.", "Restore"))
            return;
        await Change(() => _tuning.RestoreOriginalAsync(_provider), "Original GPU settings restored");
    }, () => CanRevert && !IsChanging);
    private ICommand? _restore;

    public AutoTuningInfo? AutoTuning => _provider?.AutoTuning;
    public bool ShowAutoTuning => AutoTuning is not null;
    public bool AutoTuningInstalled => AutoTuning?.Installed ?? false;

    public ICommand OpenNvidiaAppCommand => _openNvidiaAppCommand ??= new RelayCommand(() =>
    {
        // Only these three exception types are reported to the user; any other exception is not
        // caught here.
        try { NvidiaGpuTuningProvider.OpenNvidiaApp(AutoTuning); }
        catch (Exception ex) when (ex is GpuTuningException or System.ComponentModel.Win32Exception or InvalidOperationException)
        { Shell.Report(ActivityLevel.Error, "NVIDIA App could not be opened", [ex.Message], true); }
    }, () => AutoTuningInstalled);
    private ICommand? _openNvidiaAppCommand;

    public ICommand OpenBenchmarkCommand => _openBenchmarkCommand ??= new RelayCommand(() => _main.Navigate(_main.Benchmark));
    private ICommand? _openBenchmarkCommand;

    public bool FanSupported => _fan?.Supported ?? false;
    public string? FanMessage
    {
        get => _fanMessage;
        private set => Set(ref _fanMessage, value);
    }

    public string? FanNote
    {
        get => _fanNote;
        private set => Set(ref _fanNote, value);
    }

    public string? FanCurrent
    {
        get => _fanCurrent;
        private set => Set(ref _fanCurrent, value);
    }

    /// <summary>Whether the custom curve editor is shown.</summary>
    public bool ShowCustom { get; private set; }

    public string? CustomError
    {
        get => _customError;
        private set => Set(ref _customError, value);
    }

    /// <summary>What the driver will accept.</summary>
    public string FanRanges => _fan is { Supported: true } f
        ? f.SupportsCurve
            ? string.Format(
                CultureInfo.CurrentCulture,
                "The driver accepts {0}–{1} % fan speed and {2}–{3} °C curve points.",
                f.SpeedRange.Min, f.SpeedRange.Max, f.TemperatureRange.Min, f.TemperatureRange.Max)
            : string.Format(CultureInfo.CurrentCulture, "The driver accepts {0}–{1} % fan speed.", f.SpeedRange.Min, f.SpeedRange.Max)
        : "";

    public ICommand ApplyCustomCommand => _applyCustom ??= new AsyncCommand(async () =>
    {
        if (_provider is null || _fan is null) return;
        // The edited rows are validated against the driver's ranges; any error is shown and
        // nothing is applied.
        var points = CustomPoints.Select(p => new FanPoint(p.Temperature, p.Speed)).ToList();
        CustomError = FanCurves.Validate(points, _fan);
        if (CustomError is not null) return;
        await ApplyFan(FanMode.Custom, points);
    }, () => !IsChanging && FanSupported);
    private ICommand? _applyCustom;

    /// <summary>
    /// Restoring automatic control is applied as the Balanced mode with no custom points.
    /// </summary>
    public ICommand RestoreAutomaticCommand => _restoreAutomatic ??= new AsyncCommand(() => ApplyFan(FanMode.Balanced, null), () => !IsChanging && FanSupported);
    private ICommand? _restoreAutomatic;

    protected override async Task LoadAsync()
    {
        // Provider creation runs on a pool thread. The ??= keeps the first provider if LoadAsync
        // runs again.
        _provider ??= await Task.Run(() => GpuProviderFactory.Create(App.Host.Log));
        await ReloadAllAsync();
        // If the page is not visible yet, the IsVisible setter starts the timer later instead.
        if (_visible && IsReady) _telemetryTimer.Start();
    }

    private async Task ReloadAllAsync()
    {
        var p = _provider!;
        // The provider's state message is shown only when it is not Ready.
        Message = p.State == ProviderState.Ready ? null : p.StateMessage;
        // These properties are computed from the provider, so each must be raised by hand once it
        // is loaded.
        foreach (var name in new[] { nameof(GpuName), nameof(GpuDetail), nameof(IsReady), nameof(AutoTuning), nameof(ShowAutoTuning), nameof(AutoTuningInstalled) })
            Raise(name);

        // Settings, fan and telemetry load one after another, and the platform facts follow.
        await ReloadSettingsAsync();
        await ReloadFanAsync();
        await ReadTelemetryAsync();

        // Null when no scan has run yet; PlatformFacts.Evaluate receives it as it is.
        var memory = _main.LastScan?.Report.Memory;
        var facts = await Task.Run(() =>
        {
            HardwareFact? bar = null;
            // Resizable BAR is read only on a Ready provider. A GpuTuningException leaves it null,
            // so the other facts are still evaluated.
            try { if (p.State == ProviderState.Ready) bar = p.ResizableBar(); }
            catch (GpuTuningException) { }
            // The PCIe link is read only when the GPU has a PnP device id.
            PciLink? link = p.Gpu.PnpDeviceId is { } id ? GpuDevices.ReadLink(id) : null;
            return PlatformFacts.Evaluate(memory, link, bar);
        });
        // After the await this continues on the UI thread, where the bound collection can be
        // replaced.
        Platform.Clear();
        foreach (var f in facts) Platform.Add(new(f));
        // Reloading changes fan support, revert state and the settings, so command states are
        // re-queried.
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task ReloadFanAsync()
    {
        var p = _provider!;
        try
        {
            // The fan is read on a pool thread only when Ready; otherwise the state message
            // becomes the unsupported reason.
            _fan = p.State == ProviderState.Ready
                ? await Task.Run(p.ReadFan)
                : FanControl.None(p.StateMessage ?? "");
        }
        catch (GpuTuningException ex)
        {
            _fan = FanControl.None(ex.Message);
        }

        FanMessage = _fan.Supported ? null : _fan.UnsupportedReason;
        FanNote = _fan.Note;
        FanModes.Clear();
        // All four modes are always listed, and each row records whether the driver offers that
        // mode.
        foreach (var mode in new[] { FanMode.Quiet, FanMode.Balanced, FanMode.FullCooling, FanMode.Custom })
            FanModes.Add(new(this, mode, _fan.Modes.Contains(mode)));

        CustomPoints.Clear();
        // The curve editor is seeded from the driver's current curve only when curves are
        // supported.
        if (_fan is { Supported: true, SupportsCurve: true })
            foreach (var point in _fan.Current)
                CustomPoints.Add(new(point.Temperature, point.Speed));
        // Every fan reload closes the editor and clears its error. ShowCustom has no notifying
        // setter, so it is raised here.
        ShowCustom = false;
        CustomError = null;
        Raise(nameof(ShowCustom));
        Raise(nameof(FanSupported));
        Raise(nameof(FanRanges));
    }

    private async Task ReadTelemetryAsync()
    {
        var p = _provider;
        // Skips reading while another read is running or the provider is not Ready.
        if (_reading || p?.State != ProviderState.Ready) return;
        _reading = true;
        try
        {
            // For VRAM usage, 6144 MB used of 8192 MB total gives "6.0 / 8.0 GB", and 6144 MB with
            // no total gives "6.0 GB".
            var t = await Task.Run(p.ReadTelemetry);
            var rows = new (string, string)[]
            {
                ("GPU temperature", t.TemperatureC is { } c ? $"{c:0} °C" + (t.HotspotC is { } h ? $" · hotspot {h:0} °C" : "") : "Unavailable"),
                ("GPU utilization", t.UtilizationPercent is { } u ? $"{u:0} %" : "Unavailable"),
                ("GPU clock", t.ClockMhz is { } clock ? $"{clock} MHz" : "Unavailable"),
                ("VRAM clock", t.VramClockMhz is { } vram ? $"{vram} MHz" : "Unavailable"),
                ("VRAM usage", t.VramUsedMb is { } used
                    ? t.VramTotalMb is { } total ? $"{used / 1024.0:0.0} / {total / 1024.0:0.0} GB" : $"{used / 1024.0:0.0} GB"
                    : "Unavailable"),
                ("Fan", FanText(t)),
                ("Power draw", t.PowerWatts is { } w ? $"{w:0.0} W" : "Unavailable"),
                ("Power limit", t.PowerLimitWatts is { } lim ? $"{lim:0} W" : "Unavailable"),
                ("Throttling", t.Throttling is { } throttling ? throttling + (t.SlowdownTemperatureC is { } s ? $" · slows down at {s:0} °C" : "") : "Unavailable"),
            };

            // Update in place so the read-only rows do not flicker on every second.
            if (Telemetry.Count != rows.Length)
            {
                // The rows are rebuilt only when their count changes, as on the first read; after
                // that only the values are updated.
                Telemetry.Clear();
                foreach (var (l, v) in rows) Telemetry.Add(new(l, v));
            }
            else
                for (var i = 0; i < rows.Length; i++) Telemetry[i].Value = rows[i].Item2;

            // The same fan text is shown beside the fan controls.
            FanCurrent = FanText(t);
            // A read that succeeds after a failed one goes back to one-second polling and clears
            // the read error.
            if (_telemetryTimer.Interval != TimeSpan.FromSeconds(1)) { _telemetryTimer.Interval = TimeSpan.FromSeconds(1); Message = null; }
        }
        catch (GpuTuningException ex)
        {
            // The read error replaces the page message until a later read succeeds.
            Message = ex.Message;
            _telemetryTimer.Interval = TimeSpan.FromSeconds(5); // a driver that is busy should not be asked once a second
        }
        finally { _reading = false; }
    }

    /// <summary>
    /// 1500 RPM at 42.4 % gives "1500 RPM · 42 %", only 42.4 % gives "42 %", and neither value
    /// gives "Unavailable".
    /// </summary>
    private static string FanText(GpuTelemetry t) => t.FanRpm is { } rpm
        ? $"{rpm} RPM" + (t.FanPercent is { } p ? $" · {p:0} %" : "")
        : t.FanPercent is { } pct ? $"{pct:0} %" : "Unavailable";

    /// <summary>Apply a set of settings after showing what would change.</summary>
    internal async Task RequestAsync(IReadOnlyList<(string Id, string Value)> values, string label, bool alwaysConfirm)
    {
        // The tuning service first plans the change. The plan can list more changes than were
        // requested when the requested setting conflicts with others that are on.
        if (_provider is null || IsChanging) return;
        IReadOnlyList<PlannedChange> plan;
        try { plan = await _tuning.PlanAsync(_provider, values); }
        catch (GpuTuningException ex)
        {
            // Settings are reloaded so the page controls show the values the driver actually has
            // again.
            await Shell.InfoAsync("Change not possible", ex.Message);
            await ReloadSettingsAsync();
            return;
        }

        // An empty plan means nothing would change; the page reloads so any control the user moved
        // snaps back.
        if (plan.Count == 0)
        {
            if (alwaysConfirm) await Shell.InfoAsync(label, "This GPU already uses these settings, or does not support them.");
            await ReloadSettingsAsync();
            return;
        }

        // A single planned change is applied without a dialog unless alwaysConfirm is set, while a
        // plan of two or more changes always asks.
        if (alwaysConfirm || plan.Count > 1)
        {
            var lines = plan.Select(p => $"{p.Name}: {p.From} → {p.To}").ToList();
            // The conflict wording is used only when extra changes appeared in the plan without
            // the caller asking for confirmation.
            var explanation = plan.Count > 1 && !alwaysConfirm
                ? "This setting cannot be combined with others that are on. These changes are needed together:"
                : "These settings will change. The current values are saved first, so you can revert.";
            // On cancel, settings are reloaded so the controls return to their real values.
            if (!await Shell.ConfirmAsync(label, explanation, "Apply", danger: false,
                    details: lines, note: "Use \"Revert last change\" on the Hardware page to undo."))
            { await ReloadSettingsAsync(); return; }
        }

        // The requested values are passed, not the plan, and the label becomes the title of the
        // activity report.
        await Change(() => _tuning.ApplyAsync(_provider, values, label), label);
    }

    /// <summary>A one-shot action the driver performs.</summary>
    internal async Task RunActionAsync(GpuSettingItem item)
    {
        if (_provider is null || IsChanging) return;
        // The action's own name is used as the confirm button text.
        if (!await Shell.ConfirmAsync(item.Name, item.Description, item.Name)) return;
        // Unlike Change, this path does not reload settings afterwards.
        IsChanging = true;
        try
        {
            await _tuning.RunActionAsync(_provider, item.Id);
            Shell.Report(ActivityLevel.Success, item.Name, null, true);
        }
        catch (GpuTuningException ex)
        {
            Shell.Report(ActivityLevel.Error, item.Name, [ex.Message], true);
        }
        finally { IsChanging = false; }
    }

    /// <summary>
    /// Shared by apply, revert and restore. Success lists each change as from → to; failure states
    /// whether the rollback put everything back. Settings are reloaded in finally, whatever the
    /// outcome.
    /// </summary>
    private async Task Change(Func<Task<TuningReport>> work, string label)
    {
        IsChanging = true;
        try
        {
            var report = await work();
            if (report.Success)
                Shell.Report(ActivityLevel.Success, label, report.Changes.Select(c => $"{c.Name}: {c.From} → {c.To}"), true);
            else
                Shell.Report(ActivityLevel.Error, string.Format(CultureInfo.CurrentCulture, "{0} failed", label),
                    [report.Error ?? "", report.RolledBack ? "Everything that was already changed was put back." : "Some values could not be put back; check them in the vendor's software."], true);
        }
        catch (GpuTuningException ex) { Shell.Report(ActivityLevel.Error, label, [ex.Message], true); }
        finally { IsChanging = false; await ReloadSettingsAsync(); }
    }

    internal async Task SelectFanModeAsync(FanMode mode)
    {
        if (_fan is null || IsChanging) return;

        // The custom curve opens the editor; an empty or all-zero curve starts from a default.
        if (mode == FanMode.Custom)
        {
            // An empty curve, or one whose points all have speed 0, is replaced by the default
            // starting curve for this fan.
            if (CustomPoints.Count == 0 || CustomPoints.All(p => p.Speed == 0))
            {
                CustomPoints.Clear();
                foreach (var p in FanCurves.CustomStart(_fan))
                    CustomPoints.Add(new(p.Temperature, p.Speed));
            }
            // Choosing Custom only opens the editor; ApplyCustomCommand does the applying.
            ShowCustom = true;
            Raise(nameof(ShowCustom));
            return;
        }

        // Fixed-curve modes list their points, for example "60 °C → 45 %". Full cooling without
        // curve support becomes a fixed maximum speed, and any other mode is described as
        // automatic.
        List<string> lines = mode switch
        {
            FanMode.Quiet => Describe(FanCurves.Quiet(_fan)),
            FanMode.FullCooling when _fan.SupportsCurve => Describe(FanCurves.FullCooling(_fan)),
            FanMode.FullCooling => [string.Format(CultureInfo.CurrentCulture, "Fans run at a fixed {0} % (the highest speed the driver allows)", _fan.SpeedRange.Max)],
            _ => ["The driver's automatic fan control"],
        };

        var name = HardwareTuningService.Name(mode);
        if (!await Shell.ConfirmAsync(string.Format(CultureInfo.CurrentCulture, "Apply {0} cooling?", name),
                "The current fan setting is saved first. If the driver rejects the change, the previous setting is put back.",
                "Apply", danger: false, details: lines, note: "\"Restore automatic\" returns the fans to the driver's own control."))
            return;

        await ApplyFan(mode, null);
    }

    private static List<string> Describe(IReadOnlyList<FanPoint> curve) =>
        curve.Select(p => $"{p.Temperature} °C → {p.Speed} %").ToList();

    private async Task ApplyFan(FanMode mode, IReadOnlyList<FanPoint>? custom)
    {
        if (_provider is null) return;
        // When administrator rights are needed and elevation is not obtained, nothing is applied.
        if (_provider.FanControlRequiresAdmin && !await Shell.EnsureElevatedAsync("Fan control requires administrator privileges."))
            return;

        // IsChanging is set only after the elevation check, so a declined prompt never disables
        // the commands.
        IsChanging = true;
        var name = HardwareTuningService.Name(mode);
        try
        {
            var report = await _tuning.ApplyFanAsync(_provider, mode, custom);
            if (report.Success)
                Shell.Report(ActivityLevel.Success, string.Format(CultureInfo.CurrentCulture, "GPU cooling: {0}", name), null, true);
            else
                Shell.Report(ActivityLevel.Error, string.Format(CultureInfo.CurrentCulture, "{0} failed", name),
                    [report.Error ?? "", report.RolledBack ? "The previous fan setting was put back." : "Some values could not be put back; check them in the vendor's software."], true);
        }
        catch (GpuTuningException ex) { Shell.Report(ActivityLevel.Error, name, [ex.Message], true); }
        finally { IsChanging = false; await ReloadFanAsync(); }
    }

    public void Dispose()
    {
        // The timer stops before the provider is disposed, so no new tick starts a read on it.
        _telemetryTimer.Stop();
        _provider?.Dispose();
    }
}
