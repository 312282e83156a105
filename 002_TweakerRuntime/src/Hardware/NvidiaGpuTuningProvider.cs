/*
 * Reads identity, telemetry, fan state and Resizable BAR status for one NVIDIA card through an
 * NVML session, and finds NVIDIA App for the automatic-tuning link. The constructor calls the
 * supplied open delegate once through Connect, which sets State and StateMessage. Every later
 * session call goes through Use, which holds the lock, reconnects lazily after a driver-missing or
 * GPU-lost state, and turns NVML errors into GpuTuningException with a user-facing message. Driver
 * settings are not read or changed here, and fan control offers only automatic speed (Balanced) or
 * a fixed maximum speed (FullCooling).
 */
using System.Diagnostics;
using Microsoft.Win32;
using Tweaker.Core.Logging;
using Tweaker.Windows;
using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Hardware;

/// <summary>
/// NVIDIA GPU information, telemetry and fan control through NVML (nvml.dll,
/// shipped with the display driver). Driver settings themselves are changed in
/// NVIDIA App.
/// </summary>
public sealed class NvidiaGpuTuningProvider : IGpuTuningProvider
{
    /// <summary>
    /// Use and Dispose both take this lock, so a reconnect, a GPU-lost teardown or a dispose cannot
    /// happen while another call is still using the same session.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly GpuDevice _device;
    /// <summary>
    /// Yields either a session or an error text; it is called from the constructor and again by Use
    /// when a reconnect is allowed.
    /// </summary>
    private readonly Func<(INvmlSession? Session, string? Error)> _open;
    private readonly ILog _log;
    /// <summary>
    /// Null before a successful connect, after a GPU-lost error, and after Dispose.
    /// </summary>
    private INvmlSession? _session;

    public const string AutoTuningGuidance =
        "NVIDIA App has no documented link to this page, so MITAREL opens the app and you go there yourself. "
        + "Measure a game on the Benchmark page before and after to see the real difference.";

    public NvidiaGpuTuningProvider(GpuDevice device, Func<(INvmlSession? Session, string? Error)> open, ILog log)
    {
        _device = device;
        _open = open;
        _log = log;
        // A failed open does not throw; it only leaves State other than Ready, so the provider can
        // still be constructed on a machine without a working driver.
        Connect();
        AutoTuning = DetectNvidiaApp();
    }

    public GpuVendor Vendor => GpuVendor.Nvidia;

    public ProviderState State { get; private set; }

    public string? StateMessage { get; private set; }

    /// <summary>
    /// Prefers the name and driver version that NVML reports, and falls back to the enumerated
    /// device data while no session is open.
    /// </summary>
    public GpuIdentity Gpu => new(GpuVendor.Nvidia,
        _session?.GpuName ?? _device.Name,
        _session?.DriverVersion ?? _device.DriverVersion,
        _device.PnpDeviceId);

    public AutoTuningInfo? AutoTuning { get; }

    public bool FanControlRequiresAdmin => true;

    // NVIDIA has no manufacturer preset catalog here.
    public IReadOnlyList<GpuPresetDefinition> Presets { get; } = [];

    private void Connect()
    {
        var (session, error) = _open();
        _session = session;
        if (session is null)
        {
            // Only the DriverNotInstalled error counts as a missing driver; any other error, null
            // included, becomes SdkUnavailable, with the error text placed in the message.
            if (error == NvmlSession.DriverNotInstalled)
            {
                State = ProviderState.DriverMissing;
                StateMessage = "NVIDIA driver required. Install the current GeForce driver to read and tune this GPU.";
            }
            else
            {
                State = ProviderState.SdkUnavailable;
                StateMessage = $"The NVIDIA driver's management interface is not available ({error}).";
            }
            return;
        }

        State = ProviderState.Ready;
        StateMessage = null;
    }

