using Tweaker.Core.Engine;
using Tweaker.Core.Model;

namespace Tweaker.Windows.Handlers;

/// <summary>
/// An option of the current boot entry through bcdedit.exe (administrator only, also to read).
/// Read as BCD with the value bcdedit shows (Yes/No for switches); an unset option is absent.
/// </summary>
public sealed class BootOptionHandler : ActionHandler<BootOptionAction>
{
    public override ActionState Read(BootOptionAction a)
    {
        var (code, output, error) = WindowsHandlers.RunTool("bcdedit.exe", "/enum", "{current}");
        if (code != 0) throw new InvalidOperationException($"bcdedit /enum failed ({code}): {(error + output).Trim()}");
        return ParseEnum(output).TryGetValue(a.Option, out var value) ? new(true, "BCD", Normalize(value)) : ActionState.Absent;
    }

    public override ActionState Target(BootOptionAction a) =>
        a.Value is null ? ActionState.Absent : new(true, "BCD", Normalize(a.Value));

    public override void Write(BootOptionAction a) => Restore(a, Target(a));

    public override void Restore(BootOptionAction a, ActionState state)
    {
        if (state.Exists) WindowsHandlers.RunToolChecked("bcdedit.exe", "/set", "{current}", a.Option, state.Data!);
        else WindowsHandlers.RunToolChecked("bcdedit.exe", "/deletevalue", "{current}", a.Option);
    }

    public override bool RequiresAdmin(BootOptionAction a) => true;

    public override string Describe(BootOptionAction a) => $"Boot option {a.Option}";

    /// <summary>The "name   value" lines of bcdedit /enum, names lower-cased; continuation lines are skipped.</summary>
    public static IReadOnlyDictionary<string, string> ParseEnum(string output)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in output.Split('\n'))
        {
            if (line.Length == 0 || char.IsWhiteSpace(line[0])) continue;
            var parts = line.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2) options.TryAdd(parts[0].ToLowerInvariant(), parts[1].Trim());
        }
        return options;
    }

    /// <summary>Switch values in bcdedit's display form (Yes/No), others as given.</summary>
    public static string Normalize(string value) => value.Trim().ToLowerInvariant() switch
    {
        "yes" or "true" or "on" or "1" => "Yes",
        "no" or "false" or "off" or "0" => "No",
        _ => value.Trim(),
    };
}
