using Tweaker.Core.Logging;
using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Hardware;

/// <summary>
/// Changes GPU settings and fans through a provider: the values replaced are recorded first, a
/// failed change is rolled back, and recorded changes can be reverted one group at a time or all
/// at once. The work runs on background tasks.
/// </summary>
public sealed class HardwareTuningService(HardwareSnapshotStore store, ILog log)
{
    public bool CanRevert(IGpuTuningProvider p) => store.Sets(Key(p)).Count > 0;

    /// <summary>The newest recorded change, the one Revert undoes; null when there is none.</summary>
    public GpuChangeSet? LastChange(IGpuTuningProvider p) => store.Sets(Key(p)).LastOrDefault();

    /// <summary>What applying these values would change, exclusive pairs settled. Throws GpuTuningException.</summary>
    public Task<IReadOnlyList<PlannedChange>> PlanAsync(IGpuTuningProvider p, IReadOnlyList<(string Id, string Value)> values) =>
        Task.Run(() => Plan(p, values));

    public Task<TuningReport> ApplyAsync(IGpuTuningProvider p, IReadOnlyList<(string Id, string Value)> values, string label) =>
        Task.Run(() =>
        {
            var plan = Plan(p, values);
            if (plan.Count == 0) return new TuningReport(true, []);
            // Recorded before the first write, so a crash midway still leaves a way back.
            store.Push(Key(p), new GpuChangeSet(label, DateTimeOffset.Now, plan));
            var report = Run(p, plan);
            if (!report.Success)
            {
                // What was put back is no longer a change; what could not be put back stays recorded.
                if (report.RolledBack) store.Pop(Key(p));
                else store.Replace(Key(p), new GpuChangeSet(label, DateTimeOffset.Now, report.Changes));
            }
            log.Info($"GPU {label}: {Describe(report)}");
            return report;
        });

    /// <summary>Puts back the values the last recorded change replaced.</summary>
    public Task<TuningReport> RevertLastAsync(IGpuTuningProvider p) =>
        Task.Run(() =>
        {
            var last = store.Sets(Key(p)).LastOrDefault() ?? throw new GpuTuningException("There is no GPU change to revert.");
            var report = Run(p, last.Changes.Reverse().Where(c => c.RawFrom is not null).Select(Backwards).ToList());
            if (report.Success) store.Pop(Key(p));
            log.Info($"GPU revert {last.Label}: {Describe(report)}");
            return report;
        });

    /// <summary>Puts every recorded setting back to the value it had before the first change.</summary>
    public Task<TuningReport> RestoreOriginalAsync(IGpuTuningProvider p) =>
        Task.Run(() =>
        {
            var original = new Dictionary<string, PlannedChange>();
            foreach (var c in store.Sets(Key(p)).SelectMany(s => s.Changes))
                original.TryAdd(c.Id, c);
            var current = p.ReadSettings().ToDictionary(s => s.Id);
            var changes = original.Values
                .Where(c => c.RawFrom is not null && current.TryGetValue(c.Id, out var s) && s.Value != c.RawFrom)
                .Select(c => new PlannedChange(c.Id, c.Name, current[c.Id].Display(current[c.Id].Value), c.From, current[c.Id].Value, c.RawFrom))
                .ToList();
            var report = Run(p, changes);
            if (report.Success) store.Clear(Key(p));
            log.Info($"GPU restore original: {Describe(report)}");
            return report;
        });

    /// <summary>A one-shot driver action; not recorded, since there is nothing to put back.</summary>
    public Task RunActionAsync(IGpuTuningProvider p, string id) => Task.Run(() => p.RunAction(id));

