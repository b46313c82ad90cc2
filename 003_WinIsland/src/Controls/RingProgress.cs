/*
 * A progress ring: an arc from the top, clockwise, covering Value (0 to 1) of the circle, drawn in
 * the Foreground brush over a faint full track.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WinIsland.Controls;

public sealed class RingProgress : Control
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(RingProgress),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(RingProgress),
        new FrameworkPropertyMetadata(3.0, FrameworkPropertyMetadataOptions.AffectsRender));

    static RingProgress()
    {
        ForegroundProperty.OverrideMetadata(typeof(RingProgress),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= Thickness) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var radius = (size - Thickness) / 2;
        var track = new Pen(Foreground, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.PushOpacity(0.2);
        dc.DrawEllipse(null, new Pen(Foreground, Thickness), center, radius, radius);
        dc.Pop();

        var value = Math.Clamp(Value, 0, 1);
        if (value <= 0) return;
        if (value >= 1)
        {
            dc.DrawEllipse(null, track, center, radius, radius);
            return;
        }
        var angle = value * 2 * Math.PI;
        var start = new Point(center.X, center.Y - radius);
        var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, value > 0.5, SweepDirection.Clockwise, true));
        dc.DrawGeometry(null, track, new PathGeometry([figure]));
    }
}
