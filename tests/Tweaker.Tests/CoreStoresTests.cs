using Tweaker.Core.Logging;

namespace Tweaker.Tests;

public sealed class CoreStoresTests : IDisposable
{
	private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-stores-").FullName;

	public void Dispose() => Directory.Delete(_dir, recursive: true);

	[Fact]
	public void FileLogWritesTodaysFileAndRetentionDropsOnlyOldFiles()
	{
		var log = new FileLog(_dir, LogLevel.Info);
		log.Debug("dropped");
		log.Warn("kept", new InvalidOperationException("boom"));
		string old = Path.Combine(_dir, "2000-01-01.log");
		File.WriteAllText(old, "old");
		File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-31));

		FileLog.DeleteOlderThan(_dir, TimeSpan.FromDays(30));
		FileLog.DeleteOlderThan(Path.Combine(_dir, "missing"), TimeSpan.FromDays(30));

		string today = Assert.Single(Directory.GetFiles(_dir, "*.log"));
		string text = File.ReadAllText(today);
		Assert.Contains("WARN  kept", text);
		Assert.Contains("boom", text);
		Assert.DoesNotContain("dropped", text);
	}
}
