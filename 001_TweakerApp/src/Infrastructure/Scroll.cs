/*
 * Passes wheel input from an element with BubbleWheel set to true up to its logical parent: each
 * unhandled PreviewMouseWheel is marked handled and re-raised on the parent as a new MouseWheel
 * event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Tweaker.App.Infrastructure;

/// <summary>
/// Attached behaviour that forwards mouse-wheel scrolling to the parent element.
/// </summary>
public static class Scroll
{
    public static readonly DependencyProperty BubbleWheelProperty = DependencyProperty.RegisterAttached("BubbleWheel", typeof(bool), typeof(Scroll), new PropertyMetadata(false, OnChanged));
    public static bool GetBubbleWheel(DependencyObject d) => (bool)d.GetValue(BubbleWheelProperty);
    public static void SetBubbleWheel(DependencyObject d, bool value) => d.SetValue(BubbleWheelProperty, value);

    static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement el) return;
        // Runs only when the value changes, so setting true repeatedly never subscribes twice.
        if ((bool)e.NewValue) el.PreviewMouseWheel += Forward;
        else el.PreviewMouseWheel -= Forward;
    }

    static void Forward(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not FrameworkElement f || f.Parent is not UIElement parent) return;
        // Marking the preview handled keeps the element's own MouseWheel handlers from running, so
        // only the parent reacts.
        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sender });
    }
}
