/*
 * Exposes an AMD GPU's driver settings, telemetry, fan curve and Resizable BAR status through an
 * ADLX session that an injected delegate opens. The constructor connects once, and every public
 * operation runs through Use. Use holds one lock, reconnects when the session is gone while State
 * is Ready or GpuUnavailable, and turns AdlxException into GpuTuningException. The static Def
 * table drives two methods. ReadSettings uses it to probe support and read current values, and
 * Apply uses it to check input before writing. State and StateMessage are shared by Connect and
 * Use and tell callers why no session is available.
 */
using System.Globalization;
using Tweaker.Core.Logging;
using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Hardware;

/// <summary>
/// AMD Radeon tuning through AMD's official API (ADLX), including the custom fan curve.
/// Settings the API does not offer are listed as unavailable; a lost device
/// (ADLX_GPU_HANDLE_NOT_FOUND) reconnects on the next call.
/// </summary>
public sealed class AmdGpuTuningProvider : IGpuTuningProvider, IDisposable
{
    /// <summary>
    /// Group labels are used on the Def entries and on the name-only unsupported entries in
    /// ReadSettings, so both kinds of entry sort into the same sections.
    /// </summary>
    public const string GroupLatency = "Latency and sync";
    public const string GroupFrames = "Frame generation and upscaling";
    public const string GroupQuality = "Image quality";
    public const string GroupMaintenance = "Maintenance";

    /// <summary>
    /// NotInAdlx is the reason text on the fixed name-only list at the end of ReadSettings.
    /// NotSupported is used for Def entries that the live session or its ranges refuse.
    /// </summary>
    private const string NotInAdlx = "Not available through AMD's official API (ADLX). Change it in AMD Software if needed.";
    private const string NotSupported = "Not supported by this GPU or driver";

