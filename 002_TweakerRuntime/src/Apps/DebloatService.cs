/*
 * Lists installed app packages for the removal tab, sorts each into a group, removes packages
 * through a replaceable remover, and keeps a JSON list of removal records so a package can later
 * be registered again from its manifest. Every read and write of that record file goes through
 * Load and Update under one lock, and Update rewrites the file only when the list actually
 * changed. Scan first reconciles pending records against what is installed. Remove writes a
 * pending record before removing, then settles or drops it; Restore checks the recorded manifest
 * path and Store id before using them.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Tweaker.Core;
using Tweaker.Core.Knowledge;
using Tweaker.Core.Safety;
using Tweaker.Windows.Apps;

namespace Tweaker.Runtime.Apps;

/// <summary>
/// The Apps tab's operations: enumerating what is installed and removing it, keeping a
/// record of what was removed so it can be put back. Windows only.
///
/// Reinstalling goes through the package's own AppxManifest.xml: registering it again
/// restores the app without downloading anything. Microsoft Store apps additionally
/// remember the Store product they came from, which is the fallback when that fails.
/// </summary>
public sealed partial class DebloatService
{
    private readonly AppPaths _paths;
    private readonly Journal _journal;
    private readonly AppKnowledge _knowledge;
    /// <summary>
    /// Serializes every access to the removal-record file within this instance, so one Update's
    /// load, change and write cannot interleave with another's.
    /// </summary>
    private readonly Lock _gate = new();

    public DebloatService(AppPaths paths, Journal journal)
    {
        _paths = paths;
        _journal = journal;
        // The catalogue is loaded once per service and reused by every scan.
        _knowledge = AppKnowledge.LoadBuiltIn();
    }

    // The removal itself, replaceable in tests.
    internal Func<string, string?> Remover { get; init; } = AppxManager.Remove;

    // -------------------------------------------------------------------------------

    /// <summary>Installed packages for the tab, grouped and sorted by group, then by name.
    /// Framework packages are left out.</summary>
    public IReadOnlyList<DebloatApp> Scan(CancellationToken ct = default)
    {
        // Framework packages are still in this list, so reconciliation sees every installed name
        // even though the result leaves frameworks out.
        var all = AppxManager.List(ct);
        // Runs before the tab's list is built: a pending record whose package is still installed
        // is dropped, and one whose package is gone is marked settled.
        Reconcile(all.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
        return all
            .Where(p => !p.IsFramework)
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(p => p.Version).First())
            .Select(p =>
            {
                var known = _knowledge.Find(p.Name);
                // The prefix heuristic applies only to packages the catalogue does not know, so a
                // catalogue entry that is not marked protected is never overridden by it.
                var protect = known?.Protected == true || p.NonRemovable || p.IsSystem
                              || (known is null && IsPlatformComponent(p));
                return new DebloatApp
                {
                    Package = p,
                    Known = known,
                    Group = protect ? AppGroup.System
                          : known?.Recommendation switch
                          {
                              AppRecommendation.Remove => AppGroup.Recommended,
                              AppRecommendation.Keep => AppGroup.Keep,
                              _ => AppGroup.Optional,
                          },
                    Protected = protect,
                    // For an app absent from the catalogue the manifest is the only thing
                    // that says what would be lost by removing it.
                    Description = known?.Description
                        ?? AppxManager.ManifestDescription(p.InstallLocation) ?? p.Publisher,
                };
            })
            .OrderBy(a => a.Group)
            .ThenBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Removes a removable package and records how to put it back. Returns the
    /// registrar's verdict; null means it worked. The record is written as pending before
    /// the removal; it is settled after a success and dropped after a failure.</summary>
    public string? Remove(DebloatApp app)
    {
        // A protected app returns at once: no record is written and nothing is journaled.
        if (app.Protected) return "Protected component";

        // The manifest and Store id are captured before the remover runs, while the package is
        // still installed.
        var record = new RemovedApp
        {
            Name = app.Package.Name,
            FullName = app.Package.FullName,
            DisplayName = app.DisplayName,
            Manifest = AppxManager.ManifestOf(app.Package.InstallLocation),
            StoreId = app.Known?.StoreId,
            Pending = true,
        };
        // Any earlier record of the same name is replaced, so the file holds at most one record
        // per name. Pending survives a crash mid-removal: the next scan drops it if the package is
        // still there and settles it if not.
        Update(list => list.Where(r => !Same(r, record.Name)).Append(record));

        // Null means success; any other value is the error text returned to the caller.
        var error = Remover(app.Package.FullName);

        // A success writes the settled record whole, so one that a scan dropped while the
        // removal ran is put back.
        Update(error is null
            ? list => list.Where(r => !Same(r, record.Name)).Append(record with { Pending = false })
            : list => list.Where(r => !Same(r, record.Name)));

        // Journaled whether or not the removal worked; on failure the message carries the display
        // name followed by the error.
        Record(new JournalEntry { Operation = "app-remove", TweakId = "app:" + app.Package.Name,
                                  Success = error is null,
                                  Message = error is null ? app.DisplayName : app.DisplayName + ": " + error });
        return error;
    }

    /// <summary>True when the manifest path names the AppxManifest.xml of an installed app
    /// package. The path comes from the record on disk, so it cannot be trusted by shape
    /// alone.</summary>
    internal static bool IsPackageManifest(string manifest)
    {
        // Relative paths are refused before GetFullPath, so nothing is resolved against the
        // current directory.
        if (!Path.IsPathFullyQualified(manifest)) return false;
        // Normalizing removes '..' segments: a path under WindowsApps that climbs back out with
        // '..' no longer starts with that root and is rejected.
        var full = Path.GetFullPath(manifest);
        if (!Path.GetFileName(full).Equals("AppxManifest.xml", StringComparison.OrdinalIgnoreCase))
            return false;
        // Each root ends with a separator, so a sibling folder whose name merely begins with
        // WindowsApps or SystemApps does not match.
        string[] roots =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps") + Path.DirectorySeparatorChar,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemApps") + Path.DirectorySeparatorChar,
        ];
        return roots.Any(r => full.StartsWith(r, StringComparison.OrdinalIgnoreCase));
    }

    // A Store product id: twelve letters and digits.
    [GeneratedRegex("^[A-Za-z0-9]{12}$")]
    private static partial Regex StoreIdPattern();

    /// <summary>Registers the package again from its recorded manifest. When that fails,
    /// the Store link for the recorded product is returned alongside the error.</summary>
    /// <param name="app">The record to restore.</param>
    public (string? Error, string? StoreUri) Restore(RemovedApp app)
    {
        // Three outcomes: no manifest recorded, a manifest outside the app folders, or the
        // registrar's own verdict, which is null on success.
        var error = app.Manifest is null
            ? "The package location is unknown."
            // The manifest path comes from the record on disk, which the user can edit: a
            // path that is not a Windows app folder is refused before anything reads it.
            : !IsPackageManifest(app.Manifest)
                ? "The recorded package location is not a Windows app folder; nothing was registered."
                : AppxManager.Register(app.Manifest);
        // The identifier comes from the same file as the manifest path, and it is
        // interpolated into a URI the Store then opens: anything but a valid product id is
        // refused rather than rendered into a link.
        string? storeUri = null;
        // The Store link is built whatever the outcome, but it is returned only when registration
        // failed.
        if (app.StoreId is { } id && StoreIdPattern().IsMatch(id))
            storeUri = "ms-windows-store://pdp/?ProductId=" + id;

        Record(new JournalEntry { Operation = "app-restore", TweakId = "app:" + app.Name,
                                  Success = error is null,
                                  Message = error is null ? app.DisplayName
                                                          : app.DisplayName + ": " + error });
        if (error is null)
        {
            // A successful restore keeps the record and marks it Restored; a failed restore leaves
            // the file unchanged.
            Update(list => list.Select(r => Same(r, app.Name) ? r with { Restored = true } : r));
            return (null, null);
        }
        return (error, storeUri);
    }

    /// <summary>The removal records.</summary>
    public IReadOnlyList<RemovedApp> Removed()
    {
        // Takes the same lock as Update, because Load may also move a damaged file aside.
        using var _ = _gate.EnterScope();
        return Load();
    }

    /// <summary>
    /// A pending record whose package is installed again is dropped; any other pending
    /// record is settled.
    /// </summary>
    internal void Reconcile(IReadOnlySet<string> installed) => Update(list => list
        .Where(r => !r.Pending || !installed.Contains(r.Name))
        .Select(r => r.Pending ? r with { Pending = false } : r));

    private void Update(Func<IEnumerable<RemovedApp>, IEnumerable<RemovedApp>> change)
    {
        using var _ = _gate.EnterScope();
        // Load runs under the lock, so the change always applies to the latest file contents.
        var before = Load();
        var after = change(before).ToList();
        // Compares with record equality; an unchanged list writes nothing, so a missing file is
        // not created just to hold an empty list.
        if (after.SequenceEqual(before)) return;
        // Writing to a temporary file and then moving it over the real one means a reader sees
        // either the old list or the new one whole, never a partial write.
        var tmp = _paths.RemovedApps + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(after, Json.Options));
        File.Move(tmp, _paths.RemovedApps, overwrite: true);
    }

    private List<RemovedApp> Load()
    {
        // A missing file counts as an empty list.
        if (!File.Exists(_paths.RemovedApps)) return [];
        try
        {
            // A file whose JSON is literally null also yields an empty list.
            return JsonSerializer.Deserialize<List<RemovedApp>>(
                File.ReadAllText(_paths.RemovedApps), Json.Options) ?? [];
        }
        catch (JsonException e)
        {
            // A damaged file is never overwritten in place: it is kept aside and reported.
            var damaged = _paths.RemovedApps + ".damaged-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The timestamped name keeps the damaged file from being overwritten, and the next
            // Update starts a new file from an empty list. Only JsonException is handled; read
            // errors propagate.
            File.Move(_paths.RemovedApps, damaged);
            Record(new JournalEntry { Operation = "app-records-damaged", Success = false,
                Message = "Unreadable removal records kept as " + damaged + ": " + e.Message });
            return [];
        }
    }

    /// <summary>
    /// Case-insensitive, matching the grouping in Scan and the installed-name set passed to
    /// Reconcile.
    /// </summary>
    private static bool Same(RemovedApp r, string name) => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase);

    // Best-effort: a full disk or a file held open elsewhere must not abort a removal
    // whose work is already done.
    private void Record(JournalEntry entry)
    {
        // Only IO and access errors are swallowed; any other exception from the journal still
        // propagates.
        try { _journal.Append(entry); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // The shape Microsoft gives its operating-system packages. Applied only to packages
    // the catalogue does not know.
    private static readonly string[] PlatformPrefixes =
    [
        "Windows.", "Microsoft.UI.", "Microsoft.VCLibs", "Microsoft.NET.", "Microsoft.Services.Store",
        "Microsoft.AAD", "Microsoft.AccountsControl", "Microsoft.LockApp", "Microsoft.ECApp",
        "Microsoft.CredDialogHost", "Microsoft.Win32WebViewHost", "Microsoft.BioEnrollment",
        "Microsoft.AsyncTextService", "Microsoft.ApplicationCompatibilityEnhancements",
        "Microsoft.Windows.ShellExperienceHost", "Microsoft.Windows.StartMenuExperienceHost",
        "Microsoft.Windows.CloudExperienceHost", "Microsoft.Windows.ContentDeliveryManager",
        "Microsoft.Windows.SecureAssessmentBrowser", "Microsoft.Windows.PeopleExperienceHost",
        "Microsoft.Windows.OOBENetwork", "Microsoft.Windows.Apprep", "Microsoft.Windows.AssignedAccess",
        "Microsoft.Windows.CapturePicker", "Microsoft.Windows.NarratorQuickStart",
        "Microsoft.Windows.ParentalControls", "Microsoft.Windows.PinningConfirmationDialog",
        "Microsoft.Windows.PrintQueueActionCenter", "Microsoft.Windows.XGpuEjectDialog",
        "Microsoft.Windows.CallingShellApp", "Microsoft.XboxGameCallableUI", "NcsiUwpApp",
        "MicrosoftWindows.Client.", "MicrosoftWindows.UndockedDevKit",
        "c5e2524a-", "1527c705-", "E2A4F912-", "F46D4000-",
        "Microsoft.MicrosoftEdge", "Microsoft.MicrosoftEdgeDevToolsClient",
    ];

    /// <summary>
    /// Either a listed prefix matches, or the name starts with "Microsoft." and contains
    /// "Extension" anywhere, ignoring case.
    /// </summary>
    private static bool IsPlatformComponent(InstalledApp p) =>
        PlatformPrefixes.Any(prefix => p.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        || (p.Name.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)
            && p.Name.Contains("Extension", StringComparison.OrdinalIgnoreCase));
}
