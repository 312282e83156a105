/*
 * Checks TempCleaner's measuring and cleaning of a temp directory, using files of controlled size
 * and age and one held open exclusively.
 */
using Tweaker.Runtime.Maintenance;

namespace Tweaker.Tests;

public sealed class MaintenanceTests : IDisposable
{
	private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-temp-").FullName;

	public void Dispose() => Directory.Delete(_dir, recursive: true);

	private string File(string name, int bytes, TimeSpan age)
	{
		string path = Path.Combine(_dir, name);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		System.IO.File.WriteAllBytes(path, new byte[bytes]);
		// The last write time is backdated so each file falls on a known side of the age cutoff.
		System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
		return path;
	}

	[Fact]
	public void TempCleaningDeletesOnlyOldFilesNotInUse()
	{
		var old = TimeSpan.FromDays(3);
		string stale = File("stale.tmp", 10, old), nested = File("sub/nested.tmp", 20, old);
		string locked = File("locked.tmp", 40, old), fresh = File("fresh.tmp", 80, TimeSpan.FromMinutes(5));
		DateTime cutoff = DateTime.UtcNow - TempCleaner.MinAge;

		using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
		{
			// While locked.tmp is held open: Measure counts stale, nested and locked (10 + 20 + 40
			// = 70 bytes in 3 files) and leaves out the 5-minute-old file. Clean deletes 2 files
			// (30 bytes) and skips the locked one.
			Assert.Equal(new TempSize(3, 70), TempCleaner.Measure([_dir], cutoff));
			Assert.Equal(new TempCleanResult(2, 30, 1), TempCleaner.Clean([_dir], cutoff));
		}

		Assert.False(System.IO.File.Exists(stale) || System.IO.File.Exists(nested));
		Assert.True(System.IO.File.Exists(locked) && System.IO.File.Exists(fresh));
	}
}