    /// <summary>
    /// Each entry maps a stable id to an ADLX feature, plus an ADLX value for Choice and Number
    /// kinds. Toggle and Action entries have no Value and use feature-level calls. Parent names the
    /// toggle an entry depends on. ReadSettings emits entries in this order. Choice values are
    /// compared as text in Apply, so "4" matches the "4x" option but "04" does not.
    /// </summary>
    private static readonly Def[] Defs =
    [
        // Latency and sync.
        new("antiLag", "Radeon Anti-Lag", "Paces the CPU to the GPU to cut input lag.", GroupLatency, GpuSettingKind.Toggle, AdlxFeature.AntiLag),
        new("chill", "Radeon Chill", "Lowers the frame rate while you are not moving to save power and heat. Not compatible with Anti-Lag and Boost.", GroupLatency, GpuSettingKind.Toggle, AdlxFeature.Chill),
        new("chill.minFps", "Chill minimum FPS", "Frame rate while idle in game.", GroupLatency, GpuSettingKind.Number, AdlxFeature.Chill, AdlxValue.ChillMinFps, Parent: "chill"),
        new("chill.maxFps", "Chill maximum FPS", "Frame rate while moving.", GroupLatency, GpuSettingKind.Number, AdlxFeature.Chill, AdlxValue.ChillMaxFps, Parent: "chill"),
        new("boost", "Radeon Boost", "Lowers the resolution during fast motion for higher frame rates. Not compatible with Chill.", GroupLatency, GpuSettingKind.Toggle, AdlxFeature.Boost),
        new("boost.resolution", "Boost minimum resolution", "Lowest resolution Boost may use, in percent.", GroupLatency, GpuSettingKind.Number, AdlxFeature.Boost, AdlxValue.BoostMinResolution, Parent: "boost"),
        new("enhancedSync", "Radeon Enhanced Sync", "Less tearing than VSync off, less lag than VSync on; can stutter below the refresh rate.", GroupLatency, GpuSettingKind.Toggle, AdlxFeature.EnhancedSync),
        new("vsync", "Wait for Vertical Refresh", "VSync behaviour for games.", GroupLatency, GpuSettingKind.Choice, AdlxFeature.Vsync, AdlxValue.Vsync, [C(0, "Always off"), C(1, "Off, unless application specifies"), C(2, "On, unless application specifies"), C(3, "Always on")]),
        new("frtc", "Frame Rate Target Control", "Limits the peak frame rate to a steady value.", GroupLatency, GpuSettingKind.Toggle, AdlxFeature.Frtc),
        new("frtc.fps", "Frame rate target", "Maximum frames per second.", GroupLatency, GpuSettingKind.Number, AdlxFeature.Frtc, AdlxValue.FrtcFps, Parent: "frtc"),

        // Frame generation and upscaling.
        new("afmf", "AMD Fluid Motion Frames", "Driver frame generation: more displayed frames, slightly more latency.", GroupFrames, GpuSettingKind.Toggle, AdlxFeature.Afmf),
        new("afmf.search", "AFMF search mode", "Improves frame generation quality at high resolutions.", GroupFrames, GpuSettingKind.Choice, AdlxFeature.Afmf, AdlxValue.AfmfSearchMode, [C(0, "Auto"), C(1, "Standard"), C(2, "High")], "afmf"),
        new("afmf.performance", "AFMF performance mode", "Reduces frame generation overhead on low-power devices.", GroupFrames, GpuSettingKind.Choice, AdlxFeature.Afmf, AdlxValue.AfmfPerformanceMode, [C(0, "Auto"), C(1, "Quality"), C(2, "Performance")], "afmf"),
        new("rsr", "Radeon Super Resolution", "Driver upscaling for games running below the native resolution.", GroupFrames, GpuSettingKind.Toggle, AdlxFeature.Rsr),
        new("rsr.sharpness", "RSR sharpness", "Sharpening applied after upscaling.", GroupFrames, GpuSettingKind.Number, AdlxFeature.Rsr, AdlxValue.RsrSharpness, Parent: "rsr"),
        new("sharpening", "Radeon Image Sharpening", "Restores detail softened by upscaling or TAA; small cost.", GroupFrames, GpuSettingKind.Toggle, AdlxFeature.Sharpening),
        new("sharpening.level", "Sharpness", "Strength of the sharpening.", GroupFrames, GpuSettingKind.Number, AdlxFeature.Sharpening, AdlxValue.SharpeningLevel, Parent: "sharpening"),

        // Radeon Anti-Aliasing. The driver can keep the game's behaviour (default) or
        // enhance / override it; type and level refine what an override does.
        new("aa.mode", "Anti-Aliasing", "Whether the driver changes the game's anti-aliasing.", GroupQuality, GpuSettingKind.Choice, AdlxFeature.Aa, AdlxValue.AaMode, [C(0, "Use application settings"), C(1, "Enhance application settings"), C(2, "Override application settings")]),
        new("aa.method", "Anti-Aliasing Method", "How driver anti-aliasing samples.", GroupQuality, GpuSettingKind.Choice, AdlxFeature.Aa, AdlxValue.AaType, [C(0, "Multisampling"), C(1, "Adaptive multisampling"), C(2, "Supersampling")]),
        new("aa.level", "Anti-Aliasing Level", "Sample count when the driver enhances or overrides anti-aliasing.", GroupQuality, GpuSettingKind.Choice, AdlxFeature.Aa, AdlxValue.AaLevel, [
            C(2, "2x"), C(3, "2x EQ"), C(4, "4x"), C(5, "4x EQ"), C(8, "8x"), C(9, "8x EQ")]),
        new("mlaa", "Morphological Anti-Aliasing", "Post-process edge smoothing; softens the whole image.", GroupQuality, GpuSettingKind.Toggle, AdlxFeature.Mlaa),

        // Texture and surface quality.
        new("af", "Anisotropic Filtering", "Sharper textures at angles; very low cost on modern GPUs.", GroupQuality, GpuSettingKind.Toggle, AdlxFeature.Af),
        new("af.level", "Anisotropic Filtering Level", "Filtering strength.", GroupQuality, GpuSettingKind.Choice, AdlxFeature.Af, AdlxValue.AfLevel, [C(2, "2x"), C(4, "4x"), C(8, "8x"), C(16, "16x")], "af"),
        new("tess.mode", "Tessellation Mode", "Whether the driver limits game tessellation.", GroupQuality, GpuSettingKind.Choice, AdlxFeature.Tessellation, AdlxValue.TessellationMode, [C(0, "AMD optimized"), C(1, "Use application settings"), C(2, "Override application settings")]),
        new("tess.level", "Maximum Tessellation Level", "Upper limit when the tessellation mode overrides the game.", GroupQuality, GpuSettingKind.Choice, AdlxFeature.Tessellation, AdlxValue.TessellationLevel, [
            C(1, "Off"), C(2, "2x"), C(4, "4x"), C(6, "6x"), C(8, "8x"), C(16, "16x"), C(32, "32x"), C(64, "64x")]),
        new("resetShaderCache", "Reset Shader Cache", "Deletes the driver's compiled shaders; games rebuild them, so first launches stutter briefly.", GroupMaintenance, GpuSettingKind.Action, AdlxFeature.Sdk)
    ];

