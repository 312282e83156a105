using System.Diagnostics;
using Tweaker.Core.Engine;

namespace Tweaker.Windows.Handlers;

/// <summary>Builds the handler registry the engine reads and writes every action through.</summary>
public static class WindowsHandlers
{
    public static HandlerRegistry CreateRegistry() => new(new IActionHandler[]
    {
        new RegistryValueHandler(), new RegistryKeyHandler(), new SystemParameterHandler(),
        new PowerSettingHandler(), new PowerSchemeHandler(), new StartupApprovedHandler(),
        new ServiceStartHandler(), new ScheduledTaskHandler(), new BootOptionHandler(),
    });

    /// <summary>Only HKCU is the user's own; every other hive is machine-wide and needs elevation.</summary>
    public static bool HiveRequiresAdmin(string hive) =>
        !hive.Equals("HKCU", StringComparison.OrdinalIgnoreCase)
        && !hive.Equals("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase);

    /// <summary>Runs a tool from System32 and returns its exit code and its output.</summary>
    internal static (int ExitCode, string Output, string Error) RunTool(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, error.Result);
    }

    /// <summary>Runs a tool that changes something; a non-zero exit code throws with the tool's message.</summary>
    internal static void RunToolChecked(string exe, params string[] args)
    {
        var (code, output, error) = RunTool(exe, args);
        if (code != 0)
            throw new InvalidOperationException($"{exe} {string.Join(' ', args)} failed ({code}): {(error + output).Trim()}");
    }
}
