/*
 * Drives AMD's ADLX library through raw interface tables to read and change 3D settings, GPU
 * metrics, manual fan tuning and Smart Access Memory for one GPU. TryOpen loads the library,
 * initialises ADLX and picks a GPU; only then does the private constructor build a session around
 * the system and GPU pointers. Each public call resolves its interface through Acquire, which
 * caches pointers by key until Dispose releases them, then calls a function pointer by slot. ADLX
 * result codes become AdlxException through Check, or null or false through Soft and TryAcquire.
 * Nothing here takes a lock, and the cache dictionary is not thread-safe.
 */
using System.Runtime.InteropServices;

namespace Tweaker.Windows.Gpu;

/// <summary>
/// AMD's ADLX (amdadlx64.dll, installed with AMD Software) through the C interface tables of its
/// SDK headers: every interface is a pointer to a table of function pointers, with Acquire,
/// Release and QueryInterface in slots 0 to 2 (IADLXSystem excepted). The slot numbers below are
/// those tables' orders (ISystem.h, I3DSettings.h, I3DSettings1.h/2.h, IGPUTuning.h,
/// IGPUTuning1.h, IGPUManualFanTuning.h, IPerformanceMonitoring.h). Interfaces are fetched once,
/// kept, and released on Dispose.
/// </summary>
public sealed unsafe class AdlxSession : IAdlxSession
{
    /// <summary>Where a feature's interface comes from, and its IsEnabled / SetEnabled slots (−1: none).</summary>
    private readonly record struct FeatureSlots(int Getter, bool PerGpu, int IsEnabled, int SetEnabled, bool Services1 = false);

    /// <summary>A value's feature, its get / set / range slots (−1: a choice) and the newer interface it needs, if any.</summary>
    private readonly record struct ValueSlots(AdlxFeature Feature, int Get, int Set, int Range, string? Interface = null);

    // IADLX3DSettingsServices: GetAntiLag 3 … GetTessellation 13, GetRadeonSuperResolution 14 (global),
    // GetResetShaderCache 15; IADLX3DSettingsServices1: GetAMDFluidMotionFrames 17 (global).
    // Every feature interface has IsSupported in slot 3.
    private static readonly Dictionary<AdlxFeature, FeatureSlots> Features = new()
    {
        [AdlxFeature.AntiLag] = new(3, true, 4, 5),
        [AdlxFeature.Chill] = new(4, true, 4, 8),
        [AdlxFeature.Boost] = new(5, true, 4, 7),
        [AdlxFeature.Sharpening] = new(6, true, 4, 7),
        [AdlxFeature.EnhancedSync] = new(7, true, 4, 5),
        [AdlxFeature.Vsync] = new(8, true, 4, -1),
        [AdlxFeature.Frtc] = new(9, true, 4, 7),
        [AdlxFeature.Aa] = new(10, true, -1, -1),
        [AdlxFeature.Mlaa] = new(11, true, 4, 5),
        [AdlxFeature.Af] = new(12, true, 4, 6),
        [AdlxFeature.Tessellation] = new(13, true, -1, -1),
        [AdlxFeature.Rsr] = new(14, false, 4, 5),
        [AdlxFeature.Sdk] = new(15, true, -1, -1),
        [AdlxFeature.Afmf] = new(17, false, 4, 5, Services1: true),
    };

