/*
 * Draws a live reading as a rounded track with a fill clipped inside it. When not centered, Value
 * is clamped to 0..1 and the fill grows from the start edge. When centered, Value is clamped to
 * -1..1, the fill grows out from the middle toward either end, and a thin marker shows the middle.
 * Vertical bars measure from the bottom up. All five properties are registered with AffectsRender,
 * so changing any of them repaints the bar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DraleTro.Launcher.Wheel.Controls;

/// <summary>
/// A live reading: how far a steering axis is turned, or how hard a pedal is pressed.
/// </summary>
public sealed class ValueBar : FrameworkElement
{
    /// <summary>
    /// Out-of-range values are accepted here; OnRender clamps them when drawing.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(ValueBar),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CenteredProperty = DependencyProperty.Register(
        nameof(Centered), typeof(bool), typeof(ValueBar),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation), typeof(Orientation), typeof(ValueBar),
        new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(ValueBar),
        new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty = DependencyProperty.Register(
        nameof(Track), typeof(Brush), typeof(ValueBar),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public bool Centered { get => (bool)GetValue(CenteredProperty); set => SetValue(CenteredProperty, value); }
    public Orientation Orientation { get => (Orientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Before layout, or when collapsed, the size is zero and nothing is drawn.
        if (w <= 0 || h <= 0)
        {
            return;
        }

        var vertical = Orientation == Orientation.Vertical;
        // Half the thickness as the corner radius gives fully round ends.
        var radius = (vertical ? w : h) / 2;
        dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, w, h), radius, radius);

        var length = vertical ? h : w;
        var fraction = Centered ? Math.Clamp(Value, -1, 1) : Math.Clamp(Value, 0, 1);
        double from, to;
        if (Centered)
        {
            // Example: length 200 and Value -0.5 give mid 100 and mid + fraction * mid = 50, so
            // the fill runs from 50 to 100. Min and Max keep from at or below to for negative
            // values.
            var mid = length / 2;
            from = Math.Min(mid, mid + fraction * mid);
            to = Math.Max(mid, mid + fraction * mid);
        }
        else
        {
            from = 0;
            to = fraction * length;
        }
        // A fill thinner than half a pixel is not drawn.
        if (to - from < 0.5)
        {
            return;
        }

        // On a vertical bar, "from" and "to" count up from the bottom edge, so the fill's top is
        // at h - to.
        var fillRect = vertical
            ? new Rect(0, h - to, w, to - from)
            : new Rect(from, 0, to - from, h);

        // the bar caps inside the rounded track, so the fill clips to it
        var clip = new RectangleGeometry(new Rect(0, 0, w, h), radius, radius);
        dc.PushClip(clip);
        dc.DrawRectangle(Fill, null, fillRect);
        dc.Pop();

        if (Centered)
        {
            var pen = new Pen(Track, 0);
            var mid = length / 2;
            // A band 1.5 wide, centered on the middle of the length.
            var marker = vertical
                ? new Rect(0, mid - 0.75, w, 1.5)
                : new Rect(mid - 0.75, 0, 1.5, h);
            dc.DrawRectangle(Fill, pen, marker);
        }
    }
}
