using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using Tweaker.Core.Engine;
using Tweaker.Core.Model;

namespace Tweaker.Windows.Handlers;

/// <summary>A registry value, read and written in the 64-bit view as its RegKind.</summary>
public sealed class RegistryValueHandler : ActionHandler<RegistryAction>
{
    public override ActionState Read(RegistryAction a)
    {
        using var key = RegValue.Open(a.Hive, a.Key, writable: false);
        var value = key?.GetValue(a.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return value is null ? ActionState.Absent : RegValue.ToState(value, key!.GetValueKind(a.Name));
    }

    public override ActionState Target(RegistryAction a) =>
        a.Delete || a.Value is null ? ActionState.Absent : RegValue.FromJson(a.Kind, a.Value.Value);

    public override void Write(RegistryAction a) => Restore(a, Target(a));

    public override void Restore(RegistryAction a, ActionState state)
    {
        if (!state.Exists)
        {
            using var existing = RegValue.Open(a.Hive, a.Key, writable: true);
            existing?.DeleteValue(a.Name, throwOnMissingValue: false);
            return;
        }
        var (value, kind) = RegValue.ToValue(state);
        using var key = RegValue.Create(a.Hive, a.Key);
        key.SetValue(a.Name, value, kind);
    }

    public override bool RequiresAdmin(RegistryAction a) => WindowsHandlers.HiveRequiresAdmin(a.Hive);

    public override string Describe(RegistryAction a) => $@"{a.Hive}\{a.Key}\{a.Name}";
}

/// <summary>
/// A registry key present or absent. Read as KEY, or as KEY_DEFAULT with the unnamed value when the
/// action sets one or removes the key (so that an undo puts the key back with its default value).
/// </summary>
public sealed class RegistryKeyHandler : ActionHandler<RegistryKeyAction>
{
    public override ActionState Read(RegistryKeyAction a)
    {
        using var key = RegValue.Open(a.Hive, a.Key, writable: false);
        if (key is null) return ActionState.Absent;
        return (a.DefaultValue is not null || !a.Present) && key.GetValue("") is string d
            ? new(true, "KEY_DEFAULT", d) : new(true, "KEY");
    }

    public override ActionState Target(RegistryKeyAction a) =>
        !a.Present ? ActionState.Absent
        : a.DefaultValue is null ? new(true, "KEY") : new(true, "KEY_DEFAULT", a.DefaultValue);

    public override void Write(RegistryKeyAction a) => Restore(a, Target(a));

    public override void Restore(RegistryKeyAction a, ActionState state)
    {
        if (!state.Exists)
        {
            using var root = RegValue.Root(a.Hive);
            root.DeleteSubKeyTree(a.Key, throwOnMissingSubKey: false);
            return;
        }
        using var key = RegValue.Create(a.Hive, a.Key);
        if (string.Equals(state.Kind, "KEY_DEFAULT", StringComparison.OrdinalIgnoreCase))
            key.SetValue("", state.Data ?? "", RegistryValueKind.String);
    }

    public override bool RequiresAdmin(RegistryKeyAction a) => WindowsHandlers.HiveRequiresAdmin(a.Hive);

    public override string Describe(RegistryKeyAction a) => $@"{a.Hive}\{a.Key} (key {(a.Present ? "present" : "absent")})";
}

/// <summary>
/// The uniform text form of registry values: DWORD/QWORD as unsigned decimal, SZ/EXPAND_SZ as the
/// string, MULTI_STRING as a JSON array, BINARY (and NONE) as upper-case hex.
/// </summary>
public static class RegValue
{
    private static readonly JsonSerializerOptions s_json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string KindName(RegKind kind) => kind switch
    {
        RegKind.Dword => "DWORD",
        RegKind.Qword => "QWORD",
        RegKind.Sz => "SZ",
        RegKind.ExpandSz => "EXPAND_SZ",
        RegKind.MultiSz => "MULTI_STRING",
        _ => "BINARY",
    };

    /// <summary>A value as the registry returns it (int, long, string, string[], byte[]).</summary>
    public static ActionState ToState(object value, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.DWord => new(true, "DWORD", unchecked((uint)(int)value).ToString()),
        RegistryValueKind.QWord => new(true, "QWORD", unchecked((ulong)(long)value).ToString()),
        RegistryValueKind.String => new(true, "SZ", (string)value),
        RegistryValueKind.ExpandString => new(true, "EXPAND_SZ", (string)value),
        RegistryValueKind.MultiString => new(true, "MULTI_STRING", JsonSerializer.Serialize((string[])value, s_json)),
        RegistryValueKind.None => new(true, "NONE", Convert.ToHexString((byte[])value)),
        _ => new(true, "BINARY", Convert.ToHexString((byte[])value)),
    };

    /// <summary>
    /// The state an action's JSON value gives: numbers (or numeric strings) for DWORD/QWORD, a string
    /// for SZ/EXPAND_SZ, an array of strings for MULTI_STRING, a hex string for BINARY.
    /// </summary>
    public static ActionState FromJson(RegKind kind, JsonElement v)
    {
        var text = v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
        return kind switch
        {
            RegKind.Dword => new(true, "DWORD", (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
                ? unchecked((uint)i) : uint.Parse(text)).ToString()),
            RegKind.Qword => new(true, "QWORD", (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)
                ? unchecked((ulong)l) : ulong.Parse(text)).ToString()),
            RegKind.MultiSz => new(true, "MULTI_STRING", JsonSerializer.Serialize(v.Deserialize<string[]>()!, s_json)),
            RegKind.Binary => new(true, "BINARY", Convert.ToHexString(Convert.FromHexString(text))),
            _ => new(true, KindName(kind), text),
        };
    }

    /// <summary>The value and kind to write for a recorded state.</summary>
    public static (object Value, RegistryValueKind Kind) ToValue(ActionState s)
    {
        var data = s.Data ?? "";
        return s.Kind?.ToUpperInvariant() switch
        {
            "DWORD" => (unchecked((int)uint.Parse(data)), RegistryValueKind.DWord),
            "QWORD" => (unchecked((long)ulong.Parse(data)), RegistryValueKind.QWord),
            "SZ" => (data, RegistryValueKind.String),
            "EXPAND_SZ" => (data, RegistryValueKind.ExpandString),
            "MULTI_STRING" => (JsonSerializer.Deserialize<string[]>(data)!, RegistryValueKind.MultiString),
            "BINARY" => (Convert.FromHexString(data), RegistryValueKind.Binary),
            "NONE" => (Convert.FromHexString(data), RegistryValueKind.None),
            _ => throw new ArgumentException($"Unknown registry value kind '{s.Kind}'."),
        };
    }

    internal static RegistryKey Root(string hive) => RegistryKey.OpenBaseKey(Platform.Hive(hive), RegistryView.Registry64);

    internal static RegistryKey? Open(string hive, string key, bool writable)
    {
        using var root = Root(hive);
        return root.OpenSubKey(key, writable);
    }

    internal static RegistryKey Create(string hive, string key)
    {
        using var root = Root(hive);
        return root.CreateSubKey(key, writable: true);
    }
}
