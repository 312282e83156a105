using System.Runtime.InteropServices;

namespace Tweaker.Windows.Gpu;

/// <summary>One NVML reading; anything the driver does not report is null.</summary>
public sealed record NvmlTelemetry(
    uint? TemperatureC, uint? UtilizationPercent, uint? GraphicsClockMhz, uint? MemoryClockMhz,
    ulong? VramUsedMb, ulong? VramTotalMb, uint? FanRpm, uint? FanPercent,
    double? PowerWatts, double? PowerLimitWatts, uint? SlowdownTemperatureC, ulong? ThrottleReasons);

/// <summary>The fan range in percent, whether the fans are under manual control now, and whether NVML can set them.</summary>
public sealed record NvmlFanInfo(uint MinPercent, uint MaxPercent, bool Manual, bool CanSet);

/// <summary>An open NVML session on the first NVIDIA GPU. Calls are not thread-safe; the caller serialises them.</summary>
public interface INvmlSession : IDisposable
{
    string? GpuName { get; }
    string? DriverVersion { get; }
    NvmlTelemetry ReadTelemetry();
    /// <summary>Null when the GPU has no fans NVML can see.</summary>
    NvmlFanInfo? GetFanInfo();
    /// <summary>Sets every fan to a fixed speed; needs administrator rights.</summary>
    void SetFanSpeed(uint percent);
    /// <summary>Hands every fan back to the driver's automatic control.</summary>
    void RestoreAutomaticFan();
    ulong? Bar1TotalMb();
}

/// <summary>
/// NVML (nvml.dll, installed with the display driver) through function pointers from the loaded
/// library. Getters of sensors the GPU lacks return null; a lost GPU always throws
/// <see cref="NvmlException"/>, so the caller can reconnect.
/// </summary>
public sealed unsafe class NvmlSession : INvmlSession
{
    /// <summary>The error TryOpen reports when nvml.dll is absent; the NVIDIA provider compares it.</summary>
    public const string DriverNotInstalled = "NVIDIA driver not installed";

    private const int GpuIsLost = 15, FunctionNotFound = 13;
    private const ulong Mb = 1024 * 1024;
    private readonly nint _library;
    private readonly Dictionary<string, nint> _exports = [];
    private nint _device;
    private bool _disposed;

    private NvmlSession(nint library) => _library = library;

    public string? GpuName { get; private set; }

    public string? DriverVersion { get; private set; }

    /// <summary>
    /// Loads nvml.dll from System32, or from the NVSMI folder older drivers use, initialises NVML and
    /// takes GPU 0. Null with the reason in <paramref name="error"/> when that fails.
    /// </summary>
    public static INvmlSession? TryOpen(out string? error)
    {
        var nvsmi = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvml.dll");
        if (!NativeLibrary.TryLoad("nvml.dll", typeof(NvmlSession).Assembly, DllImportSearchPath.System32, out var library)
            && !NativeLibrary.TryLoad(nvsmi, out library))
        {
            error = DriverNotInstalled;
            return null;
        }

        var session = new NvmlSession(library);
        bool initialised = false;
        try
        {
            Check(((delegate* unmanaged[Cdecl]<int>)session.RequiredExport("nvmlInit_v2"))(), "nvmlInit_v2");
            initialised = true;
            nint device;
            Check(((delegate* unmanaged[Cdecl]<uint, nint*, int>)session.RequiredExport("nvmlDeviceGetHandleByIndex_v2"))(0, &device), "nvmlDeviceGetHandleByIndex_v2");
            session._device = device;
            session.GpuName = session.ReadText("nvmlDeviceGetName", 96, withDevice: true);
            session.DriverVersion = session.ReadText("nvmlSystemGetDriverVersion", 80, withDevice: false);
            error = null;
            return session;
        }
        catch (NvmlException ex)
        {
            if (initialised) session.Dispose();
            else NativeLibrary.Free(library);
            // NVML_ERROR_LIBRARY_NOT_FOUND: a leftover nvml.dll without the driver behind it.
            error = ex.Code == 12 ? DriverNotInstalled : NvmlException.Describe(ex.Code);
            return null;
        }
    }

