/*
 * Drives an ExperimentService through a whole experiment: it imports two baseline runs from
 * generated frame-time CSVs, confirms a manual change, imports two variant runs, finishes, and
 * then records a Keep or Revert decision. Each test instance owns a fresh temp directory that
 * holds both the generated captures and the host's data folder, and Dispose deletes it
 * recursively.
 */
using System.Globalization;
using Tweaker.Core.Benchmark;
using Tweaker.Runtime;
using Tweaker.Runtime.Benchmark;

namespace Tweaker.Tests;

public sealed class ExperimentServiceTests : IDisposable
{
	private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-experiment-").FullName;

	public void Dispose() => Directory.Delete(_dir, recursive: true);

	/// <summary>A PresentMon capture of game.exe at a steady frame time.</summary>
	private string Csv(double frameTimeMs)
	{
		string path = Path.Combine(_dir, Guid.NewGuid() + ".csv");
		// Each capture has 300 rows whose frame time cycles through base, base+0.01 and base+0.02
		// ms, so runs are steady but not identical. InvariantCulture keeps the decimal point a dot
		// whatever the host locale.
		File.WriteAllLines(path, ["Application,ProcessID,MsBetweenPresents",
			.. Enumerable.Range(0, 300).Select(i => string.Create(CultureInfo.InvariantCulture, $"game.exe,42,{frameTimeMs + i % 3 * 0.01}"))]);
		return path;
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void ManualChangeGoesFromBaselineToADecision(bool keep)
	{
		var service = new ExperimentService(new TweakerHost(Path.Combine(_dir, "data")), () => null);
		var id = service.Create("game.exe", null, "Shader cache on", 2, 30, 0).Id;

		service.ImportRun(id, Csv(16.6));
		service.ImportRun(id, Csv(16.7));
		Assert.Equal(ExperimentPhase.TweakPending, service.Get(id).Phase);
		Assert.Throws<InvalidOperationException>(() => service.ApplyChange(id));
		service.ConfirmManualChange(id);
		// Variant frame times of about 11 ms against baseline times of about 16.6 ms mean roughly
		// 91 FPS against 60 FPS, so the Avg FPS verdict must come out Better.
		service.ImportRun(id, Csv(11.0));
		service.ImportRun(id, Csv(11.05));
		service.Finish(id);

		var decided = service.Get(id);
		Assert.Equal(ExperimentPhase.Decide, decided.Phase);
		Assert.Equal(Verdict.Better, decided.Comparison!.Single(c => c.Metric == "Avg FPS").Verdict);
		Assert.StartsWith("The change helps", decided.Conclusion);
		Assert.All(decided.Baseline.Concat(decided.Variant), r => Assert.True(r.Imported && File.Exists(r.File)));
		if (keep) service.Keep(id);
		else Assert.Empty(service.Revert(id));
		Assert.Equal(keep ? ExperimentDecision.Kept : ExperimentDecision.Reverted, service.Get(id).Decision);
	}
}
