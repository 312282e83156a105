using Tweaker.Core.Logging;
using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Hardware;

/// <summary>
/// Picks the GPU tuning provider for this machine: NVIDIA via NVML, AMD via
/// ADLX, anything else reported explicitly rather than guessed at.
/// </summary>
public static class GpuProviderFactory
{
    public static IGpuTuningProvider Create(ILog log)
    {
        // Only the primary GPU is served; a null result falls through the switch to the
        // unsupported provider.
        var primary = GpuDevices.Primary(GpuDevices.Enumerate());

        // The session opener is passed as a delegate so a provider can reconnect later without
        // going back through this factory.
        return primary?.Vendor switch
        {
            GpuVendor.Nvidia => new NvidiaGpuTuningProvider(primary,
                () => (NvmlSession.TryOpen(out var error), error), log),
            GpuVendor.Amd => new AmdGpuTuningProvider(primary,
                () => (AdlxSession.TryOpen(out var session, out var error), session, error!), log),
            _ => new UnsupportedGpuProvider(primary),
        };
    }
}
