using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tweaker.Core.Benchmark;
using Tweaker.Windows;
using Tweaker.Windows.Processes;

namespace Tweaker.Runtime.Benchmark;

/// <summary>A frame capture request.</summary>
/// <param name="Process">Executable name, e.g. game.exe.</param>
/// <param name="DurationSeconds">Capture length, 1–3600.</param>
/// <param name="OutputFile">Where the PresentMon CSV is written.</param>
/// <param name="WarmupSeconds">Countdown before capture starts.</param>
public sealed partial record CaptureRequest(string Process, int DurationSeconds, string OutputFile, int WarmupSeconds = 0)
{
    /// <summary>Accepted image names: Unicode letters/digits, space, _, ., -, parentheses and +,
    /// with a .exe suffix and no path separators.</summary>
    public static bool IsValidProcessName(string name) => ProcessNamePattern().IsMatch(name);

    /// <summary>
    /// The leading class has no slash, backslash or colon, so a name can never carry a path; the
    /// length limit of 1 to 120 covers the part before .exe.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N} _.\-()+]{1,120}\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex ProcessNamePattern();
}

/// <summary>Outcome of analysing a PresentMon CSV.</summary>
public sealed record CaptureResult(
    string File, FrameStats Stats, TelemetrySummary? Telemetry, BottleneckReport Bottleneck)
{
    /// <summary>Convert to a run record.</summary>
    public RunRecord ToRun() => new() { File = File, Stats = Stats, Telemetry = Telemetry, Bottleneck = Bottleneck };
}

/// <summary>CSV → stats + bottleneck, shared by capture and merge inputs.</summary>
public static class CaptureAnalysis
{
    /// <summary>Parses the PresentMon CSV, selects the main process and compiles the statistics.</summary>
    public static CaptureResult Analyze(
        string csv, string process, IReadOnlyList<TelemetrySample>? samples)
    {
        var rows = PresentMonCsv.Read(csv);
        var stats = FrameStats.Compute(PresentMonCsv.SelectMain(rows, process));
        var tel = samples == null ? null : TelemetrySummary.From(samples);
        return new CaptureResult(csv, stats, tel, BottleneckAnalyzer.Analyze(stats, tel));
    }
}

/// <summary>PresentMon-based capture.</summary>
public sealed class PresentMonCaptureProvider(string presentMonExe) : ICaptureProvider
{
    public string Name => "PresentMon";

    public async Task<CaptureResult> CaptureAsync(
        CaptureRequest request, IProgress<string>? progress, CancellationToken ct)
    {
        if (!CaptureRequest.IsValidProcessName(request.Process))
            throw new ArgumentException($"'{request.Process}' is not a valid executable name (for example game.exe).", nameof(request));
        if (request.DurationSeconds is < 1 or > 3600) throw new ArgumentOutOfRangeException(nameof(request), "Duration must be 1–3600 s.");
        // The path is resolved to an absolute form before validation, so the quote and extension
        // checks apply to what is actually passed on.
        var output = Path.GetFullPath(request.OutputFile);
        // Reject paths cmd.exe quoting can't survive; also keeps us from writing arbitrary filenames.
        if (output.Contains('"') || !output.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The output must be a .csv file path.", nameof(request));
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // A stale CSV from an earlier run is deleted first, so the existence check after the run
        // only passes for fresh output.
        if (File.Exists(output)) File.Delete(output);

        // The countdown is cancellable; with zero or a negative warmup the loop is skipped and
        // capture starts at once.
        for (var s = request.WarmupSeconds; s > 0; s--)
        {
            progress?.Report($"Warming up, capture starts in {s} s");
            await Task.Delay(1000, ct);
        }

        using var monitor = new SystemMonitor();
        // Load is sampled once per second for the whole capture, including any elevation prompt.
        monitor.Start(TimeSpan.FromSeconds(1));
        progress?.Report($"Capturing {request.Process} ({request.DurationSeconds} s)");
        string[] args =
        [
            "--process_name", request.Process,
            "--output_file", output,
            "--timed", request.DurationSeconds.ToString(CultureInfo.InvariantCulture),
            "--terminate_after_timed",
            "--no_console_stats",
            // Clear any leftover ETW session from a crashed previous run.
            "--stop_existing_session",
            "--session_name", "TweakerCapture",
        ];
        // Try as a normal user first; if that fails and we are not elevated, retry with elevation.
        var started = await RunAsync(args, elevate: false, request.DurationSeconds, ct);
        // Elevation is retried only when the process is not already elevated, since a second
        // elevated attempt could not change the outcome.
        if (!started && !Platform.IsElevated())
        {
            progress?.Report("PresentMon needs administrator rights for ETW. Confirm the UAC prompt");
            started = await RunAsync(args, elevate: true, request.DurationSeconds, ct);
        }
        // Telemetry is stopped before the output check, so sampling ends even when the capture
        // produced nothing and an exception follows.
        var telemetry = monitor.Stop();
        if (!started || !File.Exists(output))
            throw new InvalidOperationException($"PresentMon returned no data. Is '{request.Process}' running and rendering frames?");

        // The path is passed in as the csv argument and is also stored as the result's File.
        var result = CaptureAnalysis.Analyze(output, request.Process, telemetry);

        // Save the telemetry so it can be merged later (without re-capturing).
        File.WriteAllText(Path.ChangeExtension(output, ".telemetry.json"),
            JsonSerializer.Serialize(telemetry, Core.Json.Options));
        progress?.Report($"Done: avg {result.Stats.AvgFps:F1} FPS, 1% low {result.Stats.Low1Average:F1}");
        return result;
    }

    private async Task<bool> RunAsync(
        IReadOnlyList<string> args, bool elevate, int durationSeconds, CancellationToken ct)
    {
        // --terminate_after_timed stops PresentMon after --timed seconds; the outer timeout
        // adds 60 s headroom so PresentMon normally stops before the timeout triggers.
        var exe = Authenticode.OpenVerified(presentMonExe, PresentMonTool.Signer, out var verifyError)
            ?? throw new InvalidOperationException($"PresentMon was not started: {verifyError}");
        // Signature verification happens on every attempt, and the verified handle stays open
        // until the process has been started.
        var psi = new ProcessStartInfo(exe.Path)
        {
            UseShellExecute = elevate,
            Verb = elevate ? "runas" : "",
            CreateNoWindow = !elevate,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // Shell execution with the runas verb ignores ArgumentList, so elevated starts need a
        // single joined string; values containing a space are wrapped in quotes, which the output
        // path check relies on by rejecting any double quote.
        if (elevate)
            psi.Arguments = string.Join(' ', args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
        else foreach (var a in args) psi.ArgumentList.Add(a);
        Process? proc;
        using (exe)
        {
            try
            {
                proc = Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
            {
                // UAC cancelled.
                return false;
            }
        }
        if (proc is null) return false;
        using var _ = proc;
        using var watch = CancellationTokenSource.CreateLinkedTokenSource(ct);
        watch.CancelAfter(TimeSpan.FromSeconds(durationSeconds + 60));
        try { await proc.WaitForExitAsync(watch.Token); }
        catch (OperationCanceledException)
        {
            // Make sure a PresentMon process left over by a cancel or timeout doesn't keep holding recordings.
            try { proc.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* Already exited. */ }
            // A cancel from the caller surfaces as cancellation; only the internal deadline of
            // duration plus 60 s becomes a timeout.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException("PresentMon did not exit in time");
        }
        // A non-zero exit is treated like a failed start, which lets the caller retry with
        // elevation.
        return proc.ExitCode == 0;
    }
}