    /// <summary>
    /// Maps each value to its feature and its slots. An Interface name means the value lives on a
    /// newer interface obtained by QueryInterface from the feature's own. A Range of −1 makes
    /// GetRange return null.
    /// </summary>
    private static readonly Dictionary<AdlxValue, ValueSlots> Values = new()
    {
        [AdlxValue.ChillMinFps] = new(AdlxFeature.Chill, 6, 9, 5),
        [AdlxValue.ChillMaxFps] = new(AdlxFeature.Chill, 7, 10, 5),
        [AdlxValue.BoostMinResolution] = new(AdlxFeature.Boost, 6, 8, 5),
        [AdlxValue.Vsync] = new(AdlxFeature.Vsync, 5, 6, -1),
        [AdlxValue.FrtcFps] = new(AdlxFeature.Frtc, 6, 8, 5),
        [AdlxValue.AfmfSearchMode] = new(AdlxFeature.Afmf, 9, 10, -1, "IADLX3DAMDFluidMotionFrames1"),
        [AdlxValue.AfmfPerformanceMode] = new(AdlxFeature.Afmf, 11, 12, -1, "IADLX3DAMDFluidMotionFrames1"),
        [AdlxValue.RsrSharpness] = new(AdlxFeature.Rsr, 7, 8, 6),
        [AdlxValue.SharpeningLevel] = new(AdlxFeature.Sharpening, 6, 8, 5),
        [AdlxValue.AaMode] = new(AdlxFeature.Aa, 4, 7, -1),
        [AdlxValue.AaType] = new(AdlxFeature.Aa, 6, 9, -1),
        [AdlxValue.AaLevel] = new(AdlxFeature.Aa, 5, 8, -1),
        [AdlxValue.AfLevel] = new(AdlxFeature.Af, 5, 7, -1),
        [AdlxValue.TessellationMode] = new(AdlxFeature.Tessellation, 4, 6, -1),
        [AdlxValue.TessellationLevel] = new(AdlxFeature.Tessellation, 5, 7, -1),
    };

    /// <summary>
    /// Result codes this class raises itself: NotSupportedCode for a missing slot or missing fan
    /// tuning, and InvalidArgs for a curve whose length differs from the driver's list.
    /// </summary>
    private const int NotSupportedCode = 12, InvalidArgs = 4;
    private readonly nint _library;
    private readonly nint _terminate;
    /// <summary>
    /// The session owns _system and _gpu. Dispose releases _gpu and terminates ADLX, so neither may
    /// be used afterwards.
    /// </summary>
    private readonly void* _system;
    private readonly void* _gpu;
    /// <summary>
    /// Interface pointers keyed by names such as "3d", "fan" or a feature name. A 0 entry records
    /// that the interface was unavailable.
    /// </summary>
    private readonly Dictionary<string, nint> _interfaces = [];
    /// <summary>
    /// Together with _defaultPoints and _defaultZeroRpm, this holds the fan defaults captured by
    /// the session's first GetFan.
    /// </summary>
    private bool _defaultsRead;
    private IReadOnlyList<FanPoint> _defaultPoints = [];
    private bool? _defaultZeroRpm;
    /// <summary>
    /// Null until first read. After that, 0 means no maximum could be found.
    /// </summary>
    private int? _fanRpmMax;
    private bool _disposed;

    private AdlxSession(nint library, nint terminate, void* system, void* gpu)
    {
        _library = library;
        _terminate = terminate;
        _system = system;
        _gpu = gpu;
        byte* name;
        uint vram;
        // Name (slot 7) and VRAM (slot 11) are read once. A failed call falls back to "AMD GPU"
        // and 0.
        Gpu = new AdlxGpu(
            Succeeded(P1(gpu, 7)(gpu, &name)) ? Marshal.PtrToStringUTF8((nint)name) ?? "AMD GPU" : "AMD GPU",
            Succeeded(P1(gpu, 11)(gpu, &vram)) ? vram : 0);
    }

    public AdlxGpu Gpu { get; }

