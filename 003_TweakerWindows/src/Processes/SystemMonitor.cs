using System.Runtime.InteropServices;
using Tweaker.Core.Benchmark;
using Tweaker.Windows.Native;

namespace Tweaker.Windows.Processes;

/// <summary>
/// System load: total and busiest-core CPU, the summed 3D engine load of the GPUs and memory.
/// Rate counters need two reads, so the first sample reads 0 CPU.
/// </summary>
public sealed class SystemMonitor : IDisposable
{
    private readonly PdhSampler _cpu = new([@"\Processor(_Total)\% Processor Time",
        .. Enumerable.Range(0, Environment.ProcessorCount).Select(i => $@"\Processor({i})\% Processor Time")]);
    private readonly nint _gpuQuery;
    private readonly nint _gpuCounter;
    private readonly Lock _lock = new();
    private readonly List<TelemetrySample> _samples = [];
    private Timer? _timer;

    public SystemMonitor()
    {
        if (NativeMethods.PdhOpenQueryW(null, 0, out _gpuQuery) == 0
            && NativeMethods.PdhAddEnglishCounterW(_gpuQuery, @"\GPU Engine(*engtype_3D)\Utilization Percentage", 0, out _gpuCounter) != 0)
            _gpuCounter = 0;
    }

    public TelemetrySample SampleOnce()
    {
        using (_lock.EnterScope())
        {
            var cpu = _cpu.Collect();
            var memory = SystemMemory.Read();
            return new TelemetrySample(DateTimeOffset.Now, cpu.FirstOrDefault() ?? 0,
                cpu.Skip(1).Select(v => v ?? 0).DefaultIfEmpty().Max(), Gpu3D(), memory.TotalMb, memory.AvailableMb);
        }
    }

    /// <summary>Samples every <paramref name="interval"/> until <see cref="Stop"/>.</summary>
    public void Start(TimeSpan interval)
    {
        SampleOnce();
        _timer = new Timer(_ =>
        {
            var sample = SampleOnce();
            using (_lock.EnterScope()) _samples.Add(sample);
        }, null, interval, interval);
    }

    /// <summary>Stops sampling and returns the samples taken since <see cref="Start"/>.</summary>
    public IReadOnlyList<TelemetrySample> Stop()
    {
        _timer?.Dispose();
        _timer = null;
        using (_lock.EnterScope()) return [.. _samples];
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _cpu.Dispose();
        if (_gpuQuery != 0) NativeMethods.PdhCloseQuery(_gpuQuery);
    }

    /// <summary>The 3D engines' utilisation summed over all instances, capped at 100; null without a GPU counter.</summary>
    private double? Gpu3D()
    {
        if (_gpuCounter == 0 || NativeMethods.PdhCollectQueryData(_gpuQuery) != 0) return null;
        uint size = 0;
        if (NativeMethods.PdhGetFormattedCounterArrayW(_gpuCounter, NativeMethods.PDH_FMT_DOUBLE, ref size, out _, 0) != NativeMethods.PDH_MORE_DATA)
            return 0;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (NativeMethods.PdhGetFormattedCounterArrayW(_gpuCounter, NativeMethods.PDH_FMT_DOUBLE, ref size, out var count, buffer) != 0)
                return 0;
            var stride = Marshal.SizeOf<NativeMethods.PDH_FMT_COUNTERVALUE_ITEM>();
            double sum = 0;
            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<NativeMethods.PDH_FMT_COUNTERVALUE_ITEM>(buffer + i * stride);
                if (item.FmtValue.CStatus == 0) sum += item.FmtValue.doubleValue;
            }
            return Math.Min(100, sum);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
