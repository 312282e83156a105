using System.Globalization;
using Tweaker.Core.Benchmark;
using Tweaker.Runtime.Benchmark;

namespace Tweaker.Tests;

public sealed class BenchmarkCoreTests : IDisposable
{
	private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-bench-").FullName;

	public void Dispose() => Directory.Delete(_dir, recursive: true);

	private const string V1Header = "Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,Dropped,TimeInSeconds,msInPresentAPI,msBetweenPresents,msUntilRenderComplete,msUntilDisplayed";
	private const string V2Header = "Application,ProcessID,SwapChainAddress,PresentRuntime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,FrameType,CPUStartTime,MsBetweenPresents,MsCPUBusy,MsCPUWait,MsGPULatency,MsGPUTime,MsGPUBusy,MsGPUWait,MsUntilDisplayed";

	/// <summary>200 frames at 10 ms with two 40 ms spikes.</summary>
	private static readonly double[] FrameTimes = [.. Enumerable.Range(0, 200).Select(i => i is 50 or 150 ? 40.0 : 10.0)];

	private string Csv(string header, params IEnumerable<string>[] rows)
	{
		string path = Path.Combine(_dir, Guid.NewGuid() + ".csv");
		File.WriteAllLines(path, [header, .. rows.SelectMany(r => r)]);
		return path;
	}

	private static IEnumerable<string> V1(string app, IEnumerable<double> ft) =>
		ft.Select((f, i) => string.Create(CultureInfo.InvariantCulture, $"{app},42,0x1,DXGI,0,0,0,{i * 0.01},0.1,{f},1.0,{f}"));

	private static IEnumerable<string> V2(string app, IEnumerable<double> ft) =>
		ft.Select((f, i) => string.Create(CultureInfo.InvariantCulture, $"{app},42,0x1,DXGI,0,0,0,Hardware: Independent Flip,Application,{i * 10},{f},{f * 0.4},{f * 0.6},1.0,{f * 0.9},{f * 0.95},0.1,NA"));

	[Fact]
	public void V1AndV2CapturesGiveTheSameStatistics()
	{
		FrameStats v1 = CaptureAnalysis.Analyze(Csv(V1Header, V1("game.exe", FrameTimes)), "game.exe", null).Stats;
		CaptureResult v2 = CaptureAnalysis.Analyze(Csv(V2Header, V2("game.exe", FrameTimes)), "GAME", []);

		Assert.Equal(200, v1.FrameCount);
		Assert.Equal(1000 * 200 / 2060.0, v1.AvgFps, 6);
		Assert.Equal(25, v1.Low1Average, 6);
		Assert.Equal(100 * 80 / 2060.0, v1.StutterTimePercent, 6);
		Assert.Equal(v1 with { GpuBusyPercent = null, CpuBusyPercent = null }, v2.Stats with { GpuBusyPercent = null, CpuBusyPercent = null });
		Assert.Equal(95, v2.Stats.GpuBusyPercent!.Value, 6);
		Assert.Equal(LimiterKind.GpuLimited, v2.Bottleneck.Primary);
	}

	[Fact]
	public void MainApplicationIsTheOneWithMostFrames()
	{
		var rows = PresentMonCsv.Read(Csv(V1Header, V1("overlay.exe", FrameTimes.Take(30)), V1("Game.exe", FrameTimes)));

		Assert.Equal("Game.exe", PresentMonCsv.SelectMain(rows).Application);
		Assert.Equal(30, PresentMonCsv.SelectMain(rows, "OVERLAY").FrameTimesMs.Length);
	}

	[Theory]
	[InlineData(V1Header, null)]
	[InlineData("Date,Time,Value", null)]
	[InlineData(V1Header + "\ngame.exe,42,0x1,DXGI,0,0,0,0,0.1,10,1.0,10", "other.exe")]
	public void CaptureWithoutFramesIsInvalidData(string content, string? process)
	{
		string path = Path.Combine(_dir, "bad.csv");
		File.WriteAllText(path, content);

		Assert.Throws<InvalidDataException>(() => PresentMonCsv.SelectMain(PresentMonCsv.Read(path), process));
	}

