/*
 * Turns a collected system report into optimisation findings by running a fixed series of
 * independent checks over memory, page file, storage, CPU, power, gaming, security, leftover
 * registry values and timer state. Each check reads only report fields, plus an optional list of
 * game install folders, and appends at most one Finding. Findings carry an id, severity, area,
 * short facts and optional suggested tweak ids. The list is sorted by descending Severity value
 * before it is returned, so findings of equal severity keep the order in which the checks run
 * here.
 */
using Tweaker.Core.Findings;

namespace Tweaker.Windows.Scanning;

/// <summary>
/// Reads a <see cref="SystemReport"/> and returns the optimisation hints: what is suspicious, why,
/// which tweak can help. Pure analysis, no I/O.
/// </summary>
public static class FindingsAnalyzer
{
    /// <summary>
    /// When gameInstallDirs is null the games-on-hard-drive check is skipped entirely; every other
    /// check depends only on the report, and a fresh collection is built on each call.
    /// </summary>
    public static IReadOnlyList<Finding> Analyze(SystemReport r, IReadOnlyList<string>? gameInstallDirs = null)
    {
        List<Finding> list = [];

        MemoryInfo mem = r.Memory;
        if (mem.BelowRatedSpeed)
        {
            // First throws InvalidOperationException when no module has ConfiguredMts below
            // RatedMts, so this relies on BelowRatedSpeed being set only when such a module
            // exists.
            MemoryModule slow = mem.Modules.First(x => x.ConfiguredMts < x.RatedMts);
            list.Add(new Finding
            {
                Id = "ram.below-rated",
                Severity = Severity.Hint,
                Area = "Memory",
                Title = "Memory running below rated speed",
                Facts = [$"{slow.ConfiguredMts} MT/s configured", $"{slow.RatedMts} MT/s rated"],
                FactsCompare = true,
                Effect = "Lower 1% lows in CPU-limited games",
                Detail = "The memory runs slower than the modules support according to their SPD data. "
                       + "Typical causes are a BIOS limit, an OEM board limit or the memory controller limit with several modules. "
                       + "In CPU-limited games memory speed measurably affects 1% lows.",
                Action = "Check the memory speed and XMP/EXPO setting in the BIOS/UEFI. On OEM PCs (Dell, HP, Lenovo) the speed is often locked; that is a platform limit, not a fault.",
            });
        }
        if (mem.PartNumberSpeedHint is int hint)
        {
            // Only the first module's configured speed is shown; with no modules cfg is null and
            // interpolates as empty text, giving " MT/s configured".
            int? cfg = mem.Modules.FirstOrDefault()?.ConfiguredMts;
            list.Add(new Finding
            {
                Id = "ram.xmp-hint",
                Severity = Severity.Hint,
                Area = "Memory",
                Title = "Memory profile (XMP/EXPO) probably off",
                Facts = [$"{cfg} MT/s configured", $"{hint} MT/s in part number"],
                FactsCompare = true,
                Effect = "Lower 1% lows in CPU-limited games",
                Detail = "Heuristic: the module part number contains a higher speed than the configured one. "
                       + "Without an enabled memory profile, modules run at the JEDEC base speed.",
                Action = "Enable the XMP or EXPO profile in the BIOS and verify stability with a memory test.",
            });
        }
        // The TotalMb guard skips reports with no usable memory size; the GB fact uses integer
        // division, so 8192 MB shows as 8 GB and 12000 MB as 11 GB.
        if (mem.Modules.Count == 1 && mem.TotalMb > 0)
        {
            list.Add(new Finding
            {
                Id = "ram.single-channel",
                Severity = Severity.Warning,
                Area = "Memory",
                Title = "Single memory module (likely single channel)",
                Facts = [$"1 module, {mem.TotalMb / 1024} GB"],
                Effect = "Half the memory bandwidth",
                Detail = "Single channel halves memory bandwidth. That costs noticeable performance in CPU-limited "
                       + "games and especially with integrated graphics. (Detection can differ for soldered laptop memory.)",
                Action = "Add a second identical module in the matching slot (usually A2/B2, see the board manual).",
            });
        }
        // The limit check prevents division by zero, and the double cast avoids integer division;
        // for example 27000 of 31000 MB committed gives 0.87, which is above 0.85 and raises the
        // finding.
        if (mem.CommitLimitMb > 0 && (double)mem.CommitTotalMb / mem.CommitLimitMb > 0.85)
        {
            list.Add(new Finding
            {
                Id = "memory.commit-pressure",
                Severity = Severity.Warning,
                Area = "Memory",
                Title = "Committed memory close to the limit",
                Facts = [$"{mem.CommitTotalMb / 1024.0:F1} GB committed", $"{mem.CommitLimitMb / 1024.0:F1} GB limit"],
                Effect = "Crashes when the limit is reached",
                Detail = "The commit limit is almost reached. When it is reached, memory allocations fail and programs crash. "
                       + "Usually caused by many large background programs or a page file that is too small.",
                Action = "Review background programs (Runtime page) or let Windows manage the page file.",
                SuggestedTweaks = r.Pagefile.SystemManaged ? [] : ["repair.pagefile-system-managed"],
            });
        }
        // This check does not look at the commit pressure above, so a disabled page file can
        // produce both findings.
        if (r.Pagefile.Disabled)
        {
            list.Add(new Finding
            {
                Id = "pagefile.disabled",
                Severity = Severity.Problem,
                Area = "Memory",
                Title = "Page file disabled",
                Facts = [$"{mem.CommitLimitMb / 1024.0:F1} GB commit limit", $"{mem.TotalMb / 1024.0:F1} GB installed"],
                Effect = "Out-of-memory crashes with free RAM",
                Detail = "Without a page file the commit limit is below the installed memory. Games can crash with "
                       + "\"out of memory\" although RAM is free, and crash dumps are not possible.",
                Action = "Let Windows manage the page file again.",
                SuggestedTweaks = ["repair.pagefile-system-managed"],
            });
        }

        // Only the first volume marked IsSystem is checked; either rule triggers, e.g. 15 GB free
        // of 100 GB fails the 20 GB floor, while 150 GB free of 2000 GB passes it but is only 7.5
        // %, under 10 %.
        VolumeInfo? sys = r.Storage.Volumes.FirstOrDefault(v => v.IsSystem);
        if (sys is not null && sys.TotalGb > 0 && (sys.FreeGb < 20 || (double)sys.FreeGb / sys.TotalGb < 0.10))
        {
            list.Add(new Finding
            {
                Id = "storage.system-low-space",
                Severity = Severity.Warning,
                Area = "Storage",
                Title = $"Low free space on {sys.Letter}",
                Facts = [$"{sys.FreeGb} GB free", $"{sys.TotalGb} GB total"],
                Effect = "Slower updates, shader caches and SSD writes",
                Detail = "Little free space limits page file growth, shader caches and updates, and reduces SSD write performance.",
                Action = "Free up space (Disk Cleanup, old games and shader caches).",
            });
        }

        // Disks count only when Media equals "HDD" exactly, which is case sensitive, while the
        // resulting letter set is compared case-insensitively.
        HashSet<string> hddLetters = r.Storage.Disks.Where(d => d.Media == "HDD")
            .SelectMany(d => d.DriveLetters).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without any hard-drive letters the game paths are not examined at all.
        if (gameInstallDirs is not null && hddLetters.Count > 0)
        {
            List<string> hddGames = gameInstallDirs
                .Where(d => d.Length >= 2 && hddLetters.Contains(d[..2])).ToList();
            if (hddGames.Count > 0)
            {
                // Facts hold at most three folder names taken via Path.GetFileName; a path ending
                // in a separator yields an empty name and is dropped, so there can be fewer than
                // three. Detail lists up to eight full paths.
                list.Add(new Finding
                {
                    Id = "storage.games-on-hdd",
                    Severity = Severity.Hint,
                    Area = "Storage",
                    Title = hddGames.Count == 1
                        ? "A game is installed on a hard drive"
                        : $"{hddGames.Count} games are installed on a hard drive",
                    Facts = hddGames.Take(3).Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList(),
                    Effect = "Long loading times and streaming stutter",
                    Detail = "Modern games stream assets while you play. From a hard drive this causes long loading "
                           + "times and streaming stutter; no Windows setting can compensate for that.\n  "
                           + string.Join("\n  ", hddGames.Take(8)),
                    Action = "Move frequently played games to the SSD (Steam: Properties › Installed Files › Move install folder).",
                });
            }
        }

        // Severity, title, effect and action all switch on whether the V-Cache driver is present;
        // with the driver installed Effect is null and the finding is only Info.
        if (r.Cpu.DualCcdX3d)
        {
            // No tweak suggestions here: core parking and power plan tweaks are blocked for this CPU.
            bool on = r.Cpu.AmdVcacheDriverPresent;
            list.Add(new Finding
            {
                Id = "cpu.x3d-dual-ccd",
                Severity = on ? Severity.Info : Severity.Problem,
                Area = "CPU",
                Title = on ? "Dual-CCD X3D: cache scheduling active" : "Dual-CCD X3D: cache scheduling incomplete",
                Facts = [on ? "V-Cache driver installed" : "V-Cache driver missing"],
                Effect = on ? null : "Games may run on the CCD without 3D V-Cache",
                Detail = "On this CPU the game has to run on the CCD with 3D V-Cache. The AMD chipset driver "
                       + "(3D V-Cache Performance Optimizer) handles that together with Game Bar and Game Mode "
                       + "by parking the other CCD.",
                Action = on
                    ? "Keep Game Mode on (Settings › Gaming › Game Mode). Core parking and power plan tweaks are blocked for this CPU."
                    : "Install the current AMD chipset driver, keep Game Mode on (Settings › Gaming › Game Mode) and use the Balanced power plan.",
            });
        }

        // The active scheme is compared with the PowerSaver constant in PowerApi; any other
        // scheme, including custom ones, raises nothing here.
        if (r.Power.ActiveScheme == Tweaker.Windows.Handlers.PowerApi.PowerSaver)
            list.Add(new Finding
            {
                Id = "power.power-saver", Severity = Severity.Warning, Area = "Power", Title = "Power saver plan active",
                Facts = ["Power saver"], Effect = "Limited CPU clock and boost",
                Detail = "Power saver limits CPU clock and boost behaviour. It is not suitable for games.",
                Action = "Select the Balanced power plan.",
            });
        // This is informational only, with no action, because battery throttling is not something
        // a tweak changes.
        if (r.Power.OnBattery)
            list.Add(new Finding
            {
                Id = "power.on-battery", Severity = Severity.Info, Area = "Power", Title = "Running on battery",
                Effect = "CPU and GPU are throttled",
                Detail = "On battery, laptops throttle CPU and GPU, sometimes heavily. Benchmarks are only comparable on AC power.",
            });

        // This is the only gaming check, and it resolves to a single tweak id.
        if (r.Gaming.BackgroundRecording)
            list.Add(new Finding
            {
                Id = "gaming.background-recording", Severity = Severity.Hint, Area = "Gaming",
                Title = "Game Bar records in the background", Effect = "Continuous video encoding while playing",
                Detail = "\"Record what happened\" continuously encodes the game image into a buffer.",
                SuggestedTweaks = ["gamedvr.background-recording.off"],
            });

        // HvciRunning is nullable; comparing with true skips both false and an unknown (null)
        // state.
        if (r.Security.HvciRunning == true)
            list.Add(new Finding
            {
                Id = "security.hvci-on", Severity = Severity.Info, Area = "Security", Title = "Memory integrity (HVCI) is on",
                Detail = "According to Microsoft, HVCI can cost gaming performance in some configurations. It is also an "
                       + "important protection against kernel attacks, and some anti-cheat systems require it. We do not "
                       + "recommend turning it off without an A/B measurement in the specific game.",
            });

        // Each matching leftover value adds one explanatory line to stale, and all of them are
        // reported together as a single finding.
        LegacyTweakState leg = r.Legacy;
        List<string> stale = [];
        // Only values below 10 are flagged; 10 and above, or a missing value, add nothing.
        if (leg.SystemResponsiveness is int sr && sr < 10)
            stale.Add($"SystemResponsiveness = {leg.SystemResponsiveness} (Windows clamps it to 20, so it has no effect)");
        // Only the exact maximum uint value is flagged; any other index is ignored.
        if (leg.NetworkThrottlingIndex is uint nt && nt == 0xFFFFFFFF)
            stale.Add("NetworkThrottlingIndex = 0xFFFFFFFF (Vista era, no gaming effect)");
        // Any SFIO value other than "Normal", compared ignoring case, is treated as leftover; a
        // null value is skipped by the pattern.
        if (leg.GamesSfioPriority is string sfio && !sfio.Equals("Normal", StringComparison.OrdinalIgnoreCase))
            stale.Add($"MMCSS Games \"SFIO Priority\" = {sfio} (unused according to Microsoft)");
        // Only exactly 1 is flagged; null or any other number adds nothing.
        if (leg.GlobalTimerResolutionRequests == 1)
            stale.Add("GlobalTimerResolutionRequests = 1 (experimental, may raise power use)");
        if (stale.Count > 0)
            list.Add(new Finding
            {
                Id = "legacy.registry-residue", Severity = Severity.Info, Area = "Legacy tweaks",
                Title = stale.Count == 1 ? "Leftover from an old registry tweak" : $"{stale.Count} leftovers from old registry tweaks",
                Facts = [stale.Count == 1 ? "1 value" : $"{stale.Count} values", "No effect"],
                Detail = "These values probably come from tweak guides or tools. They do no harm, but they do nothing either:\n  "
                       + string.Join("\n  ", stale),
                Action = "Nothing to do. For context only: this system was \"optimized\" before, without a measurable effect.",
            });

        long qpc = leg.QpcFrequency;
        // "and" binds tighter than "or", so this tests two open ranges, 14.0–14.4 MHz and 3.0–3.6
        // MHz; for example 3500000 falls in the second and shows as "3.500 MHz", while 10000000
        // matches neither.
        if (qpc is > 14_000_000 and < 14_400_000 or > 3_000_000 and < 3_600_000)
            list.Add(new Finding
            {
                Id = "timer.qpc-platform-clock", Severity = Severity.Problem, Area = "Timer",
                Title = "Performance counter uses a platform timer",
                Facts = [$"{qpc / 1e6:F3} MHz", "TSC expected (10 MHz)"], FactsCompare = true,
                Effect = "Every timestamp call is much slower",
                Detail = "QueryPerformanceCounter uses HPET or the ACPI PM timer instead of the TSC. Every timestamp "
                       + "call becomes much more expensive. Typically caused by \"bcdedit /set useplatformclock true\".",
                Action = "Remove the boot timer options (restart required).",
                SuggestedTweaks = ["repair.bcd-timer-defaults"],
            });

        // There are three outcomes: a non-empty dictionary gives a Warning listing every option,
        // an empty one gives nothing, and null means the options could not be read and gives an
        // Info finding.
        IReadOnlyDictionary<string, string>? bcd = leg.BcdTimerOptions;
        if (bcd is not null && bcd.Count > 0)
            list.Add(new Finding
            {
                Id = "timer.bcd-debug-options", Severity = Severity.Warning, Area = "Timer",
                Title = "Debug timer options set in the boot manager",
                Facts = [.. bcd.Select(kv => $"{kv.Key} = {kv.Value}")],
                Effect = "Intended for debugging only",
                Detail = string.Join(", ", bcd.Select(kv => $"{kv.Key}={kv.Value}")) + ". According to Microsoft these options are meant for debugging only.",
                SuggestedTweaks = ["repair.bcd-timer-defaults"],
            });
        else if (leg.BcdTimerOptions is null)
            list.Add(new Finding
            {
                Id = "timer.bcd-unknown", Severity = Severity.Info, Area = "Timer",
                Title = "Boot timer options not checked",
                Facts = ["Administrator required", $"QPC {qpc / 1e6:F3} MHz"],
                Detail = "Reading the boot configuration requires administrator rights. The performance counter "
                       + $"runs at {qpc / 1e6:F3} MHz" + (qpc == 10_000_000 ? " (TSC based, normal)." : "."),
            });

        // OrderByDescending is stable, so equal severities stay in check order; the spread copies
        // the sorted sequence into a new collection.
        return [.. list.OrderByDescending(x => x.Severity)];
    }
}
