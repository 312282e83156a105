/*
 * Tests game discovery and the games.json store: GameService merges what the injected discovery
 * sources report with entries already saved, so a later start still lists games the sources no
 * longer find. Touch builds fake install trees under a per-test temp directory, and Sources stubs
 * every discovery callback so that only the given Steam list and FiveM folder return anything.
 * Other tests cover custom and manually located games, measuring and clearing the FiveM cache by
 * level, and recovery from a damaged store file.
 */
using Tweaker.Core.Logging;
using Tweaker.Runtime.Games;

namespace Tweaker.Tests;

public sealed class GamesTests : IDisposable
{
	private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-games-").FullName;

	public void Dispose() => Directory.Delete(_dir, recursive: true);

	private string StorePath => Path.Combine(_dir, "games.json");

	private GameStore Store() => new(StorePath, new FileLog(Path.Combine(_dir, "logs"), LogLevel.Info));

	private string Touch(string relative, int bytes = 1)
	{
		// Relative paths are written with '/' and split into segments, so Path.Combine joins them
		// with the host's separator.
		string path = Path.Combine([_dir, .. relative.Split('/')]);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// The file is filled with zero bytes of the given length, so the cache tests can sum exact
		// file sizes.
		File.WriteAllBytes(path, new byte[bytes]);
		return path;
	}

	private GameDiscoverySources Sources(IEnumerable<InstalledGame> steam, string fivem) => new()
	{
		Steam = () => steam,
		Epic = () => [],
		RockstarGtaFolders = () => [],
		UninstallEntries = () => [],
		ValorantFolders = () => [],
		FiveMFolder = () => fivem,
	};

	[Fact]
	public void DiscoveredGamesAreStoredAndTheirSettingsPersist()
	{
		Touch("steam/cs2/game/bin/win64/cs2.exe");
		string gta = Path.GetDirectoryName(Touch("gta/GTA5.exe"))!;
		string fivem = Path.GetDirectoryName(Touch("fivem/FiveM.exe"))!;
		Touch("fivem/FiveM.app/CitizenFX.ini");
		// IVPath points at the gta folder, and that is how gta5-legacy comes out Installed even
		// though no source lists it; SavedBuildNumber is read later to build the game process
		// name.
		File.WriteAllLines(Path.Combine(fivem, "FiveM.app", "CitizenFX.ini"), ["[Game]", "IVPath=" + gta, "SavedBuildNumber=3095"]);
		var service = new GameService(Store(), Sources([new("Counter-Strike 2", "Steam", Path.Combine(_dir, "steam", "cs2"), null, "730")], fivem));

		var states = service.Refresh().ToDictionary(s => s.Profile.Id, s => s.State);

		Assert.Equal(GameState.Installed, states["cs2"]);
		Assert.Equal(GameState.Installed, states["fivem-legacy"]);
		Assert.Equal(GameState.Installed, states["gta5-legacy"]);
		Assert.Equal(GameState.NotDetected, states["valorant"]);
		var competitive = GameSettings.For(GamePreset.Competitive, hybridCpu: true);
		service.SaveSettings(service.Store.Find("cs2")!, competitive);

		// A later start finds nothing new; the stored entries and settings are what the runtime reads.
		var later = new GameService(Store(), Sources([], Path.Combine(_dir, "none")));
		var cs2 = later.Refresh().Single(s => s.Profile.Id == "cs2");
		Assert.Equal(GameState.Installed, cs2.State);
		Assert.True(cs2.Entry!.SettingsSaved);
		Assert.Equal(GamePreset.Competitive, cs2.Entry.Settings.PresetOf(hybridCpu: true));
		// The process path is built from the stored build number, so a match on it shows that the
		// saved store maps that running process back to the fivem-legacy profile.
		string process = Path.Combine(fivem, "FiveM.app", "data", FiveMInstall.GameProcessName(FiveMInstall.ReadIni(fivem).SavedBuild));
		Assert.Equal("fivem-legacy", GameService.Match(Store().Load(), process)?.ProfileId);
	}

