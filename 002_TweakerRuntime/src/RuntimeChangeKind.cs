namespace Tweaker.Runtime;

/// <summary>The kind of change made to a running process.</summary>
public enum RuntimeChangeKind { EcoQos, Priority, Suspend, CpuSets, MemoryPriority }
