namespace Tweaker.Core.Knowledge;

/// <summary>What to advise for a Store package.</summary>
public enum AppRecommendation { Optional, Remove, Keep }

/// <summary>One Store package the app knows.</summary>
/// <param name="Protected">Never offered for removal.</param>
/// <param name="Description">What is lost by removing it.</param>
/// <param name="StoreId">The 12-character Store product id to reinstall it from.</param>
public sealed record KnownApp(string Name, AppRecommendation Recommendation, string? Description = null,
    string? StoreId = null, bool Protected = false);

/// <summary>The built-in knowledge about Store packages, keyed by package name (e.g. Microsoft.BingNews).</summary>
public sealed partial class AppKnowledge
{
    private static readonly Lazy<AppKnowledge> BuiltIn = new(() => new AppKnowledge(BuiltInApps));
    private readonly Dictionary<string, KnownApp> _apps;

    private AppKnowledge(IEnumerable<KnownApp> apps) =>
        _apps = apps.ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>The shared built-in instance; built once.</summary>
    public static AppKnowledge LoadBuiltIn() => BuiltIn.Value;

    /// <summary>The entry for a package name, ignoring case; null when unknown.</summary>
    public KnownApp? Find(string packageName) => _apps.GetValueOrDefault(packageName);
}