    /// <summary>
    /// Loads amdadlx64.dll from System32 and starts ADLX at the version the library itself reports,
    /// then takes the first discrete AMD GPU, or the first AMD GPU.
    /// </summary>
    public static AdlxOpenStatus TryOpen(out IAdlxSession? session, out string? error)
    {
        session = null;
        // Only System32 is searched for the library.
        if (!NativeLibrary.TryLoad("amdadlx64.dll", typeof(AdlxSession).Assembly, DllImportSearchPath.System32, out var library))
        {
            error = "amdadlx64.dll was not found";
            return AdlxOpenStatus.NotInstalled;
        }
        // Missing entry points are reported as Outdated, and the library is freed before
        // returning.
        if (!NativeLibrary.TryGetExport(library, "ADLXQueryFullVersion", out var query)
            || !NativeLibrary.TryGetExport(library, "ADLXInitialize", out var initialize)
            || !NativeLibrary.TryGetExport(library, "ADLXTerminate", out var terminate))
        {
            NativeLibrary.Free(library);
            error = "amdadlx64.dll lacks the ADLX entry points";
            return AdlxOpenStatus.Outdated;
        }

        ulong version;
        void* system = null;
        // The version the library reports is passed straight to ADLXInitialize, so initialisation
        // asks for exactly what the installed library supports.
        int rc = ((delegate* unmanaged[Cdecl]<ulong*, int>)query)(&version);
        if (Succeeded(rc)) rc = ((delegate* unmanaged[Cdecl]<ulong, void**, int>)initialize)(version, &system);
        if (!Succeeded(rc))
        {
            NativeLibrary.Free(library);
            error = $"ADLXInitialize: {AdlxException.Describe(rc)}";
            // Result 5 maps to Outdated and 8 to NoSupportedGpu. Any other failure is Failed, and
            // in every case the library is already freed.
            return rc switch { 5 => AdlxOpenStatus.Outdated, 8 => AdlxOpenStatus.NoSupportedGpu, _ => AdlxOpenStatus.Failed };
        }

        void* gpu = null;
        // These defaults cover PickGpu returning null without throwing. An exception replaces them
        // with Failed and its message.
        var status = AdlxOpenStatus.NoSupportedGpu;
        error = "ADLX lists no AMD GPU";
        try
        {
            gpu = PickGpu(system);
        }
        catch (AdlxException ex)
        {
            (status, error) = (AdlxOpenStatus.Failed, ex.Message);
        }
        // With no GPU, ADLX is terminated and the library freed here, because no session will
        // exist to do it later.
        if (gpu == null)
        {
            ((delegate* unmanaged[Cdecl]<int>)terminate)();
            NativeLibrary.Free(library);
            return status;
        }
        // From here on, the session owns the library, the terminate entry point and both pointers.
        session = new AdlxSession(library, terminate, system, gpu);
        error = null;
        return AdlxOpenStatus.Ready;
    }

    /// <summary>
    /// A refused interface or a failed IsSupported call counts as unsupported. Only a lost GPU
    /// throws.
    /// </summary>
    public bool IsSupported(AdlxFeature feature) =>
        TryAcquire(() => (nint)Feature(feature)) is var p && p != null && TryBool(p, 3) == true;

    /// <summary>
    /// True when the value's interface, including a newer one fetched by QueryInterface, can be
    /// obtained. The value itself is not read.
    /// </summary>
    public bool IsValueSupported(AdlxValue value) =>
        TryAcquire(() => (nint)ValueInterface(Values[value])) != null;

    public bool GetEnabled(AdlxFeature feature)
    {
        var slot = Features[feature].IsEnabled;
        // Aa, Tessellation and Sdk have −1 for both slots, and Vsync has −1 for SetEnabled. Calls
        // on those slots throw NotSupportedCode without reaching the driver.
        if (slot < 0) throw new AdlxException(NotSupportedCode, $"IsEnabled {feature}");
        return GetBool(Feature(feature), slot, $"IsEnabled {feature}");
    }

    public void SetEnabled(AdlxFeature feature, bool enabled)
    {
        var slot = Features[feature].SetEnabled;
        if (slot < 0) throw new AdlxException(NotSupportedCode, $"SetEnabled {feature}");
        var p = Feature(feature);
        // ADLX booleans are passed as a byte, 1 or 0.
        Check(B1(p, slot)(p, enabled ? (byte)1 : (byte)0), $"SetEnabled {feature}");
    }

    public int GetValue(AdlxValue value)
    {
        var v = Values[value];
        var p = ValueInterface(v);
        int result;
        Check(P1(p, v.Get)(p, &result), $"Get {value}");
        return result;
    }

    public void SetValue(AdlxValue value, int number)
    {
        var v = Values[value];
        var p = ValueInterface(v);
        Check(I1(p, v.Set)(p, number), $"Set {value}");
    }

    public AdlxRange? GetRange(AdlxValue value)
    {
        var v = Values[value];
        // Choice values have no numeric range and return null before any driver call.
        if (v.Range < 0) return null;
        var p = ValueInterface(v);
        var range = stackalloc int[3]; // ADLX_IntRange: minValue, maxValue, step
        Check(P1(p, v.Range)(p, range), $"Range {value}");
        return new AdlxRange(range[0], range[1], range[2]);
    }

    public void ResetShaderCache()
    {
        var p = Feature(AdlxFeature.Sdk);
        // ResetShaderCache takes no argument besides the interface itself.
        Check(((delegate* unmanaged[Stdcall]<void*, int>)Slot(p, 4))(p), "ResetShaderCache");
    }

