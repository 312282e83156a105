/*
 * Scrolls a tweak into view when the bound view model asks for it. The handler moves from the old
 * view model to the new one whenever DataContext changes, so only the current one can drive
 * scrolling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Tweaker.App.ViewModels;

namespace Tweaker.App.Views.Pages;

public partial class TweaksView : UserControl
{
    public TweaksView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is TweaksViewModel old) old.FocusRequested -= Focus;
            if (e.NewValue is TweaksViewModel now) now.FocusRequested += Focus;
        };
    }

    /// <summary>Scrolls the requested optimization into view once the list has laid it out.</summary>
    void Focus(TweakItem item) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Find(Scroller, item)?.BringIntoView());

    /// <summary>
    /// Searches the visual tree depth first for the ContentPresenter that shows exactly this item;
    /// the result is null when no such element exists yet.
    /// </summary>
    static FrameworkElement? Find(DependencyObject parent, object item)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ContentPresenter { Content: var c } p && ReferenceEquals(c, item)) return p;
            if (Find(child, item) is { } found) return found;
        }
        return null;
    }
}
