using Tweaker.Core.Safety;
using Tweaker.Runtime;
using Tweaker.Runtime.Apps;
using Tweaker.Windows.Apps;

namespace Tweaker.Tests;

public sealed class DebloatTests : IDisposable
{
	private readonly string _dir = Directory.CreateTempSubdirectory("tweaker-apps-").FullName;

	public void Dispose() => Directory.Delete(_dir, recursive: true);

	private static DebloatApp App(string name) => new()
	{
		Package = new InstalledApp(name, name + "_1.0.0.0_x64__8wekyb3d8bbwe", name, new Version(1, 0), null, null, false, false, false),
	};

	[Fact]
	public void RemovalIsRecordedEvenWhenAScanRunsDuringItAndAFailureLeavesNoRecord()
	{
		var paths = new AppPaths(_dir);
		DebloatService service = null!;
		// The scan runs while the package is still installed, as one on another thread would.
		service = new DebloatService(paths, new Journal(paths.Journal))
		{
			Remover = full => { service.Reconcile(new HashSet<string> { "Contoso.Notes" }); return full.StartsWith("Contoso.Notes_") ? null : "0x80073CFA"; },
		};

		Assert.Null(service.Remove(App("Contoso.Notes")));
		Assert.Equal("0x80073CFA", service.Remove(App("Contoso.Paint")));

		var record = Assert.Single(service.Removed());
		Assert.Equal("Contoso.Notes", record.Name);
		Assert.False(record.Pending);
	}
}
