using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tweaker.Core.Model;

/// <summary>
/// One machine change a tweak makes. Serialised polymorphically (snapshots keep them, and
/// ReplayPolicy compares them as JSON), so every kind is listed here with its discriminator.
/// The Windows handler for each kind reads, writes and restores it.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$kind")]
[JsonDerivedType(typeof(RegistryAction), "registry")]
[JsonDerivedType(typeof(RegistryKeyAction), "registryKey")]
[JsonDerivedType(typeof(SystemParameterAction), "systemParameter")]
[JsonDerivedType(typeof(PowerSettingAction), "powerSetting")]
[JsonDerivedType(typeof(PowerSchemeAction), "powerScheme")]
[JsonDerivedType(typeof(ServiceStartAction), "service")]
[JsonDerivedType(typeof(ScheduledTaskAction), "scheduledTask")]
[JsonDerivedType(typeof(BootOptionAction), "bootOption")]
[JsonDerivedType(typeof(StartupApprovedAction), "startupApproved")]
public abstract record TweakAction
{
    /// <summary>Display names for raw values (keyed by the raw data or by its display word).</summary>
    public IReadOnlyDictionary<string, string>? Labels { get; init; }
}

/// <summary>
/// A registry value under Hive ("HKCU"/"HKLM") and Key. Writes Value as Kind, or deletes the
/// value when Delete. Read as Kind upper-cased (DWORD, QWORD, SZ, EXPAND_SZ, MULTI_STRING with a
/// JSON array as data, BINARY as hex); numbers as decimal text.
/// </summary>
public sealed record RegistryAction : TweakAction
{
    public required string Hive { get; init; }
    public required string Key { get; init; }
    public required string Name { get; init; }
    public RegKind Kind { get; init; }
    public JsonElement? Value { get; init; }
    public bool Delete { get; init; }
    /// <summary>The Windows default, written by the inverse; null: the inverse deletes the value.</summary>
    public JsonElement? OffValue { get; init; }
}

/// <summary>
/// A registry key that should exist (Present) or not. When present and DefaultValue is not null,
/// the key's unnamed value is set to it. Read as KEY, or KEY_DEFAULT with the default value as data.
/// </summary>
public sealed record RegistryKeyAction : TweakAction
{
    public required string Hive { get; init; }
    public required string Key { get; init; }
    public bool Present { get; init; }
    public string? DefaultValue { get; init; }
}

/// <summary>
/// A SystemParametersInfo setting ("mouse", "keyboardDelay", "keyboardSpeed", "stickyKeysHotkey",
/// "filterKeysHotkey", "toggleKeysHotkey", "menuShowDelay") set to Value (e.g. "0,0,0", "400").
/// Read as SPI with the value as data. Has no single off value.
/// </summary>
public sealed record SystemParameterAction : TweakAction
{
    public required string Parameter { get; init; }
    public string? Value { get; init; }
}

/// <summary>
/// A power setting index in a power plan. Scheme null means the active plan; the handler pins the
/// concrete plan before it is recorded. Ac/Dc null leave that side as it is. Read as POWER with
/// data "ac=5;dc=10".
/// </summary>
public sealed record PowerSettingAction : TweakAction
{
    public Guid? Scheme { get; init; }
    public Guid Subgroup { get; init; }
    public Guid Setting { get; init; }
    public int? Ac { get; init; }
    public int? Dc { get; init; }
    /// <summary>The Windows defaults, written by the inverse; none known: no single off value.</summary>
    public int? OffAc { get; init; }
    public int? OffDc { get; init; }
}

/// <summary>The active power plan. Read as SCHEME with the plan GUID as data.</summary>
public sealed record PowerSchemeAction : TweakAction
{
    public Guid Scheme { get; init; }
    /// <summary>The plan the inverse activates; null: no single off value.</summary>
    public Guid? OffScheme { get; init; }
}

/// <summary>
/// A service's start type: AUTOMATIC, AUTOMATIC_DELAYED, MANUAL or DISABLED. Read as STARTTYPE
/// with one of those as data; a service that is not installed reads as absent.
/// </summary>
public sealed record ServiceStartAction : TweakAction
{
    public required string Service { get; init; }
    public required string StartType { get; init; }
    /// <summary>The Windows default the inverse writes; null: no single off value.</summary>
    public string? OffStartType { get; init; }
}

/// <summary>A scheduled task (full path) enabled or disabled. Read as TASK with ENABLED/DISABLED.</summary>
public sealed record ScheduledTaskAction : TweakAction
{
    public required string Path { get; init; }
    public bool Enabled { get; init; }
}

/// <summary>
/// A boot configuration (BCD) option of the current entry, e.g. "useplatformclock". Value null
/// deletes the option. Read as BCD with the option's value as data.
/// </summary>
public sealed record BootOptionAction : TweakAction
{
    public required string Option { get; init; }
    public string? Value { get; init; }
}

/// <summary>
/// The Explorer\StartupApproved flag of one autostart entry: Hive, Folder ("Run", "Run32",
/// "StartupFolder") and the value name. Read as BINARY with the 12-byte blob as 24 hex digits.
/// </summary>
public sealed record StartupApprovedAction : TweakAction
{
    public required string Hive { get; init; }
    public required string Folder { get; init; }
    public required string Name { get; init; }
    public bool Enabled { get; init; }
}
