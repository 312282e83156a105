using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Tweaker.Runtime.Maintenance;

public sealed record DriveOptimizeResult(bool Success, string? Error);

/// <summary>Windows' own drive optimisation (defrag.exe), with its progress.</summary>
public static partial class DriveOptimizer
{
    /// <summary>Opens Optimize Drives, which asks for administrator rights itself.</summary>
    public static void OpenWindowsTool() =>
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "dfrgui.exe")) { UseShellExecute = true })?.Dispose();

    /// <summary>Runs the optimisation Windows picks for the drive (defragmentation for a hard disk). Needs administrator rights.</summary>
    /// <param name="driveLetter">"D", "D:" or "D:\".</param>
    public static async Task<DriveOptimizeResult> OptimizeAsync(string driveLetter, IProgress<int> percent)
    {
        var letter = char.ToUpperInvariant(driveLetter.Trim().FirstOrDefault());
        if (letter is < 'A' or > 'Z') return new(false, $"'{driveLetter}' is not a drive letter.");
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "defrag.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // /O picks the right optimisation for the media, /U prints progress, /V the full report.
        foreach (var a in new[] { letter + ":", "/O", "/U", "/V" }) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("defrag.exe could not be started.");
        var errors = process.StandardError.ReadToEndAsync();
        var last = "";
        var line = new StringBuilder();
        var buffer = new char[256];
        int read;
        // Progress lines are rewritten in place with a carriage return, so both ends of line count.
        while ((read = await process.StandardOutput.ReadAsync(buffer)) > 0)
            foreach (var c in buffer.AsSpan(0, read))
            {
                if (c is not ('\r' or '\n')) { line.Append(c); continue; }
                var text = line.ToString().Trim();
                line.Clear();
                if (text.Length == 0) continue;
                last = text;
                if (Percent().Match(text) is { Success: true } m)
                    percent.Report(Math.Clamp(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 0, 100));
            }
        await process.WaitForExitAsync();
        var error = (await errors).Trim();
        return process.ExitCode == 0
            ? new(true, null)
            : new(false, error.Length > 0 ? error : last.Length > 0 ? last : $"defrag.exe ended with code {process.ExitCode}.");
    }

    [GeneratedRegex(@"(\d{1,3})\s*%")]
    private static partial Regex Percent();
}
