namespace Tweaker.Runtime;

/// <summary>Вид изменения, внесённого в работающий процесс.</summary>
public enum RuntimeChangeKind { EcoQos, Priority, Suspend, CpuSets, MemoryPriority }