    /// <summary>
    /// _open returns the connection status, a session and an optional detail string, and it is
    /// called again on every Connect. _lock serialises all session use and Dispose. _session is
    /// null whenever no live connection is held.
    /// </summary>
    private readonly GpuDevice _device;
    private readonly Func<(AdlxOpenStatus Status, IAdlxSession? Session, string? Detail)> _open;
    private readonly ILog _log;
    private readonly Lock _lock = new();
    private IAdlxSession? _session;

    public AmdGpuTuningProvider(GpuDevice device, Func<(AdlxOpenStatus, IAdlxSession?, string?)> open, ILog log)
    {
        _device = device;
        _open = open;
        _log = log;
        // A failed status from _open does not fail construction. It is recorded in State and
        // StateMessage, and later calls report it.
        Connect();
    }

    public GpuVendor Vendor => GpuVendor.Amd;
    public ProviderState State { get; private set; }
    public string? StateMessage { get; private set; }
    /// <summary>
    /// Prefers the name the live session reports and falls back to the device's name when not
    /// connected.
    /// </summary>
    public GpuIdentity Gpu => new(GpuVendor.Amd, _session?.Gpu.Name ?? _device.Name, _device.DriverVersion, _device.PnpDeviceId);

    /// <summary>
    /// Always null, so no automatic tuning information is reported for AMD.
    /// </summary>
    public AutoTuningInfo? AutoTuning => null;

    public IReadOnlyList<GpuPresetDefinition> Presets => GpuPresets.Amd;

    private void Connect()
    {
        // The session is stored as returned whatever the status. The switch then maps Ready,
        // NotInstalled and NoSupportedGpu, and every other status counts as the SDK being
        // unavailable.
        var (status, session, detail) = _open();
        _session = session;
        (State, StateMessage) = status switch
        {
            AdlxOpenStatus.Ready => (ProviderState.Ready, null),
            AdlxOpenStatus.NotInstalled => (ProviderState.DriverMissing,
                "AMD Software installation required. Install the current AMD Software: Adrenalin Edition driver to tune this GPU."),
            AdlxOpenStatus.NoSupportedGpu => (ProviderState.NoSupportedGpu, "The AMD driver reports no AMD GPU it can tune."),
            _ => (ProviderState.SdkUnavailable,
                "The installed AMD driver does not offer AMD's tuning interface (ADLX). Update AMD Software: Adrenalin Edition."),
        };
        // The driver's detail text goes only to the log, and only on a failed open, so the
        // user-facing message stays fixed.
        if (status != AdlxOpenStatus.Ready && detail is not null)
        {
            _log.Info($"ADLX unavailable: {status} ({detail})");
        }
    }