    /// <summary>IADLXGPUMetrics: usage 4, clock 5, VRAM clock 6, temperature 7, hotspot 8, power 9, board power 10, fan 11, VRAM 12.</summary>
    public AdlxMetrics ReadMetrics()
    {
        // The performance-monitoring service is cached, but each metrics snapshot is a new object,
        // released in finally.
        var perf = Service("perf", 9);
        void* metrics = null;
        Check(P2(perf, 18)(perf, _gpu, &metrics), "GetCurrentGPUMetrics");
        try
        {
            // Real and Whole return null for a metric the driver does not report, so one missing
            // sensor does not fail the whole read.
            return new AdlxMetrics(Real(metrics, 4), Whole(metrics, 5), Whole(metrics, 6), Real(metrics, 7), Real(metrics, 8),
                Real(metrics, 9), Real(metrics, 10), Whole(metrics, 11), FanRpmMax(perf), Whole(metrics, 12));
        }
        finally
        {
            Release(metrics);
        }
    }

    /// <summary>
    /// The fan ranges, curve and zero-RPM state. ADLX has no query for the default curve, so the
    /// curve is kept as the default when the first read of a session finds the GPU at its factory
    /// tuning (IADLXGPUTuningServices::IsAtFactory); otherwise the default is left empty.
    /// </summary>
    public AdlxFanState? GetFan()
    {
        var fan = FanTuning();
        // Null when the GPU has no manual fan tuning.
        if (fan == null) return null;
        var ranges = stackalloc int[6];
        // Fills two ADLX_IntRange triples (min, max, step) side by side. They become the two
        // AdlxRange values below, in the same order.
        Check(P2(fan, 3)(fan, ranges, ranges + 3), "GetFanTuningRanges");
        var points = ReadStates(fan);
        // The zero-RPM state is read only when the feature reports itself supported; otherwise
        // zeroOn stays false.
        bool zeroSupported = TryBool(fan, 8) == true;
        bool zeroOn = zeroSupported && GetBool(fan, 9, "GetZeroRPMState");
        if (!_defaultsRead)
        {
            // The flag is set before the factory check, so even if that check throws, no later
            // call retries. Defaults are never captured after the first GetFan.
            _defaultsRead = true;
            var tuning = Service("tuning", 8);
            byte atFactory;
            // A refused IsAtFactory leaves the defaults empty and null, the same as a GPU that is
            // not at factory tuning.
            if (Soft(P2(tuning, 4)(tuning, _gpu, &atFactory), "IsAtFactory") && atFactory != 0)
            {
                _defaultPoints = points;
                _defaultZeroRpm = zeroSupported ? zeroOn : null;
            }
        }
        return new AdlxFanState(new AdlxRange(ranges[0], ranges[1], ranges[2]), new AdlxRange(ranges[3], ranges[4], ranges[5]),
            points, zeroSupported, zeroOn, _defaultPoints, _defaultZeroRpm);
    }

    public int ValidateFanCurve(IReadOnlyList<FanPoint> points)
    {
        var fan = FanTuning();
        if (fan == null) throw new AdlxException(NotSupportedCode, "IsValidFanTuningStates");
        // A curve whose point count differs from the driver's list throws InvalidArgs here, before
        // validation.
        var list = FilledStates(fan, points);
        int index = -1;
        // The list is released before the result is interpreted, because only rc and index are
        // needed.
        int rc = P2(fan, 6)(fan, list, &index);
        Release(list);
        if (Succeeded(rc)) return -1;
        // −1 means the curve is valid. Otherwise the driver's index of the offending point is
        // returned, for example 2 for the third point. An index outside the curve throws with the
        // driver's code instead.
        return index >= 0 && index < points.Count ? index : throw new AdlxException(rc, "IsValidFanTuningStates");
    }

    public void SetFanCurve(IReadOnlyList<FanPoint> points)
    {
        var fan = FanTuning();
        if (fan == null) throw new AdlxException(NotSupportedCode, "SetFanTuningStates");
        var list = FilledStates(fan, points);
        // The list is released whether or not the driver accepted it, and only then is the result
        // checked.
        int rc = P1(fan, 7)(fan, list);
        Release(list);
        Check(rc, "SetFanTuningStates");
    }

