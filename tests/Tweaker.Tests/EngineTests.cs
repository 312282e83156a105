using System.Text.Json;
using Tweaker.Core.Catalog;
using Tweaker.Core.Engine;
using Tweaker.Core.Facts;
using Tweaker.Core.Logging;
using Tweaker.Core.Model;
using Tweaker.Core.Safety;
using Tweaker.Runtime;
using Tweaker.Runtime.Customize;

namespace Tweaker.Tests;

/// <summary>The engine as TweakerHost builds it, with an in-memory registry standing in for Windows.</summary>
public sealed class EngineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-engine-").FullName;
    private readonly MemoryRegistry _reg = new();
    private readonly SnapshotStore _snapshots;
    private readonly Journal _journal;
    private readonly RestartTracker _restarts;
    private readonly TweakEngine _engine;
    private readonly SystemFacts _facts = new();

    public EngineTests()
    {
        _snapshots = new SnapshotStore(Path.Combine(_dir, "snapshots"));
        _journal = new Journal(Path.Combine(_dir, "journal.jsonl"));
        _restarts = new RestartTracker(Path.Combine(_dir, "restart.json"));
        _engine = new TweakEngine(new HandlerRegistry([_reg]), _snapshots, _journal, () => true,
            new FileLog(Path.Combine(_dir, "logs"), LogLevel.Debug), "22631.4169", _restarts,
            new ReplayPolicy(TweakCatalog.LoadBuiltIn()).Check);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Registry values in a dictionary; writes to a value named "fail" throw.</summary>
    private sealed class MemoryRegistry : ActionHandler<RegistryAction>
    {
        public Dictionary<string, ActionState> Values { get; } = [];
        private static string Path(RegistryAction a) => $@"{a.Hive}\{a.Key}\{a.Name}";
        public ActionState Get(RegistryAction a) => Values.GetValueOrDefault(Path(a)) ?? ActionState.Absent;
        public override ActionState Read(RegistryAction a) => Get(a);
        public override ActionState Target(RegistryAction a) => a.Delete || a.Value is not { } v ? ActionState.Absent
            : new(true, a.Kind.ToString().ToUpperInvariant(), v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText());
        public override void Write(RegistryAction a)
        {
            if (a.Name == "fail") throw new UnauthorizedAccessException("denied");
            Restore(a, Target(a));
        }
        public override void Restore(RegistryAction a, ActionState state)
        {
            if (state.Exists) Values[Path(a)] = state; else Values.Remove(Path(a));
        }
        public override bool RequiresAdmin(RegistryAction a) => a.Hive == "HKLM";
        public override string Describe(RegistryAction a) => Path(a);
    }

    private static RegistryAction Dword(string name, int value) =>
        new() { Hive = "HKCU", Key = @"Software\Test", Name = name, Kind = RegKind.Dword, Value = JsonSerializer.SerializeToElement(value) };

    private static TweakDefinition Tweak(string id, params TweakAction[] actions) =>
        new() { Id = id, Name = id, Description = id, Actions = actions };

    /// <summary>A real Customize tweak, so ReplayPolicy accepts its undo.</summary>
    private static TweakDefinition TaskView(string label)
    {
        var setting = CustomSettings.All.Single(s => s.Id == "taskbar.task-view");
        return CustomSettings.ToTweak(setting, setting.Options.Single(o => o.Label == label));
    }

    private RegistryAction TaskViewValue => (RegistryAction)TaskView("Off").Actions[0];

    [Fact]
    public void ApplyThenUndoRestoresTheBeforeState()
    {
        _reg.Restore(TaskViewValue, new ActionState(true, "DWORD", "1"));

        var (snapshot, outcomes) = _engine.Apply([TaskView("Off")], _facts, new ApplyOptions { Label = "off" });

        Assert.Equal(OutcomeKind.Applied, outcomes.Single().Kind);
        Assert.Equal("0", _reg.Get(TaskViewValue).Data);
        Assert.Equal("off", snapshot!.Label);
        Assert.True(_engine.Assess(TaskView("Off"), _facts).AppliedByUs);
        Assert.Equal(TweakState.Applied, _engine.Detect(TaskView("Off")).State);

        var undo = _engine.UndoTweak(TaskView("Off").Id);

        Assert.Equal(OutcomeKind.Reverted, undo.Single().Kind);
        Assert.Equal("1", _reg.Get(TaskViewValue).Data);
        Assert.Empty(_snapshots.ActiveEntries());
        Assert.Equal(["apply", "undo"], _journal.ReadTail(10).Select(e => e.Operation));
    }

    [Fact]
    public void FailingActionRollsBackTheOnesBeforeIt()
    {
        _reg.Restore(Dword("a", 0), new ActionState(true, "DWORD", "5"));

        var (_, outcomes) = _engine.Apply([Tweak("test.two", Dword("a", 1), Dword("b", 1), Dword("fail", 1))], _facts);

        Assert.Equal(OutcomeKind.RolledBack, outcomes.Single().Kind);
        Assert.Equal("5", _reg.Get(Dword("a", 0)).Data);
        Assert.False(_reg.Get(Dword("b", 0)).Exists);
        Assert.Empty(_snapshots.ActiveEntries());
        Assert.Contains(_journal.ReadTail(20), e => e.Operation == "rollback");
    }

    [Fact]
    public void UndoOfAValueChangedElsewhereIsAConflictUntilFactoryDefaultIsAsked()
    {
        _engine.Apply([TaskView("Off")], _facts);
        _reg.Restore(TaskViewValue, new ActionState(true, "DWORD", "7"));

        var conflict = _engine.UndoTweak(TaskView("Off").Id).Single();
        Assert.Equal(OutcomeKind.Conflict, conflict.Kind);
        Assert.Equal("7", _reg.Get(TaskViewValue).Data);

        var forced = _engine.UndoTweak(TaskView("Off").Id, force: true).Single();
        Assert.Equal(OutcomeKind.Reverted, forced.Kind);
        Assert.False(_reg.Get(TaskViewValue).Exists);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void ContraindicatedOrExperimentalTweaksNeedTheOverride(bool contraindicated, bool experimental)
    {
        _facts.Set("cpu.dualCcdX3d", true);
        var tweak = Tweak("test.risky", Dword("r", 1)) with
        {
            Contraindications = contraindicated ? [new FactRule { Fact = "cpu.dualCcdX3d", Reason = "dual-CCD X3D" }] : [],
            Confidence = experimental ? Confidence.Experimental : Confidence.Verified,
        };

        var refused = _engine.Apply([tweak], _facts).Outcomes.Single();
        Assert.Equal(OutcomeKind.RefusedForSafety, refused.Kind);
        Assert.False(_reg.Get(Dword("r", 0)).Exists);

        var (_, applied) = _engine.Apply([tweak], _facts, new ApplyOptions { Force = contraindicated, AllowExperimental = experimental });
        Assert.Equal(OutcomeKind.Applied, applied.Single().Kind);
        Assert.Equal("1", _reg.Get(Dword("r", 0)).Data);
    }

    [Fact]
    public void DryRunListsTheChangesAndWritesNothing()
    {
        var (snapshot, outcomes) = _engine.Apply([Tweak("test.dry", Dword("d", 1))], _facts, new ApplyOptions { DryRun = true });

        Assert.Null(snapshot);
        Assert.Equal("1", outcomes.Single().Changes.Single().After.Data);
        Assert.Empty(_reg.Values);
        Assert.Empty(_snapshots.All());
        Assert.Empty(_journal.ReadTail(10));
    }

    [Fact]
    public void RebootTweakIsPendingRestartAndReportsProgress()
    {
        var seen = new List<string>();
        var (_, outcomes) = _engine.Apply([Tweak("test.boot", Dword("t", 1)) with { Restart = RestartRequirement.Reboot }], _facts,
            new ApplyOptions { Progress = (id, o) => seen.Add(id + ":" + o?.Kind) });

        Assert.Equal(OutcomeKind.PendingRestart, outcomes.Single().Kind);
        Assert.True(_restarts.IsPending("test.boot"));
        Assert.Equal(["test.boot:", "test.boot:PendingRestart"], seen);
    }

    [Fact]
    public void PageFileHasNoOffSideSoItIsLockedAndNeverDeleted()
    {
        var pageFile = TweakCatalog.LoadBuiltIn().Get("repair.pagefile-system-managed");
        _engine.Apply([pageFile], _facts);

        Assert.False(_engine.Assess(pageFile, _facts).CanTurnOff);
        Assert.Equal(OutcomeKind.RefusedForSafety, _engine.TurnOff(pageFile, _facts).Outcome.Kind);
        Assert.True(_reg.Get((RegistryAction)pageFile.Actions[0]).Exists);
    }

    [Fact]
    public void ReplayPolicyRefusalStopsTheUndo()
    {
        _engine.Apply([Tweak("test.not-in-catalogue", Dword("p", 1))], _facts);

        var outcome = _engine.UndoAll().Single();

        Assert.Equal(OutcomeKind.RefusedForSafety, outcome.Kind);
        Assert.Equal("1", _reg.Get(Dword("p", 0)).Data);
        Assert.Single(_snapshots.ActiveEntries());
    }
}
