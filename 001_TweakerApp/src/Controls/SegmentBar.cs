using System.Windows;
using System.Windows.Media;

namespace Tweaker.App.Controls;

/// <summary>One part of a stacked bar: its size, the brush resource key it is painted with, and its label.</summary>
public sealed record BarSegment(long Value, string BrushKey, string Label);

/// <summary>Stacked bar: each segment takes its share of the width, in order, in its own brush.</summary>
public sealed class SegmentBar : FrameworkElement
{
    public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register(nameof(Segments), typeof(IReadOnlyList<BarSegment>), typeof(SegmentBar), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public IReadOnlyList<BarSegment>? Segments { get => (IReadOnlyList<BarSegment>?)GetValue(SegmentsProperty); set => SetValue(SegmentsProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(Ink.Res("Wire"), null, new Rect(0, 0, w, h));
        IReadOnlyList<BarSegment>? s = Segments;
        long total = s?.Sum(x => Math.Max(0, x.Value)) ?? 0;
        if (s is null || total <= 0 || w <= 0) return;
        double x = 0;
        foreach (BarSegment segment in s)
        {
            double width = w * Math.Max(0, segment.Value) / total;
            dc.DrawRectangle(Ink.Res(segment.BrushKey), null, new Rect(x, 0, width, h));
            x += width;
        }
    }
}
