namespace Tweaker.Windows.Startup;

/// <summary>Where an autostart entry is registered. Both Startup folders are <see cref="Folder"/>; the hive tells them apart.</summary>
public enum StartupLocation
{
    CurrentUser,
    LocalMachine,
    LocalMachineWow,
    Folder,
}
