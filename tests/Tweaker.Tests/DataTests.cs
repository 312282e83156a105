using Tweaker.Core.Catalog;
using Tweaker.Core.Knowledge;
using Tweaker.Core.Model;
using Tweaker.Windows.Handlers;

namespace Tweaker.Tests;

public class DataTests
{
    private static readonly TweakCatalog Catalog = TweakCatalog.LoadBuiltIn();
    private static readonly KnowledgeBase Knowledge = KnowledgeBase.LoadBuiltIn();

    [Fact]
    public void CatalogueEntries_HaveHandlers_UniqueIds_AndPerformancePageCategories()
    {
        var handlers = WindowsHandlers.CreateRegistry();
        TweakCategory[] sections = [TweakCategory.Cpu, TweakCategory.Hardware, TweakCategory.Gpu, TweakCategory.Memory,
            TweakCategory.Storage, TweakCategory.Network, TweakCategory.System];

        Assert.Equal(Catalog.All.Count, Catalog.All.Select(t => t.Id).Distinct().Count());
        Assert.All(Catalog.All.SelectMany(t => t.Actions), a => Assert.NotNull(handlers.Find(a)));
        // The Performance page only builds sections for these; anything else it could not show.
        Assert.All(Catalog.All.Where(t => t.IsApplicableKind || t.IsWindowsManaged), t => Assert.Contains(t.Category, sections));
        // The Research tab lists what is neither; each says why.
        Assert.All(Catalog.All.Where(t => !t.IsApplicableKind && !t.IsWindowsManaged), t => Assert.NotNull(t.RejectionReason));
    }

    [Theory]
    [InlineData("gamedvr.background-recording.off")]
    [InlineData("power.pcie-aspm.off-ac")]
    [InlineData("repair.pagefile-system-managed")]
    [InlineData("repair.bcd-timer-defaults")]
    public void IdsTheCodeNames_AreFound(string id)
    {
        Assert.Equal(id, Catalog.Find(id)?.Id);
        Assert.Same(Catalog.Find(id), Catalog.Get(id));
    }

    [Fact]
    public void UnknownIds_FindNull_GetThrows()
    {
        Assert.Null(Catalog.Find("autostart:HKCU\\Run\\x"));
        Assert.Throws<KeyNotFoundException>(() => Catalog.Get("customize.nothing"));
    }

    [Theory]
    [InlineData("chrome.exe")]
    [InlineData("CHROME")]
    [InlineData("Chrome.EXE")]
    public void KnowledgeFind_IgnoresCaseAndExe(string name) => Assert.Equal("Google Chrome", Knowledge.Find(name)?.Product);

    [Theory]
    [InlineData("chrome")]
    [InlineData("msedge")]
    [InlineData("firefox")]
    [InlineData("brave")]
    [InlineData("opera")]
    [InlineData("vivaldi")]
    public void OptionalEcoQosBrowsers_AreInACategoryTheSessionTouches(string name)
    {
        var known = Knowledge.Find(name);
        Assert.True(known is { EcoQosOptional: true, Protected: false });
        // RuntimeSession never changes these five categories, whatever the flags say.
        Assert.DoesNotContain(known.Category, new[] { ProcessCategory.Antivirus, ProcessCategory.Browser,
            ProcessCategory.Driver, ProcessCategory.System, ProcessCategory.Background });
    }

    [Theory]
    [InlineData(@"C:\Program Files (x86)\Steam\GameOverlayRenderer64.dll", "Steam overlay")]
    [InlineData(@"C:\Program Files\Overwolf\OW-GRAPHICS-VULKAN.DLL", "Overwolf")]
    [InlineData(@"D:\Games\X\dxgi.dll", null)]
    public void Overlays_MatchTheModuleFileName(string module, string? product)
    {
        Assert.Equal(product, Knowledge.Overlays.FirstOrDefault(o => o.Matches(module))?.Product);
        // A system DLL name no signature claims is left to the proxy check, which ignores case.
        if (product is null) Assert.True(Knowledge.ProxyDlls.Contains("DXGI.dll"));
    }

    [Fact]
    public void AppKnowledge_IsCached_AndFindsPackagesIgnoringCase()
    {
        var apps = AppKnowledge.LoadBuiltIn();
        Assert.Same(apps, AppKnowledge.LoadBuiltIn());
        Assert.Equal(AppRecommendation.Remove, apps.Find("microsoft.bingnews")?.Recommendation);
        Assert.True(apps.Find("Microsoft.SecHealthUI")?.Protected);
        Assert.Null(apps.Find("Contoso.Unknown"));
    }
}
