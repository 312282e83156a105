namespace Tweaker.Windows.Processes;

/// <summary>The pid is gone or now belongs to another process than the one recorded; nothing was changed.</summary>
public sealed class ProcessIdentityException(int pid) : Exception($"Process {pid} has ended or its id now belongs to another process.");