    /// <summary>Runs <paramref name="call"/> against a live session, reconnecting once if the device was lost.</summary>
    private T Use<T>(Func<IAdlxSession, T> call)
    {
        using (_lock.EnterScope())
        {
            if (_session is null && State is ProviderState.Ready or ProviderState.GpuUnavailable)
            {
                // Reachable only after a mid-run loss cleared the session; a missing driver on a
                // fresh instance is caught by the precondition below instead.
                Connect();
            }
            // This tests for null and captures a local in one step, so the catch below disposes
            // exactly the session the call used.
            if (_session is not { } session)
            {
                throw new GpuTuningException(StateMessage ?? "The AMD GPU is not available.");
            }
            try
            {
                return call(session);
            }
            catch (AdlxException e) when (e.GpuLost)
            {
                _log.Warn("ADLX: GPU lost, reconnecting on next use", e);
                // The lost session is disposed and cleared, and State is set to GpuUnavailable.
                // That combination is what lets the check at the top of Use reconnect on the next
                // call.
                session.Dispose();
                _session = null;
                State = ProviderState.GpuUnavailable;
                StateMessage = "The GPU is not available right now (the driver may have restarted). MITAREL Tweaker reconnects automatically.";
                throw new GpuTuningException(StateMessage, e);
            }
            catch (AdlxException e) when (e.NotSupported)
            {
                // Not-supported errors are passed on without logging and leave the session
                // connected.
                throw new GpuTuningException("Feature not supported by this GPU.", e);
            }
            catch (AdlxException e)
            {
                // Any other ADLX error is logged, and its code is turned into readable text for
                // the message.
                _log.Warn("ADLX call failed", e);
                throw new GpuTuningException($"The AMD driver did not accept the change ({AdlxException.Describe(e.Code)}).", e);
            }
        }
    }

    /// <summary>
    /// The whole list is read inside one Use call. If the device is lost partway, the caller gets
    /// an exception rather than a partial list.
    /// </summary>
    public IReadOnlyList<GpuSetting> ReadSettings() => Use(session =>
    {
        var list = new List<GpuSetting>();
        // Caches IsSupported per feature. Chill backs three entries but is queried once per read.
        var supported = new Dictionary<AdlxFeature, bool>();
        bool FeatureAvailable(AdlxFeature f) =>
            supported.TryGetValue(f, out var v) ? v : supported[f] = session.IsSupported(f);
        foreach (var d in Defs)
        {
            // An entry is unsupported when its feature is unsupported, or when it has a Value the
            // session does not support. Toggles and the action are checked at feature level only.
            // Unsupported entries still carry their Choices.
            if (!(FeatureAvailable(d.Feature) && (d.Value is not { } v || session.IsValueSupported(v))))
            {
                list.Add(new(d.Id, d.Name, d.Description, d.Group, d.Kind, false, NotSupported, null, d.Choices ?? [], 0, 0, 1, d.Parent));
                continue;
            }
            switch (d.Kind)
            {
                case GpuSettingKind.Toggle:
                    // Toggles report "true" or "false", the same strings Apply accepts.
                    list.Add(new(d.Id, d.Name, d.Description, d.Group, d.Kind, true, null, session.GetEnabled(d.Feature) ? "true" : "false", [], 0, 0, 1, d.Parent));
                    break;
                case GpuSettingKind.Choice:
                    list.Add(new(d.Id, d.Name, d.Description, d.Group, d.Kind, true, null, Text(session.GetValue(d.Value!.Value)), d.Choices, 0, 0, 1, d.Parent));
                    break;
                case GpuSettingKind.Number:
                    // A missing or inverted range marks a Number entry unsupported. The step is
                    // raised to at least 1, so a reported step of 0 is shown as 1.
                    if (session.GetRange(d.Value!.Value) is not { } range || range.Max < range.Min)
                    {
                        list.Add(new(d.Id, d.Name, d.Description, d.Group, d.Kind, false, NotSupported, null, [], 0, 0, 1, d.Parent));
                        break;
                    }
                    list.Add(new(d.Id, d.Name, d.Description, d.Group, d.Kind, true, null, Text(session.GetValue(d.Value!.Value)), [], range.Min, range.Max, Math.Max(1, range.Step), d.Parent));
                    break;
                case GpuSettingKind.Action:
                    list.Add(new(d.Id, d.Name, d.Description, d.Group, d.Kind, true, null, null, [], 0, 0, 1, d.Parent));
                    break;
            }
        }

        // Listed by name but not offered, so the boundary is visible.
        list.AddRange(
        [
            GpuSetting.Unsupported("textureFilteringQuality", "Texture Filtering Quality", "Trades texture filtering quality for speed.", GroupQuality, NotInAdlx),
            GpuSetting.Unsupported("surfaceFormatOptimization", "Surface Format Optimization", "Lets the driver change render target formats in older games.", GroupQuality, NotInAdlx),
            GpuSetting.Unsupported("openGlTripleBuffering", "OpenGL Triple Buffering", "Triple buffering for OpenGL games with VSync.", GroupLatency, NotInAdlx),
            GpuSetting.Unsupported("tenBitPixelFormat", "10-Bit Pixel Format", "10-bit output for professional applications.", GroupQuality, NotInAdlx),
        ]);
        return list;
    });

