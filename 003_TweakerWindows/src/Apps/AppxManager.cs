/*
 * Lists, removes and re-registers Store packages by running Windows PowerShell with the Appx
 * cmdlets and reading back JSON or error text. List turns Get-AppxPackage output into InstalledApp
 * records and reads display names from each package's AppxManifest.xml. Remove and Register go
 * through Run, which turns the exit code and standard error into a null-or-message result. Every
 * call starts a fresh powershell.exe process, so no state is shared between calls.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Tweaker.Windows.Apps;

/// <summary>Store packages through the PowerShell Appx cmdlets: list, remove, register again from a manifest.</summary>
public static class AppxManager
{
    /// <summary>The current user's packages; empty on a system without Appx.</summary>
    public static IReadOnlyList<InstalledApp> List(CancellationToken ct)
    {
        // Off Windows there is no Appx, so an empty list is returned without starting a process.
        if (!OperatingSystem.IsWindows()) return [];
        // Passing @(...) through -InputObject keeps the output a JSON array even for zero or one
        // package, which EnumerateArray below needs. SignatureKind is cast to a string so the JSON
        // carries its name rather than a number.
        var (code, output, error) = PowerShell(
            "ConvertTo-Json -Compress -InputObject @(Get-AppxPackage | Select-Object Name,PackageFullName,Version,"
            + "Publisher,InstallLocation,IsFramework,NonRemovable,@{n='Kind';e={[string]$_.SignatureKind}})", ct);
        // A non-zero exit throws with the standard error text instead of parsing partial output.
        if (code != 0) throw new InvalidOperationException("Get-AppxPackage failed: " + error);
        using var json = JsonDocument.Parse(output);
        return [.. json.RootElement.EnumerateArray().Select(p =>
        {
            var name = p.GetProperty("Name").GetString()!;
            var location = Text(p, "InstallLocation");
            // The manifest DisplayName is used when it is plain text, otherwise the package Name.
            // A missing or unparsable version becomes 0.0, and only a Kind of exactly "System"
            // marks a system package.
            return new InstalledApp(name, p.GetProperty("PackageFullName").GetString()!,
                ManifestText(location, "DisplayName") ?? name,
                Version.TryParse(Text(p, "Version"), out var v) ? v : new Version(0, 0),
                Text(p, "Publisher"), location,
                Flag(p, "IsFramework"), Flag(p, "NonRemovable"),
                Text(p, "Kind") == "System");
        })];
    }

    /// <summary>Null when removed, otherwise the error text.</summary>
    public static string? Remove(string packageFullName) =>
        Run($"Remove-AppxPackage -Package {Quote(packageFullName)}");

    /// <summary>Registers a package again from its AppxManifest.xml; null when it worked.</summary>
    public static string? Register(string manifestPath) =>
        Run($"Add-AppxPackage -Register {Quote(manifestPath)} -DisableDevelopmentMode");

    /// <summary>The package's AppxManifest.xml, null when there is none.</summary>
    public static string? ManifestOf(string? installLocation)
    {
        if (string.IsNullOrEmpty(installLocation)) return null;
        var path = Path.Combine(installLocation, "AppxManifest.xml");
        return File.Exists(path) ? path : null;
    }

    /// <summary>The manifest's description, null when missing or only a resource reference.</summary>
    public static string? ManifestDescription(string? installLocation) => ManifestText(installLocation, "Description");

    private static string? ManifestText(string? installLocation, string property)
    {
        if (ManifestOf(installLocation) is not { } path) return null;
        try
        {
            // Elements are matched by local name, so the manifest's namespace does not matter. The
            // first Properties element is used, and a missing element at any step yields null.
            var value = XDocument.Load(path).Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Properties")
                ?.Elements().FirstOrDefault(e => e.Name.LocalName == property)?.Value.Trim();
            // An ms-resource: value points into the package's resources rather than holding text,
            // so it is treated like an absent value.
            return string.IsNullOrEmpty(value) || value.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase) ? null : value;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a JSON string counts. A null, a number or a missing property gives null.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Flag(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Builds a single-quoted PowerShell literal and doubles any embedded quotes: a'b becomes
    /// 'a''b', so the value cannot end the literal early.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    private static string? Run(string command)
    {
        // The cmdlets can fail without a terminating error, so $? is checked to force exit code 1.
        var (code, _, error) = PowerShell(command + "; if (-not $?) { exit 1 }", CancellationToken.None);
        // Null only when the exit code is 0 and standard error is empty. Otherwise the error text
        // is returned, or, for exit 1 with nothing on standard error, "PowerShell exited with 1.".
        return code == 0 && error.Length == 0 ? null : error.Length > 0 ? error : $"PowerShell exited with {code}.";
    }

    private static (int Code, string Output, string Error) PowerShell(string command, CancellationToken ct)
    {
        // Windows PowerShell is started by its full System32 path, with no shell and no window,
        // and both output streams captured.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument separately. The command prefix sets console output to
        // UTF-8 to match StandardOutputEncoding and turns progress display off.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                     "[Console]::OutputEncoding=[Text.Encoding]::UTF8; $ProgressPreference='SilentlyContinue'; " + command })
            start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // Cancellation kills the whole process tree. An InvalidOperationException from a process
        // that has already exited is ignored.
        using var kill = ct.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        // Standard error is drained in the background while standard output is read, so neither
        // pipe can fill and stall the process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A cancelled run throws OperationCanceledException here instead of returning the output
        // of a killed process.
        ct.ThrowIfCancellationRequested();
        return (process.ExitCode, output, error.Result.Trim());
    }
}
