/*
 * A contract for a page that has a readable and writable Stale flag.
 */
namespace Tweaker.App.ViewModels;

public interface IStalePage
{
    bool Stale { get; set; }
}