    private T Use<T>(Func<INvmlSession, T> call)
    {
        lock (_lock)
        {
            // Reconnects only from DriverMissing or GpuUnavailable, so SdkUnavailable stays down.
            // After Dispose, State is still Ready with no session, so the next line throws the
            // fallback text because StateMessage is null.
            if (_session is null && State is ProviderState.DriverMissing or ProviderState.GpuUnavailable)
                Connect();
            var session = _session ?? throw new GpuTuningException(StateMessage ?? "The NVIDIA GPU is not available.");
            try
            {
                return call(session);
            }
            catch (NvmlException ex) when (ex.GpuLost)
            {
                // The catch filters run in order. GpuLost disposes and drops the session and sets
                // GpuUnavailable so the next Use reconnects. Permission and not-supported errors
                // map to fixed messages without logging, and any other NVML error is logged.
                _log.Warn("NVML: GPU lost, reconnecting on next use", ex);
                session.Dispose();
                _session = null;
                State = ProviderState.GpuUnavailable;
                StateMessage = "The GPU is not available right now (the driver may have restarted). MITAREL Tweaker reconnects automatically.";
                throw new GpuTuningException(StateMessage, ex);
            }
            catch (NvmlException ex) when (ex.NoPermission)
            {
                throw new GpuTuningException("Administrator rights are required for this. Restart MITAREL Tweaker as administrator.", ex);
            }
            catch (NvmlException ex) when (ex.NotSupported)
            {
                throw new GpuTuningException("Not supported for this GPU by the NVIDIA driver.", ex);
            }
            catch (NvmlException ex)
            {
                _log.Warn("NVML call failed", ex);
                throw new GpuTuningException($"The NVIDIA driver did not accept the change ({NvmlException.Describe(ex.Code)}).", ex);
            }
        }
    }

    public IReadOnlyList<GpuSetting> ReadSettings() => [];

    public void Apply(string id, string value) =>
        throw new GpuTuningException("NVIDIA driver settings are changed in NVIDIA App.");

    public void RunAction(string id) => throw new GpuTuningException("Not available for NVIDIA GPUs.");

    public GpuTelemetry ReadTelemetry() => Use(session =>
    {
        // Each NVML value is cast to the record's type and a missing value stays null. The second
        // positional value is always null here.
        var t = session.ReadTelemetry();
        return new GpuTelemetry(
            TemperatureC: t.TemperatureC is { } temp ? temp : null,
            null,
            UtilizationPercent: t.UtilizationPercent is { } util ? util : null,
            ClockMhz: t.GraphicsClockMhz is { } gpu ? (int)gpu : null,
            VramClockMhz: t.MemoryClockMhz is { } mem ? (int)mem : null,
            VramUsedMb: t.VramUsedMb is { } used ? (long)used : null,
            VramTotalMb: t.VramTotalMb is { } total ? (long)total : null,
            FanRpm: t.FanRpm is { } rpm ? (int)rpm : null,
            FanPercent: t.FanPercent is { } pct ? pct : null,
            PowerWatts: t.PowerWatts,
            PowerLimitWatts: t.PowerLimitWatts,
            SlowdownTemperatureC: t.SlowdownTemperatureC is { } slowdown ? slowdown : null,
            Throttling: DescribeThrottling(t.ThrottleReasons));
    });

    /// <summary>What is currently holding the card back, or null when the driver does not report it.</summary>
    public static string? DescribeThrottling(ulong? reasons)
    {
        // Both thermal bits fold into one "Thermal limit". For example, SwPowerCap plus HwSlowdown
        // gives "Power limit, Hardware slowdown". With no limit bits, GpuIdle gives "None (idle)"
        // and a zero mask gives "None". GpuIdle is ignored once any limit is listed.
        if (reasons is not { } bits) return null;
        List<string> clocking = [];
        if ((bits & (NvmlClocksThrottleReasons.SwThermalSlowdown | NvmlClocksThrottleReasons.HwThermalSlowdown)) != 0) clocking.Add("Thermal limit");
        if ((bits & NvmlClocksThrottleReasons.SwPowerCap) != 0) clocking.Add("Power limit");
        if ((bits & NvmlClocksThrottleReasons.HwPowerBrakeSlowdown) != 0) clocking.Add("Power brake");
        if ((bits & NvmlClocksThrottleReasons.HwSlowdown) != 0) clocking.Add("Hardware slowdown");
        if (clocking.Count > 0) return string.Join(", ", clocking);
        // No limit reported; at idle that is the normal state, so say that
        // rather than read like a fault.
        return (bits & NvmlClocksThrottleReasons.GpuIdle) == 0 ? "None" : "None (idle)";
    }