    /// <summary>
    /// Looks up the id in Defs and throws for unknown ids before touching the driver. The true
    /// return only exists because Use needs a result.
    /// </summary>
    public void Apply(string id, string value) => Use(session =>
    {
        var d = Defs.FirstOrDefault(x => x.Id == id) ?? throw new GpuTuningException($"Unknown setting {id}.");
        switch (d.Kind)
        {
            // The when guards send invalid input to default. A toggle value other than "true" or
            // "false" is rejected there, as is a choice not listed exactly in Choices.
            case GpuSettingKind.Toggle when value is "true" or "false":
                session.SetEnabled(d.Feature, value == "true");
                break;
            case GpuSettingKind.Choice when d.Choices!.Any(c => c.Value == value):
                session.SetValue(d.Value!.Value, Parse(value));
                break;
            case GpuSettingKind.Number:
            {
                // Text that is not an integer makes int.Parse throw FormatException, and Use does
                // not translate that exception.
                var number = Parse(value);
                // Values are checked against the driver's live range. With a range of 30 to 300
                // and step 10, 45 gives (45 − 30) % 10 = 5 and is rejected, while 50 passes. A
                // step of 1 or less skips the step test.
                if (session.GetRange(d.Value!.Value) is not { } range || number < range.Min || number > range.Max ||
                    range.Step > 1 && (number - range.Min) % range.Step != 0)
                {
                    throw new GpuTuningException($"{d.Name}: {value} is outside the range the driver accepts.");
                }
                session.SetValue(d.Value!.Value, number);
                break;
            }
            default:
                throw new GpuTuningException($"{d.Name}: '{value}' is not a valid value.");
        }
        return true;
    });

    /// <summary>
    /// Only the shader cache reset is known. Any other id throws before the driver is called.
    /// </summary>
    public void RunAction(string id) => Use(session =>
    {
        if (id != "resetShaderCache")
        {
            throw new GpuTuningException($"Unknown action {id}.");
        }
        session.ResetShaderCache();
        return true;
    });

    public GpuTelemetry ReadTelemetry() => Use(session =>
    {
        var m = session.ReadMetrics();
        // The fan percentage is rpm divided by the maximum rpm. For example, 1500 of 3000 gives
        // 50, and the result is clamped to 0–100. It is null when the rpm is unknown or the
        // maximum is missing or not positive.
        var fan = m.FanRpm is { } rpm && m.FanRpmMax is > 0
            ? Math.Clamp(100.0 * rpm / m.FanRpmMax!.Value, 0, 100) : (double?)null;
        return new GpuTelemetry(
            m.Temperature, m.HotspotTemperature, m.Usage, m.ClockMhz, m.VramClockMhz,
            m.VramUsedMb,
            session.Gpu.VramMb > 0 ? session.Gpu.VramMb : null,
            m.FanRpm, fan, m.BoardPowerWatts ?? m.PowerWatts, null, null, null);
    });

