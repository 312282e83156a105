namespace Tweaker.App.ViewModels;

/// <summary>
/// Marker item of the Games page that stands for the Add a game tile.
/// </summary>
public sealed class AddGameTile
{
    /// <summary>The shared marker item.</summary>
    public static readonly AddGameTile Instance = new();
}