	[Fact]
	public void CustomGameIsAddedValidatedAndForgotten()
	{
		string exe = Touch("games/My Game/mygame.exe");
		var service = new GameService(Store(), Sources([], Path.Combine(_dir, "none")));

		var entry = service.AddCustom(exe);

		Assert.Equal(GameState.Installed, service.Refresh().Single(s => s.Profile.Id == entry.ProfileId).State);
		// Adding an executable that is already stored throws instead of creating a duplicate
		// entry.
		Assert.Throws<InvalidOperationException>(() => service.AddCustom(exe));
		// Validate rejects an unrelated executable for the cs2 profile but accepts the folder that
		// contains game/bin/win64/cs2.exe, and the located result can be saved directly.
		Assert.False(GameService.Validate(GameProfiles.Cs2, exe).Ok);
		Touch("games/cs2/game/bin/win64/cs2.exe");
		var located = GameService.Validate(GameProfiles.Cs2, Path.Combine(_dir, "games", "cs2"));
		Assert.True(located.Ok);
		service.SaveManual(GameProfiles.Cs2, located);
		Assert.Equal(GameState.Installed, service.Refresh().Single(s => s.Profile.Id == "cs2").State);
		service.Store.Remove(entry.ProfileId);
		Assert.DoesNotContain(service.Refresh(), s => s.Profile.IsCustom);
	}

	[Fact]
	public void FiveMCacheIsMeasuredAndClearedByLevel()
	{
		string install = Path.GetDirectoryName(Touch("fivem/FiveM.exe"))!;
		Touch("fivem/FiveM.app/data/cache/browser/a/b.bin", 100);
		Touch("fivem/FiveM.app/crashes/dump.dmp", 50);
		Touch("fivem/FiveM.app/data/server-cache/pack.rpf", 1000);
		string kept = Touch("fivem/FiveM.app/data/game-storage/game.bin", 500);

		// Temporary covers the browser cache and crash dumps (100 + 50 = 150 bytes). Repair adds
		// server-cache (+1000 = 1150). game-storage counts at neither level.
		Assert.Equal(150, FiveMInstall.Measure(install, FiveMCacheLevel.Temporary).Sum(a => a.Bytes));
		Assert.Equal(1150, FiveMInstall.Measure(install, FiveMCacheLevel.Repair).Sum(a => a.Bytes));
		var temporary = FiveMInstall.Clear(install, FiveMCacheLevel.Temporary);
		// Clearing Temporary deletes those 2 files, frees 150 bytes and skips none, after which
		// Repair finds only the 1000-byte server cache left.
		Assert.Equal((2, 150L, 0), (temporary.Deleted, temporary.FreedBytes, temporary.Skipped));
		Assert.Equal(1000, FiveMInstall.Measure(install, FiveMCacheLevel.Repair).Sum(a => a.Bytes));
		var repair = FiveMInstall.Clear(install, FiveMCacheLevel.Repair);
		Assert.Equal((1, 1000L), (repair.Deleted, repair.FreedBytes));
		Assert.True(File.Exists(kept));
	}

	[Fact]
	public void DamagedStoreIsKeptAside()
	{
		File.WriteAllText(StorePath, "[{\"ProfileId\":");
		var store = Store();

		Assert.Empty(store.Load());
		// Load returns an empty list and renames the unreadable file with a .damaged- suffix
		// rather than overwriting it; the next Save then writes a fresh file that loads normally.
		Assert.Single(Directory.GetFiles(_dir, "games.json.damaged-*"));
		store.Save(new GameEntry { ProfileId = "cs2", DisplayName = "Counter-Strike 2", ExecutablePath = "cs2.exe", InstallDir = _dir });
		Assert.Equal("cs2", Assert.Single(store.Load()).ProfileId);
	}
}
