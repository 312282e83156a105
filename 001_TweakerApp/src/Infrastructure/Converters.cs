/*
 * WPF value converters that turn view-model values into brushes, visibility and booleans, plus a
 * cache that turns view-models into views. BrushConverter maps enum and bool values to named
 * brushes in the application's resources. The visibility and boolean converters treat a value as
 * true or false by its type. PageViewCache builds one view per view-model instance from the
 * DataTemplate registered for its type, keeps it for reuse, and Prewarm lays views out ahead of
 * their first display.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Tweaker.Core.Benchmark;
using Tweaker.Core.Findings;
using Tweaker.Core.Model;
using Tweaker.Runtime.Memory;

namespace Tweaker.App.Infrastructure;

public sealed class BrushConverter : IValueConverter
{
    /// <summary>
    /// The key is looked up in Application.Current.Resources, so this needs a running Application
    /// whose resources define every key used below.
    /// </summary>
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Arms match by type and value, so a boxed Severity.Warning and a boxed
        // ActivityLevel.Warning each reach their own arm. Any value left unmatched, null included,
        // falls to Dust.
        return value switch
        {
            Severity.Problem => Res("Fault"),
            Severity.Warning => Res("Amber"),
            Severity.Hint => Res("Signal"),
            Severity.Info => Res("Dust"),
            Confidence.Verified => Res("Go"),
            Confidence.StrongEvidence => Res("Mist"),
            Confidence.HardwareDependent => Res("Amber"),
            Confidence.Experimental => Res("Amber"),
            Confidence.Legacy or Confidence.Rejected or Confidence.DoNotUse => Res("Fault"),
            Verdict.Better => Res("Go"),
            Verdict.Worse => Res("Fault"),
            Verdict.Inconclusive => Res("Dust"),
            ActivityLevel.Success => Res("Go"),
            ActivityLevel.Warning => Res("Amber"),
            ActivityLevel.Error => Res("Fault"),
            ActivityLevel.Info => Res("Mist"),
            Temperature.Cold => Res("Signal"),
            Temperature.Warm => Res("Mist"),
            Temperature.Hot => Res("Faint"),
            PressureLevel.None => Res("Go"),
            PressureLevel.Moderate => Res("Mist"),
            PressureLevel.High => Res("Amber"),
            PressureLevel.Critical => Res("Fault"),
            true => Res(parameter as string ?? "Signal"),    // converter parameter picks the lit colour
            false => Res("Faint"),
            _ => Res("Dust"),
        };
    }

    /// <summary>
    /// One-way only; a two-way binding through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class VisibleIfConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Truthiness by type: null, false, "", 0 and empty collections hide. Any other object
        // shows, including a double 0.0 or a non-collection enumerable.
        var visible = value switch
        {
            null => false,
            bool b => b,
            string s => s.Length > 0,
            int i => i != 0,
            ICollection c => c.Count > 0,
            _ => true,
        };
        // The inversion runs after the truth test, so a null value with "invert" is shown.
        if (parameter as string == "invert") visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Anything other than a boxed true, null included, becomes true. The same rule in both directions
/// lets a two-way binding round-trip.
/// </summary>
public sealed class NotConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);
}

public sealed class AllTrueConverter : IMultiValueConverter
{
    /// <summary>
    /// A value that is unset or not a bool collapses the element; an empty values array shows it,
    /// since All is true on no items.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => values.All(v => v is bool b && b) ? Visibility.Visible : Visibility.Collapsed;
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

// Page cache: one FrameworkElement per view-model, built on first need and reused after — trading a
// little memory for instant, mapping-free navigation.
public sealed class PageViewCache : IValueConverter
{
    /// <summary>
    /// Keys compare by reference, so two view-models that are Equal still get separate views.
    /// Nothing is ever evicted.
    /// </summary>
    readonly Dictionary<object, FrameworkElement> _views = new(ReferenceEqualityComparer.Instance);

    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null) return null;
        if (_views.TryGetValue(value, out var existing)) return existing;

        // The template is found through the main window's resources by the view-model's exact
        // runtime type. A null MainWindow means no template.
        var template = Application.Current.MainWindow?.TryFindResource(new DataTemplateKey(value.GetType())) as DataTemplate;
        // Without a template, or if the template's content is not a FrameworkElement, the
        // view-model itself is returned uncached, so the next call looks again.
        if (template?.LoadContent() is not FrameworkElement view) return value;

        view.DataContext = value;
        _views[value] = view;
        return view;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    // Measure/arrange each tab's view once after start-up so its first visit pays no layout cost.
    // They stay cached and off-screen; DataContext is left untouched.
    public void Prewarm(object viewModel, Size size)
    {
        // A view that is already cached is left as it is and gets no further layout pass.
        if (_views.ContainsKey(viewModel)) return;
        // If Convert handed back the view-model instead of a view, there is nothing to lay out.
        if (Convert(viewModel, typeof(object), null, CultureInfo.InvariantCulture)
            is not FrameworkElement view) return;
        view.Measure(size);
        view.Arrange(new Rect(size));
    }
}