    public NvmlTelemetry ReadTelemetry()
    {
        uint temperature, slowdown, graphics, memoryClock, milliwatts, limit, fanPercent;
        ulong reasons;
        var utilization = stackalloc uint[2];   // nvmlUtilization_t: gpu, memory
        var memory = stackalloc ulong[3];       // nvmlMemory_t: total, free, used
        var rpm = stackalloc uint[3] { 0x0100000C, 0, 0 }; // nvmlFanSpeedInfo_v1: version, fan 0, speed
        bool hasMemory = Get("nvmlDeviceGetMemoryInfo", memory);
        return new NvmlTelemetry(
            Get("nvmlDeviceGetTemperature", 0, &temperature) ? temperature : null,        // NVML_TEMPERATURE_GPU
            Get("nvmlDeviceGetUtilizationRates", utilization) ? utilization[0] : null,
            Get("nvmlDeviceGetClockInfo", 0, &graphics) ? graphics : null,                // NVML_CLOCK_GRAPHICS
            Get("nvmlDeviceGetClockInfo", 2, &memoryClock) ? memoryClock : null,          // NVML_CLOCK_MEM
            hasMemory ? memory[2] / Mb : null,
            hasMemory ? memory[0] / Mb : null,
            Get("nvmlDeviceGetFanSpeedRPM", rpm) ? rpm[2] : null,
            Get("nvmlDeviceGetFanSpeed_v2", 0, &fanPercent) ? fanPercent : null,
            Get("nvmlDeviceGetPowerUsage", &milliwatts) ? milliwatts / 1000.0 : null,
            Get("nvmlDeviceGetEnforcedPowerLimit", &limit) ? limit / 1000.0 : null,
            Get("nvmlDeviceGetTemperatureThreshold", 1, &slowdown) ? slowdown : null,    // NVML_TEMPERATURE_THRESHOLD_SLOWDOWN
            // Newer drivers name the throttle reasons "clock event reasons"; the bits are the same.
            Get("nvmlDeviceGetCurrentClocksEventReasons", &reasons) || Get("nvmlDeviceGetCurrentClocksThrottleReasons", &reasons) ? reasons : null);
    }

    public NvmlFanInfo? GetFanInfo()
    {
        uint fans, min = 0, max = 0;
        int policy;
        if (!Get("nvmlDeviceGetNumFans", &fans) || fans == 0) return null;
        bool range = Export("nvmlDeviceGetMinMaxFanSpeed") is not 0 and var minMax
            && Ok(((delegate* unmanaged[Cdecl]<nint, uint*, uint*, int>)minMax)(_device, &min, &max), "nvmlDeviceGetMinMaxFanSpeed");
        // NVML_FAN_POLICY_MANUAL = 1; the policy query exists only where the driver also lets NVML set the fans.
        bool policyKnown = Get("nvmlDeviceGetFanControlPolicy_v2", 0, &policy);
        return new NvmlFanInfo(range ? min : 0, range ? max : 100, policyKnown && policy == 1, range && policyKnown);
    }

    public void SetFanSpeed(uint percent)
    {
        var set = (delegate* unmanaged[Cdecl]<nint, uint, uint, int>)RequiredExport("nvmlDeviceSetFanSpeed_v2");
        for (uint fan = 0, count = FanCount(); fan < count; fan++)
            Check(set(_device, fan, percent), "nvmlDeviceSetFanSpeed_v2");
    }

    public void RestoreAutomaticFan()
    {
        var reset = (delegate* unmanaged[Cdecl]<nint, uint, int>)RequiredExport("nvmlDeviceSetDefaultFanSpeed_v2");
        for (uint fan = 0, count = FanCount(); fan < count; fan++)
            Check(reset(_device, fan), "nvmlDeviceSetDefaultFanSpeed_v2");
    }

    public ulong? Bar1TotalMb()
    {
        var bar1 = stackalloc ulong[3]; // nvmlBAR1Memory_t: total, free, used
        return Get("nvmlDeviceGetBAR1MemoryInfo", bar1) ? bar1[0] / Mb : null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        if (Export("nvmlShutdown") is not 0 and var shutdown) ((delegate* unmanaged[Cdecl]<int>)shutdown)();
        NativeLibrary.Free(_library);
        _disposed = true;
    }

    private uint FanCount()
    {
        uint fans;
        Check(((delegate* unmanaged[Cdecl]<nint, uint*, int>)RequiredExport("nvmlDeviceGetNumFans"))(_device, &fans), "nvmlDeviceGetNumFans");
        return fans;
    }

    private string? ReadText(string name, int size, bool withDevice)
    {
        var buffer = stackalloc byte[size];
        var f = RequiredExport(name);
        int rc = withDevice
            ? ((delegate* unmanaged[Cdecl]<nint, byte*, uint, int>)f)(_device, buffer, (uint)size)
            : ((delegate* unmanaged[Cdecl]<byte*, uint, int>)f)(buffer, (uint)size);
        return Ok(rc, name) ? Marshal.PtrToStringUTF8((nint)buffer) : null;
    }

    // Every getter used here has the shape f(device, out) or f(device, arg, out).
    // A function this driver's NVML lacks reads as an absent sensor.
    private bool Get(string name, void* result) =>
        Export(name) is not 0 and var f && Ok(((delegate* unmanaged[Cdecl]<nint, void*, int>)f)(_device, result), name);

    private bool Get(string name, int arg, void* result) =>
        Export(name) is not 0 and var f && Ok(((delegate* unmanaged[Cdecl]<nint, int, void*, int>)f)(_device, arg, result), name);

    private nint Export(string name)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_exports.TryGetValue(name, out var f))
            _exports[name] = f = NativeLibrary.TryGetExport(_library, name, out var export) ? export : 0;
        return f;
    }

    private nint RequiredExport(string name) => Export(name) is not 0 and var f ? f : throw new NvmlException(FunctionNotFound, name);

    /// <summary>Success is true, an absent sensor or refused query false; a lost GPU throws.</summary>
    private static bool Ok(int rc, string name) => rc == 0 || (rc == GpuIsLost ? throw new NvmlException(rc, name) : false);

    private static void Check(int rc, string name)
    {
        if (rc != 0) throw new NvmlException(rc, name);
    }
}