	[Theory]
	[InlineData(1000, 97.0, 40.0, null, 0.2, LimiterKind.GpuLimited)]
	[InlineData(1000, 50.0, 95.0, null, 0.2, LimiterKind.CpuLimited)]
	[InlineData(1000, null, null, 92.0, 0.2, LimiterKind.CpuLimited)]
	[InlineData(1000, 95.0, 95.0, null, 0.2, LimiterKind.Balanced)]
	[InlineData(1000, 60.0, 50.0, 40.0, 0.01, LimiterKind.FrameRateCap)]
	[InlineData(1000, 60.0, 50.0, 40.0, 0.2, LimiterKind.Unclear)]
	[InlineData(10, 99.0, null, null, 0.2, LimiterKind.Unclear)]
	public void BottleneckFollowsTheSaturatedComponent(int frames, double? gpuBusy, double? cpuBusy, double? busiestCore, double variation, LimiterKind expected)
	{
		var stats = new FrameStats { FrameCount = frames, GpuBusyPercent = gpuBusy, CpuBusyPercent = cpuBusy, FrameTimeVariation = variation };
		var telemetry = busiestCore is { } core ? new TelemetrySummary { SampleCount = 5, CpuMaxCoreAverage = core } : null;

		Assert.Equal(expected, BottleneckAnalyzer.Analyze(stats, telemetry).Primary);
	}

	private static RunRecord Run(double fps, double stutter) =>
		new() { File = "run.csv", Stats = new FrameStats { AvgFps = fps, Low1Average = fps / 2, Low01Average = fps / 3, StutterTimePercent = stutter } };

	[Fact]
	public void ClearImprovementIsBetterAndIdenticalRunsAreNoDifference()
	{
		RunRecord[] baseline = [Run(100, 2), Run(101, 2.1), Run(99, 1.9)];

		var better = ExperimentStatistics.Compare(baseline, [Run(120, 1), Run(121, 1.1), Run(119, 0.9)]);
		var same = ExperimentStatistics.Compare(baseline, baseline);

		Assert.Equal(["Avg FPS", "1% low (avg)", "0.1% low (avg)", "Stutter time %"], better.Select(c => c.Metric));
		Assert.All(better, c => Assert.Equal(Verdict.Better, c.Verdict));
		Assert.All(better, c => Assert.True(c.PValue < 0.01));
		Assert.Equal(20, better[0].DeltaPercent!.Value, 6);
		Assert.All(same, c => Assert.Equal(Verdict.NoDifference, c.Verdict));
		Assert.Equal(Verdict.Inconclusive, ExperimentStatistics.Compare(baseline, [Run(120, 1)])[0].Verdict);
	}

	[Fact]
	public void StoreRoundTripsExperimentsNewestFirstAndSetsDamagedFilesAside()
	{
		var store = new ExperimentStore(_dir);
		RunRecord[] runs = [Run(100, 2), Run(101, 2.1)];
		var older = new Experiment { Id = "a", Title = "Old", Process = "game.exe", CreatedAt = DateTimeOffset.Now.AddDays(-1) };
		var newer = new Experiment
		{
			Id = "b", Title = "New", Process = "game.exe", TweakId = "power.plan", Baseline = runs, Variant = runs,
			Phase = ExperimentPhase.Decide, Decision = ExperimentDecision.Kept, Notes = ["n"],
			Comparison = ExperimentStatistics.Compare(runs, runs),
		};
		store.Save(older);
		store.Save(newer);
		File.WriteAllText(Path.Combine(_dir, "c.json"), "{ broken");

		var all = new ExperimentStore(_dir).All();

		Assert.Equal(["b", "a"], all.Select(e => e.Id));
		Experiment back = store.Get("b")!;
		Assert.Equal(ExperimentPhase.Decide, back.Phase);
		Assert.Equal(newer.Comparison, back.Comparison);
		Assert.Equal(newer.Variant[1].Stats, back.Variant[1].Stats);
		Assert.Null(store.Get("missing"));
		Assert.Single(Directory.GetFiles(_dir, "c.json.damaged-*"));
	}
}
