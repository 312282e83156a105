/*
 * Samples Windows performance counters through one PDH query, returning from each Collect one
 * nullable value per path, in the constructor's order.
 */
using System.Runtime.InteropServices;
using Tweaker.Windows.Native;

namespace Tweaker.Windows.Processes;

/// <summary>reads performance counters by their English paths; a counter that cannot be added or read yields null.</summary>
public sealed class PdhSampler : IDisposable
{
    private readonly nint _query;
    /// <summary>
    /// A path that failed to add is stored as 0, which keeps every result at the same position as
    /// its path.
    /// </summary>
    private readonly List<nint> _counters = [];

    public PdhSampler(params string[] paths)
    {
        // If the query cannot open, no counters are added, so Collect returns an empty list rather
        // than one null per path.
        if (NativeMethods.PdhOpenQueryW(null, 0, out _query) != 0) return;
        foreach (var path in paths)
            _counters.Add(NativeMethods.PdhAddEnglishCounterW(_query, path, 0, out var counter) == 0 ? counter : 0);
    }

    public IReadOnlyList<double?> Collect()
    {
        if (_query == 0) return _counters.Select(_ => (double?)null).ToList();
        NativeMethods.PdhCollectQueryData(_query);
        return _counters.Select(c =>
        {
            if (c == 0) return null;
            if (NativeMethods.PdhGetFormattedCounterValue(c, NativeMethods.PDH_FMT_DOUBLE, 0, out var value) != 0) return null;
            return (double?)value.doubleValue;
        }).ToList();
    }

    public void Dispose()
    {
        if (_query != 0) NativeMethods.PdhCloseQuery(_query);
    }
}
