/*
 * Tests the scan pipeline: a full scan in a throwaway host directory, a forced failure at a named
 * phase, turning a system report into facts, and the findings analyzer over variations of one
 * healthy report. Each host test gets a TweakerHost rooted in a fresh temp directory that is
 * deleted afterwards, whether or not the test passes. Report() supplies a baseline that raises no
 * finding, and each theory case changes one area with record `with` expressions, so the expected
 * finding ids come from that area alone. Collectors that need Windows services are expected to
 * fail softly into report warnings rather than throw.
 */
using Tweaker.Core.Catalog;
using Tweaker.Runtime;
using Tweaker.Runtime.Scanning;
using Tweaker.Windows.Handlers;
using Tweaker.Windows.Scanning;

namespace Tweaker.Tests;

public class ScanTests
{
    /// <summary>
    /// Calls the callback directly on the reporting thread; unlike Progress&lt;T&gt;, nothing is
    /// posted through a synchronization context, so the list is complete as soon as Run returns.
    /// </summary>
    private sealed class Sync(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }

    /// <summary>
    /// Gives each test its own empty host root; the finally block removes it recursively even when
    /// an assertion inside the test throws.
    /// </summary>
    private static void WithHost(Action<TweakerHost> test)
    {
        var root = Directory.CreateTempSubdirectory("tweaker-scan-").FullName;
        try { test(new TweakerHost(root)); }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Full_scan_reports_every_phase_and_records_the_windows_collectors_as_failures()
    {
        WithHost(host =>
        {
            var seen = new List<ScanProgress>();
            var result = new FullScan(host).Run(new Sync(seen.Add), CancellationToken.None);

            foreach (var phase in FullScan.Phases)
                Assert.Contains(seen, p => p.Phase == phase);
            // The last report must carry fraction 1.0, so progress has to end fully complete.
            Assert.Equal(1.0, seen[^1].Fraction);
            // Registry, WMI and the system calls do not exist here: recorded, not thrown.
            Assert.Contains(result.Report.Warnings, w => w.StartsWith("Processor: "));
            Assert.Contains(result.Report.Warnings, w => w.StartsWith("Graphics: "));
            // The scan also stores its report on the host, and it must be the same instance it
            // returns.
            Assert.Same(result.Report, host.Report);
        });
    }

    [Theory]
    [InlineData("Graphics", false)]
    [InlineData("Installed games", true)]
    public void FailAt_raises_ScanFailedException_with_the_report_so_far(string phase, bool hasReport)
    {
        WithHost(host =>
        {
            // FailAt makes the scan throw at the named phase. The null progress checks that Run
            // works without a progress sink. The two cases tie Partial to the phase: failing at
            // Graphics carries no report, while failing at Installed games carries one.
            var e = Assert.Throws<ScanFailedException>(() => new FullScan(host) { FailAt = phase }.Run(null, CancellationToken.None));
            Assert.Equal(phase, e.Phase);
            Assert.IsType<IOException>(e.InnerException);
            // The system report exists once the system phases are done.
            Assert.Equal(hasReport, e.Partial is not null);
        });
    }

    /// <summary>
    /// Builds a 16384 MB module with the given rated and configured speeds; the baseline uses equal
    /// speeds, which counts as healthy.
    /// </summary>
    private static MemoryModule Module(int rated, int configured, string part = "") =>
        new("DIMM_A2", 16384, rated, configured, "DDR5", part, "Vendor");

    /// <summary>A healthy machine: no finding fires.</summary>
    private static SystemReport Report() => new()
    {
        Os = new OsInfo("Windows 11 Pro", "24H2", 26100, 4061, "Professional", true),
        Cpu = new CpuInfo { Name = "Processor", Vendor = "AuthenticAMD", Cores = 8, LogicalProcessors = 16 },
        Gpus = [new GpuInfo { Name = "NVIDIA GeForce RTX 4070", Vendor = "NVIDIA", Discrete = true, NvidiaRtxSeries = 40 }],
        Memory = new MemoryInfo { TotalMb = 32768, CommitTotalMb = 8000, CommitLimitMb = 36000, Modules = [Module(6000, 6000), Module(6000, 6000)] },
        Storage = new StorageInfo([new PhysicalDisk("SSD", "SSD", "NVMe", 2000, ["C:"])], [new VolumeInfo("C:", 1862, 900, true)]),
        Power = new PowerInfo(),
        Pagefile = new PagefileInfo([@"?:\pagefile.sys"], true, false),
        Gaming = new GamingFeatures(),
        Security = new SecurityInfo(),
        Legacy = new LegacyTweakState { QpcFrequency = 10_000_000, BcdTimerOptions = new Dictionary<string, string>() },
        Apps = new InstalledApps(true, false, false, false, ""),
    };

    [Fact]
    public void ToFacts_gives_every_fact_the_catalogue_conditions_read()
    {
        var r = Report();
        // Turns on both X3D flags and adds one BCD option so these facts have values; the asserts
        // below expect useplatformclock to count as 1 in timer.bcdOptions.
        var facts = SystemScanner.ToFacts(r with
        {
            Cpu = r.Cpu with { X3d = true, DualCcdX3d = true },
            Legacy = r.Legacy with { BcdTimerOptions = new Dictionary<string, string> { ["useplatformclock"] = "Yes" } },
        });

        // Gathers every fact key read by a contraindication, recommendation or on-by-default rule
        // in the built-in catalogue, plus two keys added by hand. ToFacts must define each one,
        // even when its value is null.
        var read = TweakCatalog.LoadBuiltIn().All
            .SelectMany(t => t.Contraindications.Concat(t.RecommendWhen).Concat(t.OnByDefaultWhen))
            .Select(rule => rule.Fact).Append("windows.build").Append("system.isAdmin").Distinct();
        foreach (var key in read)
            Assert.True(facts.All.ContainsKey(key), key);
        Assert.Equal(26100, facts.All["windows.build"]);
        Assert.Equal(40, facts.All["gpu.nvidiaRtxSeries"]);
        Assert.Equal(1, facts.All["timer.bcdOptions"]);
        Assert.Equal(true, facts.All["cpu.dualCcdX3d"]);
        // Unknown stays unknown (null), which no condition matches.
        Assert.Null(facts.All["gaming.hagsSupported"]);
    }

    [Theory]
    [InlineData("Healthy", "")]
    [InlineData("Memory", "pagefile.disabled,ram.single-channel,memory.commit-pressure,ram.below-rated,ram.xmp-hint")]
    [InlineData("Storage", "storage.system-low-space,storage.games-on-hdd")]
    [InlineData("CPU", "cpu.x3d-dual-ccd")]
    [InlineData("Power", "power.power-saver,power.on-battery")]
    [InlineData("Gaming and security", "gaming.background-recording,security.hvci-on")]
    [InlineData("Legacy and timer", "timer.qpc-platform-clock,timer.bcd-debug-options,legacy.registry-residue")]
    [InlineData("Boot options unread", "timer.bcd-unknown")]
    public void FindingsAnalyzer_raises_the_findings_of_each_area_highest_severity_first(string area, string expected)
    {
        var r = Report();
        // Stays null except in the Storage case, so only that case gives the analyzer game install
        // paths.
        IReadOnlyList<string>? games = null;
        // Each arm replaces one area of the healthy baseline. In "Boot options unread", setting
        // BcdTimerOptions to null marks the boot options as unread, which must raise
        // timer.bcd-unknown rather than a timer finding.
        r = area switch
        {
            "Memory" => r with
            {
                Memory = r.Memory with
                {
                    Modules = [Module(4800, 4400, "KF3600C18-16")], BelowRatedSpeed = true, PartNumberSpeedHint = 3600,
                    CommitTotalMb = 14000, CommitLimitMb = 16000,
                },
                Pagefile = new PagefileInfo([], false, true),
            },
            "Storage" => r with
            {
                Storage = new StorageInfo([new PhysicalDisk("HDD", "HDD", "SATA", 4000, ["D:"])], [new VolumeInfo("C:", 2000, 15, true)]),
            },
            "CPU" => r with { Cpu = r.Cpu with { X3d = true, DualCcdX3d = true } },
            "Power" => r with { Power = new PowerInfo { ActiveScheme = PowerApi.PowerSaver, HasBattery = true, OnBattery = true } },
            "Gaming and security" => r with { Gaming = new GamingFeatures { BackgroundRecording = true }, Security = new SecurityInfo { HvciRunning = true } },
            "Legacy and timer" => r with
            {
                Legacy = new LegacyTweakState
                {
                    SystemResponsiveness = 0, NetworkThrottlingIndex = 0xFFFFFFFF, GamesSfioPriority = "High",
                    GlobalTimerResolutionRequests = 1, QpcFrequency = 14_318_180,
                    BcdTimerOptions = new Dictionary<string, string> { ["useplatformclock"] = "Yes" },
                },
            },
            "Boot options unread" => r with { Legacy = r.Legacy with { BcdTimerOptions = null! } },
            _ => r,
        };
        // D:\Games\Slow sits on D:, which belongs to the HDD disk, so it raises
        // storage.games-on-hdd. C:\Games\Fast is on C: and adds no further finding.
        if (area == "Storage") games = [@"D:\Games\Slow", @"C:\Games\Fast"];

        var found = FindingsAnalyzer.Analyze(r, games);

        // An empty expected string means no findings. Otherwise the ids must match exactly and in
        // order, the order the test name gives as highest severity first.
        Assert.Equal(expected.Length == 0 ? [] : expected.Split(','), found.Select(f => f.Id));
    }
}