    public void SetZeroRpm(bool enabled)
    {
        var fan = FanTuning();
        if (fan == null) throw new AdlxException(NotSupportedCode, "SetZeroRPMState");
        Check(B1(fan, 10)(fan, enabled ? (byte)1 : (byte)0), "SetZeroRPMState");
    }

    /// <summary>IADLXGPUTuningServices1::GetSmartAccessMemory (slot 18), then IsSupported 3 and IsEnabled 4.</summary>
    public bool? SmartAccessMemoryEnabled()
    {
        // Null when the newer tuning interface cannot be obtained. A lost GPU still throws.
        var tuning1 = TryAcquire(() => (nint)Acquire("tuning1", () => QueryInterface(Service("tuning", 8), "IADLXGPUTuningServices1")));
        if (tuning1 == null) return null;
        void* sam = null;
        // A refused GetSmartAccessMemory gives null rather than throwing.
        if (!Soft(P2(tuning1, 18)(tuning1, _gpu, &sam), "GetSmartAccessMemory")) return null;
        try
        {
            // Null when Smart Access Memory reports itself unsupported or the support query is
            // refused.
            return TryBool(sam, 3) == true ? GetBool(sam, 4, "SmartAccessMemory IsEnabled") : null;
        }
        finally
        {
            Release(sam);
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Interfaces are released before ADLX is terminated and the library unloaded, because
        // Release calls into the library's code. Cached 0 entries are skipped by Release.
        foreach (var p in _interfaces.Values) Release((void*)p);
        _interfaces.Clear();
        Release(_gpu);
        ((delegate* unmanaged[Cdecl]<int>)_terminate)();
        NativeLibrary.Free(_library);
    }

    // ---- interfaces ------------------------------------------------------------------------

    /// <summary>IADLXSystem: Get3DSettingsServices 7, GetGPUTuningServices 8, GetPerformanceMonitoringServices 9.</summary>
    private void* Service(string key, int slot) => Acquire(key, () =>
    {
        void* service = null;
        // IADLXSystem's slots are used directly, as it lacks the usual first three slots. A
        // failure throws, and nothing is cached for that key.
        Check(((delegate* unmanaged[Stdcall]<void*, void**, int>)Slot(_system, slot))(_system, &service), $"IADLXSystem slot {slot}");
        return (nint)service;
    });

    private void* Feature(AdlxFeature feature) => Acquire(feature.ToString(), () =>
    {
        var f = Features[feature];
        // Afmf lives on IADLX3DSettingsServices1, fetched by QueryInterface from the 3D service
        // and cached as "3d1".
        var services = f.Services1
            ? Acquire("3d1", () => QueryInterface(Service("3d", 7), "IADLX3DSettingsServices1"))
            : Service("3d", 7);
        void* result = null;
        // Per-GPU getters take the GPU pointer as an extra argument. The global ones, Rsr and
        // Afmf, do not.
        int rc = f.PerGpu
            ? P2(services, f.Getter)(services, _gpu, &result)
            : P1(services, f.Getter)(services, &result);
        Check(rc, $"Get {feature}");
        return (nint)result;
    });

    /// <summary>
    /// A value that needs a newer interface caches it under the interface's name, so both Afmf
    /// values share one pointer.
    /// </summary>
    private void* ValueInterface(ValueSlots v) => v.Interface is not { } iid
        ? Feature(v.Feature)
        : Acquire(iid, () => QueryInterface(Feature(v.Feature), iid));

    /// <summary>IADLXGPUTuningServices: IsSupportedManualFanTuning 10, GetManualFanTuning 16. Null when unsupported.</summary>
    private void* FanTuning() => Acquire("fan", () =>
    {
        var tuning = Service("tuning", 8);
        byte supported;
        // Returning 0 caches the unsupported result, so FanTuning yields null for the rest of the
        // session without asking the driver again.
        if (!Soft(P2(tuning, 10)(tuning, _gpu, &supported), "IsSupportedManualFanTuning") || supported == 0) return 0;
        void* raw = null;
        Check(P2(tuning, 16)(tuning, _gpu, &raw), "GetManualFanTuning");
        try
        {
            // Only the queried IADLXManualFanTuning pointer is kept; the raw object is released in
            // finally.
            return QueryInterface(raw, "IADLXManualFanTuning");
        }
        finally
        {
            Release(raw);
        }
    });

    /// <summary>IADLXGPUMetricsSupport (GetSupportedGPUMetrics 21): GetGPUFanSpeedRange 19; read once.</summary>
    private int? FanRpmMax(void* perf)
    {
        // A cached 0 means unknown and returns null without another driver call.
        if (_fanRpmMax is { } known) return known > 0 ? known : null;
        void* support = null;
        int min = 0, max = 0;
        // A refused support query or a failed range call stores 0. A lost GPU throws before
        // anything is stored.
        _fanRpmMax = Soft(P2(perf, 21)(perf, _gpu, &support), "GetSupportedGPUMetrics")
                     && Succeeded(P2(support, 19)(support, &min, &max)) ? max : 0;
        Release(support);
        return _fanRpmMax > 0 ? _fanRpmMax : null;
    }

    /// <summary>Cached per key until Dispose; a 0 result (unsupported) is cached too.</summary>
    private void* Acquire(string key, Func<nint> get)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An exception from get propagates and leaves the key uncached, so the next call tries
        // again.
        if (!_interfaces.TryGetValue(key, out var p)) _interfaces[key] = p = get();
        return (void*)p;
    }

