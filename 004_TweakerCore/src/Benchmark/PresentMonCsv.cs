using System.Globalization;

namespace Tweaker.Core.Benchmark;

/// <summary>One present from a PresentMon CSV. The busy times are null when the capture has no such column.</summary>
public sealed record PresentMonFrame(string Application, double FrameTimeMs, double? GpuBusyMs, double? CpuBusyMs);

/// <summary>The frames of one application, in capture order.</summary>
public sealed record FrameSeries(string Application, double[] FrameTimesMs, double?[] GpuBusyMs, double?[] CpuBusyMs);

/// <summary>Reads PresentMon CSV captures, 1.x (<c>msBetweenPresents</c>, <c>msGPUActive</c>) and
/// 2.x (<c>MsBetweenPresents</c>, <c>MsGPUBusy</c>, <c>MsCPUBusy</c>; 2.0's <c>FrameTime</c>, <c>GPUBusy</c>,
/// <c>CPUBusy</c>) alike: columns are matched by name, ignoring case.</summary>
public static class PresentMonCsv
{
    private static readonly string[] FrameTimeColumns = ["MsBetweenPresents", "FrameTime"];
    private static readonly string[] GpuBusyColumns = ["MsGPUBusy", "GPUBusy", "MsGPUActive"];
    private static readonly string[] CpuBusyColumns = ["MsCPUBusy", "CPUBusy"];

    /// <summary>All frames in the file. Throws IOException when the file cannot be read and
    /// InvalidDataException when it is not a PresentMon capture or holds no frames.</summary>
    public static IReadOnlyList<PresentMonFrame> Read(string csvPath)
    {
        using var reader = new StreamReader(csvPath);
        var header = reader.ReadLine() ?? throw new InvalidDataException($"{Path.GetFileName(csvPath)} is empty.");
        var names = header.Split(',').Select(h => h.Trim().Trim('"')).ToArray();
        int Find(params string[] candidates) =>
            candidates.Select(c => Array.FindIndex(names, n => n.Equals(c, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(i => i >= 0, -1);
        int app = Find("Application"), ft = Find(FrameTimeColumns),
            gpu = Find(GpuBusyColumns), cpu = Find(CpuBusyColumns);
        if (app < 0 || ft < 0)
            throw new InvalidDataException($"{Path.GetFileName(csvPath)} is not a PresentMon capture (no Application or frame time column).");

        var frames = new List<PresentMonFrame>();
        while (reader.ReadLine() is { } line)
        {
            var cells = line.Split(',');
            // A short row is the cut-off last line of an interrupted capture; a frame time of
            // zero is the first present of a swap chain.
            if (cells.Length < names.Length || Number(cells[ft]) is not { } frameTime || frameTime <= 0) continue;
            frames.Add(new PresentMonFrame(
                cells[app].Trim().Trim('"'),
                frameTime,
                gpu >= 0 ? Number(cells[gpu]) : null,
                cpu >= 0 ? Number(cells[cpu]) : null));
        }
        return frames.Count > 0 ? frames : throw new InvalidDataException($"{Path.GetFileName(csvPath)} holds no frames.");
    }

    /// <summary>The frames of <paramref name="process"/> (case and ".exe" ignored), or with no
    /// process the application with the most frames.</summary>
    public static FrameSeries SelectMain(IReadOnlyList<PresentMonFrame> rows, string? process = null)
    {
        var wanted = string.IsNullOrWhiteSpace(process) ? null : Bare(process);
        var main = rows
            .Where(r => wanted is null || Bare(r.Application).Equals(wanted, StringComparison.OrdinalIgnoreCase))
            .GroupBy(r => r.Application, StringComparer.OrdinalIgnoreCase)
            .MaxBy(g => g.Count())
            ?.ToList()
            ?? throw new InvalidDataException(wanted is null ? "The capture holds no frames." : $"The capture holds no frames of {process}.");
        return new FrameSeries(main[0].Application,
            [.. main.Select(f => f.FrameTimeMs)], [.. main.Select(f => f.GpuBusyMs)], [.. main.Select(f => f.CpuBusyMs)]);
    }

    private static string Bare(string name) =>
        name.Trim().EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Trim()[..^4] : name.Trim();

    /// <summary>"NA" and blanks read as null.</summary>
    private static double? Number(string cell) =>
        double.TryParse(cell.Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
}
