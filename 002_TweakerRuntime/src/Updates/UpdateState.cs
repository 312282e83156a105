namespace Tweaker.Runtime.Updates;

/// <summary>
/// What the updater is doing, as the app shows it.
/// </summary>
public sealed record UpdateState(
	UpdateStatus Status, string CurrentVersion,
	string? LatestVersion = null, int Progress = 0,
	string? Message = null, DateTimeOffset? LastChecked = null)
{
	/// <summary>True while a check, a download or an install is in
	/// progress.</summary>
	public bool IsBusy => Status is UpdateStatus.Checking or UpdateStatus.Downloading or UpdateStatus.Applying;
}

/// <summary>A version that can be installed, with the size of its
/// download.</summary>
public sealed record UpdateOffer(string Version, long SizeBytes, object Handle);
