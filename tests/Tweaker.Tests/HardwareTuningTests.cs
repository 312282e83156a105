/*
 * Drives HardwareTuningService against a fake driver to check planning, applying, rollback on
 * refusal, and revert records kept in hardware-tuning.json. Service() builds a new service over
 * the same snapshot file each time, so a second instance stands in for a restart of the app. The
 * fake Driver holds its settings in a dictionary and throws from Apply for the one refused id and
 * value pair.
 */
using Tweaker.Core.Logging;
using Tweaker.Runtime.Hardware;
using Tweaker.Windows.Gpu;

namespace Tweaker.Tests;

public sealed class HardwareTuningTests : IDisposable
{
	private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-gpu-").FullName;

	public void Dispose() => Directory.Delete(_dir, recursive: true);

	private HardwareTuningService Service() =>
		new(new HardwareSnapshotStore(Path.Combine(_dir, "hardware-tuning.json")), new FileLog(Path.Combine(_dir, "logs"), LogLevel.Info));

	/// <summary>Stands in for the GPU driver: its settings live here, and it can refuse one value.</summary>
	private sealed class Driver : IGpuTuningProvider
	{
		/// <summary>
		/// These starting values are also the reference that RestoreOriginal is checked against, by
		/// comparing with a new Driver.
		/// </summary>
		public readonly Dictionary<string, string> Values = new() { ["antiLag"] = "true", ["chill"] = "false", ["boost"] = "false", ["frtc.fps"] = "60" };
		/// <summary>
		/// When set, only this exact id and value pair is refused, so a change set can fail partway
		/// through after earlier writes have already succeeded.
		/// </summary>
		public (string Id, string Value)? Refuse;
		public GpuVendor Vendor => GpuVendor.Amd;
		public ProviderState State => ProviderState.Ready;
		public string? StateMessage => null;
		public GpuIdentity Gpu { get; } = new(GpuVendor.Amd, "Test GPU", "1.0", @"PCI\VEN_1002&DEV_TEST");
		public AutoTuningInfo? AutoTuning => null;
		public IReadOnlyList<GpuPresetDefinition> Presets => [];
		/// <summary>
		/// frtc.fps is a number ranged 30 to 300 in steps of 1. The other settings are toggles
		/// holding "true" or "false", which plans display as On and Off.
		/// </summary>
		public IReadOnlyList<GpuSetting> ReadSettings() => [.. Values.Select(v => v.Key == "frtc.fps"
			? new GpuSetting(v.Key, "Frame rate target", "", "", GpuSettingKind.Number, true, null, v.Value, [], 30, 300, 1, null)
			: new GpuSetting(v.Key, v.Key, "", "", GpuSettingKind.Toggle, true, null, v.Value, [], 0, 0, 1, null))];
		public void Apply(string id, string value) =>
			Values[id] = Refuse == (id, value) ? throw new GpuTuningException($"{id} refused") : value;
		public void RunAction(string id) => throw new GpuTuningException("no actions");
		public GpuTelemetry ReadTelemetry() => throw new GpuTuningException("no telemetry");
		public FanControl ReadFan() => FanControl.None("no fans");
		public void ApplyFan(FanMode mode, IReadOnlyList<FanPoint> curve, bool? zeroRpm) => throw new GpuTuningException("no fans");
		public bool RestoreFanAutomatic() => false;
		public HardwareFact? ResizableBar() => null;
		public void Dispose() { }
	}

	[Fact]
	public async Task ChangeIsPlannedAppliedAndReverted()
	{
		var driver = new Driver();

		// Chill cannot be on with Anti-Lag, so the plan turns Anti-Lag off first.
		var plan = await Service().PlanAsync(driver, [("chill", "true")]);
		Assert.Equal([("antiLag", "On", "Off"), ("chill", "Off", "On")], plan.Select(c => (c.Id, c.From, c.To)));
		Assert.True((await Service().ApplyAsync(driver, [("chill", "true")], "Chill")).Success);
		Assert.Equal(("false", "true"), (driver.Values["antiLag"], driver.Values["chill"]));

		// The record survives the service, as it survives a restart of the app.
		var later = Service();
		Assert.True(later.CanRevert(driver));
		Assert.True((await later.RevertLastAsync(driver)).Success);
		Assert.Equal(("true", "false"), (driver.Values["antiLag"], driver.Values["chill"]));
		Assert.False(later.CanRevert(driver));
	}

	[Fact]
	public async Task RefusedChangeIsRolledBack()
	{
		var driver = new Driver { Refuse = ("boost", "true") };

		// frtc.fps is written first (60 to 144), then boost is refused. The service must put
		// frtc.fps back to 60 and keep no revert record.
		var report = await Service().ApplyAsync(driver, [("frtc.fps", "144"), ("boost", "true")], "Boost");

		Assert.False(report.Success);
		Assert.True(report.RolledBack);
		Assert.Equal("60", driver.Values["frtc.fps"]);
		Assert.False(Service().CanRevert(driver));
	}

	[Fact]
	public async Task RestoreOriginalPutsBackTheValuesBeforeTheFirstChange()
	{
		var driver = new Driver();
		var service = Service();
		await service.ApplyAsync(driver, [("frtc.fps", "100")], "Cap 100");
		await service.ApplyAsync(driver, [("frtc.fps", "120"), ("chill", "true")], "Cap 120");

		// Two applies took frtc.fps from 60 to 100 and then to 120 and turned chill on. Restoring
		// must bring back the values from before the first apply and clear the revert record.
		Assert.True((await service.RestoreOriginalAsync(driver)).Success);

		Assert.Equal(new Driver().Values, driver.Values);
		Assert.False(service.CanRevert(driver));
	}
}
