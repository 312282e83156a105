using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Tweaker.App.Controls;

/// <summary>Shared plumbing for the chart surfaces: pens and text drawn with the app's brush resources.</summary>
static class Ink
{
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    public static Pen Pen(string key, double thickness, bool dashed = false)
    {
        Pen p = new(Res(key), thickness);
        // 2 on, 3 off, in units of the pen thickness.
        if (dashed) p.DashStyle = new DashStyle([2, 3], 0);
        // Frozen pens can be shared by the render thread and are not tracked for changes.
        p.Freeze();
        return p;
    }

    public static FormattedText Text(Visual v, string s, double size, string brushKey) => new(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, Res(brushKey), VisualTreeHelper.GetDpi(v).PixelsPerDip);
}

/// <summary>Trace: recent values joined into one line over a zero baseline. Empty until the second sample arrives.</summary>
public sealed class TraceView : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values), typeof(IReadOnlyList<double>), typeof(TraceView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(TraceView), new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>Window size the series is sampled against — the history ring can be larger, and bucketing by sample count would let a longer ring change the drawn window's timescale.</summary>
    public static readonly DependencyProperty CapacityProperty = DependencyProperty.Register(nameof(Capacity), typeof(int), typeof(TraceView), new FrameworkPropertyMetadata(60, FrameworkPropertyMetadataOptions.AffectsRender));
    public IReadOnlyList<double>? Values { get => (IReadOnlyList<double>?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public int Capacity { get => (int)GetValue(CapacityProperty); set => SetValue(CapacityProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 4 || h < 4) return;
        // The transparent fill makes the whole area hit-testable, not only the drawn lines.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        // The half-pixel offset puts a 1px line on a pixel centre so it renders sharp rather than
        // smeared across two rows.
        dc.DrawLine(Ink.Pen("Wire", 1, true), new Point(0, Math.Round(h / 2) + .5), new Point(w, Math.Round(h / 2) + .5));
        dc.DrawLine(Ink.Pen("Wire", 1), new Point(0, h - .5), new Point(w, h - .5));   // baseline
        IReadOnlyList<double>? v = Values;
        if (v is null || v.Count < 2) return;
        // A positive Maximum fixes the scale. Otherwise the peak gets 15% headroom, with a floor
        // of 1 so an all-zero series does not divide by zero.
        double top = Maximum > 0 ? Maximum : Math.Max(1, v.Max() * 1.15);
        // Right edge is always "now": bucket k of Capacity covers width/capacity and the series is right-aligned to it, so
        // a series that has not filled the ring yet is not stretched across the whole panel.
        double bucket = w / Math.Max(1, Capacity - 1), x0 = w - (v.Count - 1) * bucket;
        StreamGeometry sg = new();
        using (StreamGeometryContext cx = sg.Open())
        {
            for (int k = 0; k < v.Count; k++)
            {
                // Values are clamped to 0..1 of top and mapped into h-2 pixels, so the line stays
                // one pixel inside the top and bottom edges.
                Point p = new(x0 + k * bucket, h - 1 - Math.Clamp(v[k] / top, 0, 1) * (h - 2));
                if (k == 0) cx.BeginFigure(p, false, false); else cx.LineTo(p, true, true);
            }
        }
        sg.Freeze();
        dc.DrawGeometry(null, Ink.Pen("Signal", 1.25), sg);
    }
}

/// <summary>
/// Frame times overlaying the tweak under test (Signal) and the system baseline (Dust), with millisecond gridlines.
/// </summary>
public sealed class FrametimeChart : FrameworkElement
{
    const double AxisWidth = 44;

    public static readonly DependencyProperty BaselineProperty = DependencyProperty.Register(nameof(Baseline), typeof(double[]), typeof(FrametimeChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));   // system default
    public static readonly DependencyProperty VariantProperty = DependencyProperty.Register(nameof(Variant), typeof(double[]), typeof(FrametimeChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));     // with the tweak
    public double[]? Baseline { get => (double[]?)GetValue(BaselineProperty); set => SetValue(BaselineProperty, value); }
    public double[]? Variant { get => (double[]?)GetValue(VariantProperty); set => SetValue(VariantProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 64 || h < 30) return;
        double plotW = w - AxisWidth;
        // The ceiling is shared by both series, so the two traces stay comparable on one axis.
        double[] all = (Baseline ?? []).Concat(Variant ?? []).ToArray();
        if (all.Length == 0) return;
        // This is the 99.9th-percentile sample, so a single extreme spike cannot squash the chart.
        // The index stays below Length. Example: if that sample is 18 ms, 18×1.1=19.8 rounds up to
        // 20, giving ticks at 5, 10, 15 and 20 ms.
        double ceiling = NiceCeiling(all.Order().ToArray()[(int)(all.Length * .999)] * 1.1);

        Pen grid = Ink.Pen("Wire", 1);
        foreach (double ms in Ticks(ceiling))
        {
            double y = Math.Round(h - 1 - ms / ceiling * (h - 2)) + .5;
            dc.DrawLine(grid, new Point(AxisWidth, y), new Point(w, y));
            FormattedText t = Ink.Text(this, $"{ms:0.#} ms", 11, "Dust");
            // Right-aligns each label to x=38, leaving a gap before the plot starts at AxisWidth.
            dc.DrawText(t, new Point(38 - t.Width, y - t.Height / 2));
        }
        // A single sample cannot form a line and is skipped, though it still counts toward the
        // ceiling.
        if (Baseline is { Length: > 1 } b) Draw(dc, b, ceiling, plotW, h, "Dust");
        if (Variant is { Length: > 1 } p) Draw(dc, p, ceiling, plotW, h, "Signal");
    }

    static void Draw(DrawingContext dc, double[] ft, double top, double plotW, double h, string brush)
    {
        // Column-max, not decimation: subsampling would erase the dropped frames this chart exists to show.
        int cols = (int)Math.Max(2, plotW);
        StreamGeometry sg = new();
        using (StreamGeometryContext cx = sg.Open())
        {
            for (int c = 0; c < cols; c++)
            {
                // The long arithmetic keeps c×Length from overflowing int. i1 is at least i0+1, so
                // with fewer samples than columns each column repeats a sample instead of falling
                // back to 0. Example: 3000 samples over 300 columns gives 10 per column.
                int i0 = (int)((long)c * ft.Length / cols), i1 = Math.Max(i0 + 1, (int)((long)(c + 1) * ft.Length / cols));
                // Starting at 0 assumes frame times are non-negative.
                double m = 0; for (int i = i0; i < i1 && i < ft.Length; i++) m = Math.Max(m, ft[i]);
                Point p = new(AxisWidth + c * plotW / cols, h - 1 - Math.Clamp(m / top, 0, 1) * (h - 2));
                if (c == 0) cx.BeginFigure(p, false, false); else cx.LineTo(p, true, false);
            }
        }
        sg.Freeze();
        dc.DrawGeometry(null, Ink.Pen(brush, 1), sg);
    }

    /// <summary>
    /// Steps include 16.7, 33.3 and 66.7 ms, which match 60, 30 and 15 fps frame times. Past 500,
    /// the value rounds up to the next hundred, e.g. 620 becomes 700.
    /// </summary>
    static double NiceCeiling(double v) => new[] { 10, 16.7, 20, 25, 33.3, 40, 50, 66.7, 100, 150, 200, 300, 500 }.FirstOrDefault(s => s >= v, Math.Ceiling(v / 100) * 100);

    /// <summary>Four evenly spaced ticks up to the ceiling.</summary>
    static IEnumerable<double> Ticks(double top) => [top / 4, top / 2, top * 3 / 4, top];
}
