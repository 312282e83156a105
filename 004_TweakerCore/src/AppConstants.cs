namespace Tweaker.Core;

/// <summary>Names shared across the parts.</summary>
public static class AppConstants
{
    /// <summary>Folder under the user's local application data that holds everything the app writes.</summary>
    public const string DataFolderName = "Tweaker";
}
