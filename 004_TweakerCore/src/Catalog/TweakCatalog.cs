using Tweaker.Core.Model;

namespace Tweaker.Core.Catalog;

/// <summary>The built-in tweak definitions, looked up by id. Compiled in; immutable once built.</summary>
public sealed partial class TweakCatalog
{
    private readonly Dictionary<string, TweakDefinition> _byId;

    private TweakCatalog(IReadOnlyList<TweakDefinition> all)
    {
        _byId = new Dictionary<string, TweakDefinition>(StringComparer.Ordinal);
        foreach (var tweak in all)
            if (!_byId.TryAdd(tweak.Id, tweak))
                throw new InvalidOperationException($"Duplicate tweak id '{tweak.Id}' in the catalogue.");
        All = all;
    }

    public static TweakCatalog LoadBuiltIn() => new(BuiltIn());

    /// <summary>Every definition, in catalogue order.</summary>
    public IReadOnlyList<TweakDefinition> All { get; }

    /// <summary>The definition with this id, or null when the catalogue has none (synthetic ids included).</summary>
    public TweakDefinition? Find(string id) => _byId.GetValueOrDefault(id);

    /// <summary>The definition with this id; throws when there is none.</summary>
    public TweakDefinition Get(string id) =>
        Find(id) ?? throw new KeyNotFoundException($"No tweak '{id}' in the catalogue.");
}
