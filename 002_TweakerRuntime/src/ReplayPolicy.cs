using System.Text.Json;
using Tweaker.Core;
using Tweaker.Core.Catalog;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;
using Tweaker.Core.Safety;
using Tweaker.Runtime.Customize;

namespace Tweaker.Runtime;

/// <summary>
/// Decides whether a snapshot entry may be replayed as a reset: it is restricted to the actions
/// this version of Tweaker itself makes. Anything else (a crafted snapshot, a renamed id) is
/// reported and skipped.
/// </summary>
public sealed class ReplayPolicy(TweakCatalog catalog)
{
    /// <summary>null when the entry may be restored; otherwise the reason it is skipped.</summary>
    public string? Check(SnapshotEntry entry)
    {
        // StartupApproved entries only flip approval flags and are always allowed.
        if (entry.Action is StartupApprovedAction)
        {
            return null;
        }

        var key = Key(entry.Action);
        return Known(entry.TweakId).Contains(key)
            ? null
            : "not a change this version of Tweaker makes (the snapshot may have been edited or comes from an older version); left as it is.";
    }

    /// <summary>
    /// The actions of this version of Tweaker for one tweak id, including their inverses. Catalog
    /// and Customize tweaks are matched exactly against their enumerated value options, and
    /// power-plan settings match without the scheme GUID.
    /// </summary>
    private HashSet<string> Known(string tweakId)
    {
        // An unknown id keeps this empty, so Check refuses every entry for it except
        // StartupApproved ones.
        IEnumerable<TweakAction> actions = [];
        var definition = catalog.Find(tweakId);
        if (definition is not null)
        {
            // Inverses are added so that an entry which undoes a change is accepted as well as the
            // change itself; Invert can give null, and OfType drops those.
            actions = definition.Actions.Concat(definition.Actions
                .Select(TweakInverse.Invert).OfType<TweakAction>());
        }
        else if (tweakId.StartsWith("customize.", StringComparison.Ordinal)
                 && CustomSettings.All.FirstOrDefault(s => s.TweakId == tweakId) is { } setting)
        {
            // Every option of the setting counts, because the snapshot may hold any value the user
            // picked.
            actions = setting.Options.SelectMany(o => CustomSettings.ToTweak(setting, o).Actions);
        }

        // Keys are compared ordinally on the serialized JSON, so any difference in a property
        // value makes the key differ.
        return actions.Select(Key).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>The action exactly as serialized, minus its free-text labels; power settings without their scheme.</summary>
    private static string Key(TweakAction action)
    {
        // Labels are free text and can differ between versions, so they are cleared before
        // comparing; otherwise a relabelled action would be refused.
        var bare = action with { Labels = null };
        if (bare is PowerSettingAction powerSetting)
        {
            // The scheme is cleared because the same power setting is matched on any plan; with
            // the scheme kept, a snapshot taken under another plan would not match.
            bare = powerSetting with { Scheme = null };
        }

        return JsonSerializer.Serialize(bare, Json.Options);
    }
}
