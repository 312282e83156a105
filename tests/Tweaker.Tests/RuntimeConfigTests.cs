/*
 * Checks RuntimeConfig.Load: a truncated file is renamed aside with a .damaged- suffix and
 * defaults are used, and loaded values are normalised, with PollSeconds clamped to 1 to 60 and
 * UpdateChannel lower-cased.
 */
using Tweaker.Runtime;

namespace Tweaker.Tests;

public sealed class RuntimeConfigTests : IDisposable
{
	private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-config-").FullName;

	public void Dispose() => Directory.Delete(_dir, recursive: true);

	[Fact]
	public void DamagedFileIsKeptAsideAndDefaultsAreUsed()
	{
		string path = Path.Combine(_dir, "config.json");
		File.WriteAllText(path, "{ \"PollSeconds\": ");

		RuntimeConfig config = RuntimeConfig.Load(path);

		Assert.Equal(new RuntimeConfig().PollSeconds, config.PollSeconds);
		Assert.False(File.Exists(path));
		Assert.Single(Directory.GetFiles(_dir, "config.json.damaged-*"));
	}

	[Theory]
	[InlineData(0, 1)]
	[InlineData(120, 60)]
	public void LoadClampsPollSeconds(int written, int expected)
	{
		string path = Path.Combine(_dir, "config.json");
		new RuntimeConfig { PollSeconds = written, UpdateChannel = "BETA" }.Save(path);

		RuntimeConfig config = RuntimeConfig.Load(path);

		Assert.Equal(expected, config.PollSeconds);
		Assert.Equal("beta", config.UpdateChannel);
	}
}
