using Tweaker.Core;

namespace Tweaker.Runtime;

/// <summary>
/// Where everything the app keeps lives: one data folder, by default under the user's local
/// application data. The folders are created up front, so every store can write straight away.
/// </summary>
public sealed class AppPaths
{
    public string Root { get; }
    public string Logs { get; }
    public string Tools { get; }
    public string Snapshots { get; }
    public string Experiments { get; }
    public string Journal => Path.Combine(Root, "journal.jsonl");
    public string RestartPending => Path.Combine(Root, "restart-pending.json");
    public string Games => Path.Combine(Root, "games.json");
    public string Config => Path.Combine(Root, "config.json");
    public string HardwareTuning => Path.Combine(Root, "hardware-tuning.json");
    public string AccountSession => Path.Combine(Root, "account-session.bin");
    public string LicenseState => Path.Combine(Root, "license-state.bin");
    public string AgreementAcceptance => Path.Combine(Root, "agreement.json");
    public string RemovedApps => Path.Combine(Root, "removed-apps.json");
    public string RuntimeSession => Path.Combine(Root, "runtime-session.json");

    public AppPaths(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppConstants.DataFolderName);
        Logs = Path.Combine(Root, "logs");
        Tools = Path.Combine(Root, "tools");
        Snapshots = Path.Combine(Root, "snapshots");
        Experiments = Path.Combine(Root, "experiments");
        foreach (var dir in new[] { Root, Logs, Tools, Snapshots, Experiments })
            Directory.CreateDirectory(dir);
    }
}