    public FanControl ReadFan() => Use(session =>
    {
        // A null fan info means NVML offers no fan control, so this returns before telemetry is
        // read.
        var fan = session.GetFanInfo();
        if (fan is null)
            return FanControl.None("Fan control is not available for this GPU through NVIDIA's official interface (NVML).");

        var t = session.ReadTelemetry();
        // The min and max percent from NVML become the range, with a step of 1.
        var speedRange = new AdlxRange((int)fan.MinPercent, (int)fan.MaxPercent, 1);
        var note = "NVML can only set a fixed speed, so Quiet and Custom curves are not offered on NVIDIA GPUs. "
                   + "Full Cooling stays until you choose Balanced.";
        if (fan.Manual)
            note = "The fans are currently under manual control, for example by MSI Afterburner. Choosing a mode here takes over. " + note;
        // The single curve point is the current temperature and fan percent, and 0 stands in for
        // either value when telemetry lacks it.
        return new FanControl(
            Supported: fan.CanSet,
            UnsupportedReason: fan.CanSet ? null : "This driver does not offer fan control.",
            // Fixed speed only: Quiet and Custom would have to be a curve, and NVML has no curve.
            Modes: fan.CanSet
                ? new HashSet<FanMode>
                {
                    FanMode.Balanced,
                    FanMode.FullCooling
                }
                : new HashSet<FanMode>(),
            SpeedRange: speedRange,
            default,
            [new FanPoint((int)(t.TemperatureC ?? 0), (int)(t.FanPercent ?? 0))],
            null,
            false, false,
            note,
            false);
    });

    /// <summary>
    /// The curve and zeroRpm arguments are ignored. The lambda returns true only because Use needs
    /// a result.
    /// </summary>
    public void ApplyFan(FanMode mode, IReadOnlyList<FanPoint> curve, bool? zeroRpm) => Use(session =>
    {
        switch (mode)
        {
            case FanMode.Balanced:
                session.RestoreAutomaticFan();
                break;
            case FanMode.FullCooling:
                // Reads the fan's maximum percent on each call instead of keeping it, and fails if
                // fan info is no longer available.
                var fan = session.GetFanInfo()
                    ?? throw new GpuTuningException("Fan control is not available for this GPU.");
                session.SetFanSpeed(fan.MaxPercent);
                break;
            default:
                throw new GpuTuningException("Only Balanced and Full Cooling are available on NVIDIA GPUs.");
        }
        return true;
    });

    /// <summary>
    /// Returns true or throws through Use; it never returns false.
    /// </summary>
    public bool RestoreFanAutomatic() => Use(session =>
    {
        session.RestoreAutomaticFan();
        return true;
    });

