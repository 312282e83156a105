/*
 * Enums for detected or added games and their per-game settings. The four enums marked with
 * JsonStringEnumConverter are written to JSON by member name rather than by number, so renaming
 * one of their members changes stored data, while reordering them does not.
 */
using System.Text.Json.Serialization;

namespace Tweaker.Runtime.Games;

[JsonConverter(typeof(JsonStringEnumConverter<CpuScheduling>))]
public enum CpuScheduling { Automatic, PreferPerformanceCores, PerformanceCoresOnly }

public enum DetectionSource { Library, UserList, Heuristic }

public enum FiveMCacheLevel { Temporary, Repair }

[JsonConverter(typeof(JsonStringEnumConverter<GameEntryKind>))]
public enum GameEntryKind { Detected, Manual, Custom }

[JsonConverter(typeof(JsonStringEnumConverter<GamePreset>))]
public enum GamePreset { Competitive, Balanced, Quality, Custom }

[JsonConverter(typeof(JsonStringEnumConverter<GamePriority>))]
public enum GamePriority { Default, AboveNormal, High }

public enum GameState { Installed, NotDetected, PathInvalid }

public enum InsightKind { Neutral, Good, Advice, Unavailable }
