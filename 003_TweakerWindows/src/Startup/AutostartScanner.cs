/*
 * Collects the programs that start with Windows from three Run registry keys and both Startup
 * folders into one list of AutostartEntry records. Scan calls RunKey for each key and Folder for
 * each folder. Each of those works out a command line and an executable path and passes them to
 * Entry. Entry looks up the executable's file name in the knowledge base and reads the
 * StartupApproved flag for the entry's hive, approved folder and value name. Shortcut resolves
 * .lnk files through the WScript.Shell COM object.
 */
using Tweaker.Core.Knowledge;
using Tweaker.Core.Model;
using Tweaker.Windows.Handlers;

namespace Tweaker.Windows.Startup;

/// <summary>
/// The programs that start with Windows: the Run keys (user, machine, 32-bit) and both Startup folders,
/// each with its Explorer\StartupApproved state and what the knowledge base knows about it.
/// </summary>
public sealed class AutostartScanner(KnowledgeBase knowledge)
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly StartupApprovedHandler Approval = new();

    /// <summary>Empty on a system without a registry.</summary>
    public IReadOnlyList<AutostartEntry> Scan()
    {
        // Off Windows no registry or folder is read, so the list is empty.
        if (!OperatingSystem.IsWindows()) return [];
        var entries = new List<AutostartEntry>();
        RunKey(entries, "HKCU", Run, StartupLocation.CurrentUser, "Run");
        RunKey(entries, "HKLM", Run, StartupLocation.LocalMachine, "Run");
        RunKey(entries, "HKLM", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", StartupLocation.LocalMachineWow, "Run32");
        Folder(entries, "HKCU", Environment.GetFolderPath(Environment.SpecialFolder.Startup));
        Folder(entries, "HKLM", Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
        return entries;
    }

    private void RunKey(List<AutostartEntry> entries, string hive, string path, StartupLocation location, string approvedFolder)
    {
        using var key = RegValue.Open(hive, path, writable: false);
        // A Run key that does not exist adds no entries.
        if (key is null) return;
        // The empty name is the key's default value and is skipped, as are values that are not
        // strings; the value name serves as both the display name and the StartupApproved name.
        foreach (var name in key.GetValueNames().Where(n => n.Length > 0))
            if (key.GetValue(name) is string command)
                entries.Add(Entry(hive, location, approvedFolder, name, name, command, Executable(command)));
    }

    private void Folder(List<AutostartEntry> entries, string hive, string folder)
    {
        // GetFolderPath gives an empty string when the folder is not defined on this system.
        if (folder.Length == 0 || !Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            var fileName = Path.GetFileName(file);
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            // Files that are not shortcuts are their own target with no arguments.
            var (target, arguments) = fileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? Shortcut(file) : (file, "");
            // For example, target C:\App\app.exe with arguments -min gives "C:\App\app.exe" -min.
            var command = arguments.Length == 0 ? target : $"\"{target}\" {arguments}";
            // The StartupApproved value name keeps the extension (App.lnk), while the display name
            // drops it (App).
            entries.Add(Entry(hive, StartupLocation.Folder, "StartupFolder", fileName, Path.GetFileNameWithoutExtension(file), command, target));
        }
    }

    private AutostartEntry Entry(string hive, StartupLocation location, string approvedFolder, string valueName, string name, string command, string executable)
    {
        // Keeps only the file name after either separator: C:\Tools\app.exe gives app.exe. A path
        // ending in a separator gives an empty name, which skips the lookup.
        var exe = executable.Split('\\', '/')[^1];
        // The assessment is the known note, an empty string for a known program without a note, or
        // the catalogue message when the program is unknown.
        var known = exe.Length > 0 ? knowledge.Find(exe) : null;
        return new AutostartEntry(
            $"{hive}\\{approvedFolder}\\{valueName}", name, known?.Product, command, hive, location,
            known?.Note ?? (known is null ? "Not in Tweaker's catalogue. Turning it off only stops the automatic start." : ""),
            known?.Category ?? ProcessCategory.Unknown,
            StartupApprovedHandler.IsEnabled(Approval.Read(new StartupApprovedAction { Hive = hive, Folder = approvedFolder, Name = valueName })),
            approvedFolder, valueName);
    }

    /// <summary>The executable of a command line: the quoted part, or everything up to ".exe", or the first word.</summary>
    private static string Executable(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command.Trim());
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            // A missing closing quote takes everything after the opening quote.
            return end < 0 ? text[1..] : text[1..end];
        }
        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // For example, C:\Program Files\App\app.exe -x gives C:\Program Files\App\app.exe, because
        // the cut includes the four characters of ".exe".
        if (exe >= 0) return text[..(exe + 4)];
        var space = text.IndexOf(' ');
        // With no quote and no .exe, the first word is taken: rundll32 shell.dll gives rundll32.
        return space < 0 ? text : text[..space];
    }

    /// <summary>A shortcut's target and arguments through the shell; the .lnk itself when it cannot be read.</summary>
    private static (string Target, string Arguments) Shortcut(string lnk)
    {
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            var link = shell.CreateShortcut(lnk);
            string target = link.TargetPath;
            string arguments = link.Arguments;
            // An empty TargetPath falls back to the .lnk path, so the executable and the lookup
            // still have a name.
            return (target.Length > 0 ? target : lnk, arguments);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // A shortcut the shell cannot read is reported as its own target with no arguments.
            return (lnk, "");
        }
    }
}