    public FanControl ReadFan() => Use(session =>
    {
        // A null fan description means no fan control, and a reason is returned instead of
        // throwing.
        if (session.GetFan() is not { } f)
        {
            return FanControl.None("Fan control is managed by your system manufacturer or not supported by this GPU.");
        }
        // When fan control exists, all four modes are always offered. The current and default
        // curves, ranges and zero-RPM state come straight from the session.
        return new(true, null, new HashSet<FanMode> { FanMode.Quiet, FanMode.Balanced, FanMode.FullCooling, FanMode.Custom },
            f.SpeedRange, f.TemperatureRange, f.Points, f.DefaultPoints, f.ZeroRpmSupported, f.ZeroRpmOn, null, true);
    });

    public void ApplyFan(FanMode mode, IReadOnlyList<FanPoint> curve, bool? zeroRpm) => Use(session =>
    {
        var fan = session.GetFan() ?? throw new GpuTuningException("Fan control is not supported by this GPU.");
        // The whole curve is validated before anything is written. The rejected index is
        // zero-based, any value of 0 or more means failure, and the message shows it one-based.
        var rejected = session.ValidateFanCurve(curve);
        if (rejected >= 0)
        {
            throw new GpuTuningException($"The driver rejected fan curve point {rejected + 1}; nothing was changed.");
        }
        session.SetFanCurve(curve);
        // A null zeroRpm leaves zero RPM as it is, and the setting is skipped on GPUs that do not
        // support it.
        if (zeroRpm is { } enabled && fan.ZeroRpmSupported)
        {
            session.SetZeroRpm(enabled);
        }
        return true;
    });

    /// <summary>
    /// Returns false and writes nothing when the driver gives no default curve, whether null or
    /// empty. Otherwise it writes the default curve and, when known, the default zero-RPM state.
    /// </summary>
    public bool RestoreFanAutomatic() => Use(session =>
    {
        var fan = session.GetFan() ?? throw new GpuTuningException("Fan control is not supported by this GPU.");
        if (fan.DefaultPoints is not { Count: > 0 } defaults)
        {
            return false;
        }
        session.SetFanCurve(defaults);
        if (fan.ZeroRpmSupported && fan.DefaultZeroRpm is { } on)
        {
            session.SetZeroRpm(on);
        }
        return true;
    });

    /// <summary>
    /// The tri-state answer maps to three facts: true is already optimal, false recommends BIOS and
    /// driver steps, and null is unavailable.
    /// </summary>
    public HardwareFact ResizableBar() => Use(session => session.SmartAccessMemoryEnabled() switch
    {
        true => new HardwareFact("Resizable BAR", "On (Smart Access Memory)", HardwareStatus.AlreadyOptimal),
        false => new HardwareFact(
            "Resizable BAR", "Off", HardwareStatus.ActionRecommended,
            "Enable Above 4G Decoding and Resizable BAR in the BIOS (CSM off), then Smart Access Memory in AMD Software."),
        null => new HardwareFact("Resizable BAR", "Unavailable", HardwareStatus.Unavailable,
            "The AMD driver does not report Smart Access Memory for this GPU."),
    });

    /// <summary>
    /// Invariant culture keeps numbers free of locale separators, so 1000 is always "1000". Text
    /// and C share this format, so values read back for Choice entries match the strings in
    /// Choices.
    /// </summary>
    private static string Text(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Parse accepts only integer text in invariant culture and throws on anything else.
    /// </summary>
    private static int Parse(string v) => int.Parse(v, NumberStyles.Integer, CultureInfo.InvariantCulture);

    private static GpuChoice C(int value, string label) => new(value.ToString(CultureInfo.InvariantCulture), label);

    /// <summary>
    /// Taking the lock means Dispose waits for any running Use call instead of disposing the
    /// session underneath it.
    /// </summary>
    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            _session?.Dispose();
            _session = null;
        }
    }

    /// <summary>
    /// Value is null for toggles and the action, Choices is set only for Choice entries, and Parent
    /// is the id of the toggle the entry depends on.
    /// </summary>
    private sealed record Def(string Id, string Name, string Description, string Group,
        GpuSettingKind Kind, AdlxFeature Feature, AdlxValue? Value = null, IReadOnlyList<GpuChoice>? Choices = null, string? Parent = null);
}