    /// <summary>Null when the driver refuses the interface; a lost GPU still throws.</summary>
    private static void* TryAcquire(Func<nint> get)
    {
        try
        {
            return (void*)get();
        }
        catch (AdlxException ex) when (!ex.GpuLost)
        {
            return null;
        }
    }

    // ---- fan tuning state lists (IADLXList: Size 3, At_…List 11; state: GetFanSpeed 3, SetFanSpeed 4, GetTemperature 5, SetTemperature 6)

    private static List<FanPoint> ReadStates(void* fan)
    {
        void* list = null;
        Check(P1(fan, 4)(fan, &list), "GetFanTuningStates");
        try
        {
            var points = new List<FanPoint>();
            // Points come back in list order, each read as temperature and then fan speed.
            for (uint i = 0, n = Size(list); i < n; i++)
            {
                var state = At(list, i);
                try
                {
                    int temperature, speed;
                    Check(P1(state, 5)(state, &temperature), "GetTemperature");
                    Check(P1(state, 3)(state, &speed), "GetFanSpeed");
                    points.Add(new FanPoint(temperature, speed));
                }
                finally
                {
                    // Every list item is released in finally, even when reading it throws.
                    Release(state);
                }
            }
            return points;
        }
        finally
        {
            Release(list);
        }
    }

    /// <summary>The driver's empty state list with the curve written in; the caller releases it.</summary>
    private static void* FilledStates(void* fan, IReadOnlyList<FanPoint> points)
    {
        void* list = null;
        Check(P1(fan, 5)(fan, &list), "GetEmptyFanTuningStates");
        try
        {
            // The driver decides how many points a curve has. For example, a list of 5 states with
            // a 4-point curve throws InvalidArgs.
            if (Size(list) != points.Count) throw new AdlxException(InvalidArgs, "GetEmptyFanTuningStates");
            for (int i = 0; i < points.Count; i++)
            {
                var state = At(list, (uint)i);
                try
                {
                    Check(I1(state, 4)(state, points[i].Speed), "SetFanSpeed");
                    Check(I1(state, 6)(state, points[i].Temperature), "SetTemperature");
                }
                finally
                {
                    Release(state);
                }
            }
            // On success the caller owns the list and must release it.
            return list;
        }
        catch
        {
            // On any failure the partly filled list is released before the exception is rethrown.
            Release(list);
            throw;
        }
    }

    private static uint Size(void* list) => ((delegate* unmanaged[Stdcall]<void*, uint>)Slot(list, 3))(list);

    private static void* At(void* list, uint index)
    {
        void* item = null;
        Check(((delegate* unmanaged[Stdcall]<void*, uint, void**, int>)Slot(list, 11))(list, index, &item), "At");
        return item;
    }