    /// <summary>
    /// Sets a fan mode: Balanced hands the fans back to the driver, the others write a curve
    /// (a fixed speed on drivers without curves). A rejected change puts the previous curve back.
    /// </summary>
    public Task<TuningReport> ApplyFanAsync(IGpuTuningProvider p, FanMode mode, IReadOnlyList<FanPoint>? custom) =>
        Task.Run(() =>
        {
            var fan = p.ReadFan();
            if (!fan.Supported) throw new GpuTuningException(fan.UnsupportedReason ?? "Fan control is not supported.");
            var change = new PlannedChange("fan", "Cooling", "Previous setting", Name(mode));
            if (mode == FanMode.Balanced)
                return p.RestoreFanAutomatic()
                    ? new TuningReport(true, [change])
                    : new TuningReport(false, [], "The driver reports no automatic fan setting to return to.");
            IReadOnlyList<FanPoint> curve = mode switch
            {
                FanMode.Quiet => FanCurves.Quiet(fan),
                FanMode.FullCooling => fan.SupportsCurve ? FanCurves.FullCooling(fan) : [],
                _ => FanCurves.Clamp(custom ?? throw new GpuTuningException("No custom curve was given."), fan),
            };
            if (mode == FanMode.Custom && FanCurves.Validate(curve, fan) is { } invalid) throw new GpuTuningException(invalid);
            try
            {
                // Full cooling keeps the fans turning; the other modes leave zero RPM as it is.
                p.ApplyFan(mode, curve, mode == FanMode.FullCooling && fan.ZeroRpmSupported ? false : null);
                log.Info($"GPU cooling: {Name(mode)}");
                return new TuningReport(true, [change]);
            }
            catch (GpuTuningException e)
            {
                log.Warn($"GPU cooling {Name(mode)} failed", e);
                var restored = false;
                try
                {
                    if (fan.SupportsCurve && fan.Current.Count > 0)
                    {
                        p.ApplyFan(FanMode.Custom, fan.Current, fan.ZeroRpmSupported ? fan.ZeroRpmOn : null);
                        restored = true;
                    }
                    else restored = p.RestoreFanAutomatic();
                }
                catch (GpuTuningException again) { log.Warn("GPU cooling: the previous setting could not be put back", again); }
                return new TuningReport(false, [], e.Message, restored);
            }
        });

    public static string Name(FanMode mode) => mode switch
    {
        FanMode.Quiet => "Quiet",
        FanMode.Balanced => "Balanced",
        FanMode.FullCooling => "Full cooling",
        _ => "Custom",
    };

    private static IReadOnlyList<PlannedChange> Plan(IGpuTuningProvider p, IReadOnlyList<(string Id, string Value)> values)
    {
        var current = p.ReadSettings().ToDictionary(s => s.Id);
        return GpuPresets.Resolve(values, current)
            .Select(v =>
            {
                var s = current[v.Id];
                return new PlannedChange(v.Id, s.Name, s.Display(s.Value), s.Display(v.Value), s.Value, v.Value);
            })
            .ToList();
    }

    /// <summary>Writes the changes in order; on a failure the ones already written are put back, newest first.</summary>
    private TuningReport Run(IGpuTuningProvider p, IReadOnlyList<PlannedChange> changes)
    {
        var done = new List<PlannedChange>();
        try
        {
            foreach (var c in changes)
            {
                p.Apply(c.Id, c.RawTo!);
                done.Add(c);
            }
            return new TuningReport(true, changes);
        }
        catch (GpuTuningException e)
        {
            var notRestored = new List<PlannedChange>();
            foreach (var c in Enumerable.Reverse(done))
            {
                try { if (c.RawFrom is { } from) p.Apply(c.Id, from); else notRestored.Add(c); }
                catch (GpuTuningException again)
                {
                    log.Warn($"GPU: {c.Name} could not be put back", again);
                    notRestored.Add(c);
                }
            }
            return new TuningReport(false, notRestored.Count > 0 ? notRestored : done, e.Message, notRestored.Count == 0);
        }
    }

    private static PlannedChange Backwards(PlannedChange c) => new(c.Id, c.Name, c.To, c.From, c.RawTo, c.RawFrom);

    private static string Key(IGpuTuningProvider p) => p.Gpu.PnpDeviceId ?? p.Gpu.Name;

    private static string Describe(TuningReport r) => r.Success
        ? string.Join(", ", r.Changes.Select(c => $"{c.Name} {c.From} -> {c.To}"))
        : $"failed ({r.Error}), {(r.RolledBack ? "rolled back" : "not fully rolled back")}";
}
