/*
 * Four activity levels; Info is zero and so the default.
 */
namespace Tweaker.App.Infrastructure;

public enum ActivityLevel
{
    Info,
    Success,
    Warning,
    Error,
}