    /// <summary>IADLXSystem::GetGPUs (slot 1); IADLXGPU::Type (slot 5) is 2 for a discrete GPU.</summary>
    private static void* PickGpu(void* system)
    {
        void* list = null;
        Check(((delegate* unmanaged[Stdcall]<void*, void**, int>)Slot(system, 1))(system, &list), "GetGPUs");
        void* chosen = null;
        bool chosenDiscrete = false;
        try
        {
            for (uint i = 0, n = Size(list); i < n; i++)
            {
                var gpu = At(list, i);
                int type = 0;
                // A failed Type call counts as not discrete.
                bool discrete = Succeeded(P1(gpu, 5)(gpu, &type)) && type == 2;
                // The first GPU is kept unless a later one is discrete while the kept one is not.
                // For example, integrated, discrete, discrete keeps the second GPU and releases
                // the first and third.
                if (chosen == null || (discrete && !chosenDiscrete))
                {
                    Release(chosen);
                    chosen = gpu;
                    chosenDiscrete = discrete;
                }
                else
                {
                    Release(gpu);
                }
            }
            // The chosen GPU is returned unreleased, and Dispose releases it later. The list
            // itself is always released.
            return chosen;
        }
        finally
        {
            Release(list);
        }
    }

    // ---- calls -----------------------------------------------------------------------------

    private static nint Slot(void* obj, int index) => (*(nint**)obj)[index];

    // The table's methods take the interface first, then pointers (P1, P2) or one value (I1, B1),
    // and return ADLX_RESULT.
    private static delegate* unmanaged[Stdcall]<void*, void*, int> P1(void* obj, int slot) =>
        (delegate* unmanaged[Stdcall]<void*, void*, int>)Slot(obj, slot);

    private static delegate* unmanaged[Stdcall]<void*, void*, void*, int> P2(void* obj, int slot) =>
        (delegate* unmanaged[Stdcall]<void*, void*, void*, int>)Slot(obj, slot);

    private static delegate* unmanaged[Stdcall]<void*, int, int> I1(void* obj, int slot) =>
        (delegate* unmanaged[Stdcall]<void*, int, int>)Slot(obj, slot);

    private static delegate* unmanaged[Stdcall]<void*, byte, int> B1(void* obj, int slot) =>
        (delegate* unmanaged[Stdcall]<void*, byte, int>)Slot(obj, slot);

    /// <summary>
    /// The interface name is passed as a pinned UTF-16 string, which .NET ends with a null
    /// character.
    /// </summary>
    private static nint QueryInterface(void* obj, string iid)
    {
        void* result = null;
        fixed (char* id = iid)
            Check(P2(obj, 2)(obj, id, &result), $"QueryInterface {iid}");
        return (nint)result;
    }

    private static void Release(void* obj)
    {
        // Release sits in slot 1 of every interface table. Null pointers are ignored, so callers
        // can release without checking.
        if (obj != null) ((delegate* unmanaged[Stdcall]<void*, int>)Slot(obj, 1))(obj);
    }

    private static bool GetBool(void* obj, int slot, string operation)
    {
        byte value;
        Check(P1(obj, slot)(obj, &value), operation);
        return value != 0;
    }

    private static bool? TryBool(void* obj, int slot)
    {
        byte value;
        // The slot number stands in for an operation name and appears only when a lost GPU makes
        // Soft throw.
        return Soft(P1(obj, slot)(obj, &value), $"slot {slot}") ? value != 0 : null;
    }

    private static double? Real(void* obj, int slot)
    {
        double value;
        return Succeeded(P1(obj, slot)(obj, &value)) ? value : null;
    }

    private static int? Whole(void* obj, int slot)
    {
        int value;
        return Succeeded(P1(obj, slot)(obj, &value)) ? value : null;
    }

    /// <summary>ADLX_OK, ADLX_ALREADY_ENABLED and ADLX_ALREADY_INITIALIZED count as success.</summary>
    private static bool Succeeded(int rc) => rc is 0 or 1 or 2;

    /// <summary>False for a refused call, true on success; a lost GPU throws.</summary>
    private static bool Soft(int rc, string operation) =>
        Succeeded(rc) || (new AdlxException(rc, operation) is { GpuLost: true } lost ? throw lost : false);

    /// <summary>
    /// Any code other than 0, 1 or 2 throws with the operation named, and a lost GPU is among
    /// those.
    /// </summary>
    private static void Check(int rc, string operation)
    {
        if (!Succeeded(rc)) throw new AdlxException(rc, operation);
    }
}