    /// <summary>
    /// Whether Resizable BAR is actually in effect for this card, from its BAR1
    /// mapping: with it on, the CPU can address all of VRAM, so the aperture
    /// equals the memory size; with it off the aperture is a few hundred MB.
    /// This is the measurable result of the firmware and driver settings rather
    /// than an inference from them.
    /// </summary>
    public HardwareFact ResizableBar() => Use(session =>
    {
        // Both sizes are in MB. For example, a 256 MB aperture with 8192 MB VRAM is Off, 2048 MB
        // is Partial, and 8192 MB is On and shows "8 GB". A VRAM value of zero counts as
        // unavailable, which also avoids a meaningless comparison.
        var bar1Mb = session.Bar1TotalMb();
        var vramMb = session.ReadTelemetry().VramTotalMb;
        if (bar1Mb is not { } bar || vramMb is not { } vram || vram == 0)
            return new HardwareFact("Resizable BAR", "Unavailable", HardwareStatus.Unavailable,
                "The NVIDIA driver does not report the BAR1 size.");

        if (bar < vram)
        {
            if (bar > 512)
                return new HardwareFact("Resizable BAR", $"Partial ({bar} MB aperture)", HardwareStatus.Supported);
            return new HardwareFact("Resizable BAR", $"Off ({bar} MB aperture)", HardwareStatus.ActionRecommended,
                "Enable Above 4G Decoding and Resizable BAR in the BIOS (CSM off). NVIDIA enables it per game in the driver.");
        }

        return new HardwareFact("Resizable BAR", $"On ({bar / 1024} GB aperture)", HardwareStatus.AlreadyOptimal);
    });

    /// <summary>
    /// Finds NVIDIA App from the install path its installer records in the
    /// registry.
    /// </summary>
    private static AutoTuningInfo? DetectNvidiaApp()
    {
        try
        {
            // The 64-bit view is requested explicitly so the key is read from the 64-bit hive
            // whatever the process bitness is.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\NVIDIA Corporation\Global\NvApp");
            var path = key?.GetValue("FullPath") as string;
            // Installed must be an integer equal to 1, the path must pass IsTrustedAppPath, and
            // the file must exist. Anything else, or a registry access exception, gives the same
            // not-installed result.
            return (key?.GetValue("Installed") is int installed && installed == 1 && IsTrustedAppPath(path)
                    && File.Exists(path))
                ? new AutoTuningInfo(true, path!, AutoTuningGuidance)
                : new AutoTuningInfo(false, null,
                    "NVIDIA App required for Automatic Tuning. Install it from nvidia.com.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new AutoTuningInfo(false, null,
                "NVIDIA App required for Automatic Tuning. Install it from nvidia.com.");
        }
    }

    /// <summary>
    /// The registry value is only ever used as the file that gets launched,
    /// so it has to be an absolute path to "NVIDIA App.exe" inside Program
    /// Files; a crafted or corrupted value pointing anywhere else is treated
    /// as not installed rather than opened.
    /// </summary>
    internal static bool IsTrustedAppPath(string? path)
    {
        // A relative path is refused before GetFullPath, so it is never resolved against the
        // current directory. GetFullPath then collapses ".." segments, so a path that climbs out
        // of Program Files fails the prefix check.
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path)) return false;
        var full = Path.GetFullPath(path);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Adding the separator stops a sibling folder such as "Program Files2" from matching the
        // prefix.
        return full.StartsWith(programFiles + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               && Path.GetFileName(full).Equals("NVIDIA App.exe", StringComparison.OrdinalIgnoreCase);
    }

    public static void OpenNvidiaApp(AutoTuningInfo info)
    {
        // Checks the path again at launch because the info is passed in by the caller.
        if (!info.Installed || !IsTrustedAppPath(info.AppPath))
            throw new GpuTuningException("NVIDIA App is not installed.");
        // A process started directly from an elevated MITAREL would run elevated
        // too; when elevated, hand the launch to explorer.exe instead.
        var start = Platform.IsElevated()
            ? new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            {
                UseShellExecute = false
            }
            : new ProcessStartInfo(info.AppPath) { UseShellExecute = false };
        // When elevated, explorer receives the app path as its argument, and ArgumentList quotes
        // it because of the space in "NVIDIA App.exe".
        if (Platform.IsElevated()) start.ArgumentList.Add(info.AppPath);
        // The Process handle is released at once; the started app is not tracked.
        using var _ = Process.Start(start);
    }

    public void Dispose()
    {
        // Disposing under the lock waits for any running Use call to finish. State is not reset,
        // so later calls throw the generic unavailable message.
        lock (_lock)
        {
            _session?.Dispose();
            _session = null;
        }
    }
}
