/*
 * Lists the update states that can be reported and the channels CheckAsync accepts.
 */
namespace Tweaker.Runtime.Updates;

public enum UpdateStatus { NotInstalled, Idle, Checking, UpToDate, Available, Downloading, Ready, Applying, Unreachable, Failed, Pending }
public enum UpdateChannel { Stable, Beta }
