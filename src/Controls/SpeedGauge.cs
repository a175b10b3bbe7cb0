/*
 * Draws a speedometer dial: a 270-degree track, an accent arc and a needle for the reading, tick
 * numbers inside the arc, and the value, unit and optional label below the hub. Setting Value
 * starts an animation of the private Shown property, and OnRender reads only Shown, so the needle
 * and text glide between readings. Fraction places the tick values at equal angles and
 * interpolates linearly within each gap, with the tick set chosen from Unit. Brushes and typefaces
 * are static and shared by all instances.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SistemIzleyici.Controls;

/// <summary>
/// Speedometer-style gauge for network throughput. The dial follows a non-linear
/// scale between fixed tick values, with the reading shown beneath the hub.
/// </summary>
public sealed class SpeedGauge : FrameworkElement
{
    /// <summary>
    /// Each array lists the numbers printed around the dial, placed at equal angles so their uneven
    /// gaps make the scale non-linear. Each has 9 entries, giving 8 segments of 33.75 degrees.
    /// </summary>
    private static readonly double[] BitTicks = [0, 5, 10, 25, 50, 100, 250, 500, 1000];
    private static readonly double[] ByteTicks = [0, 1, 2, 5, 10, 25, 50, 100, 125];
    private const double StartAngle = 135, Sweep = 270;

    private static readonly Brush TrackBrush = Frozen(Color.FromRgb(32, 44, 60));
    private static readonly Brush LabelBrush = Frozen(Color.FromRgb(138, 155, 178));
    private static readonly Brush ValueBrush = Frozen(Color.FromRgb(237, 243, 251));
    private static readonly Brush HubBrush = Frozen(Color.FromRgb(22, 32, 46));
    private static readonly Typeface Face = new(new FontFamily("Segoe UI Variable, Segoe UI"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface FaceBold = new(new FontFamily("Segoe UI Variable, Segoe UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>
    /// Value carries no render flag; only the animated Shown property triggers a redraw.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(SpeedGauge),
            new PropertyMetadata(0.0, OnValueChanged));

    private static readonly DependencyProperty ShownProperty =
        DependencyProperty.Register("Shown", typeof(double), typeof(SpeedGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(nameof(Unit), typeof(string), typeof(SpeedGauge),
            new FrameworkPropertyMetadata("Mbit/sn", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(SpeedGauge),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(SpeedGauge),
            new FrameworkPropertyMetadata(Frozen(Color.FromRgb(70, 221, 208)), FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public Brush Accent
    {
        get => (Brush)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var gauge = (SpeedGauge)d;
        // With no From value, the animation starts at Shown's current value, so a reading that
        // arrives mid-glide continues smoothly. The default hold-end fill keeps Shown at the new
        // value after 600 ms.
        var animation = new DoubleAnimation((double)e.NewValue, TimeSpan.FromMilliseconds(600))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        gauge.BeginAnimation(ShownProperty, animation);
    }

    /// <summary>
    /// A Unit that begins with "MB", compared ordinally, selects the byte ticks; anything else,
    /// including the default unit, uses the bit ticks.
    /// </summary>
    private double[] Ticks => Unit.StartsWith("MB", StringComparison.Ordinal) ? ByteTicks : BitTicks;

    /// <summary>Maps a value to 0..1 along the measure boundaries.</summary>
    private double Fraction(double value)
    {
        // On the bit scale, 75 falls between 50 and 100 at index 5, giving (4 + 25/50) / 8 =
        // 0.5625. Zero or less returns 0 and the top tick or more returns 1, so the needle stays
        // on the dial.
        var ticks = Ticks;
        if (value <= 0) return 0;
        if (value >= ticks[^1]) return 1;
        for (var i = 1; i < ticks.Length; i++)
        {
            if (value <= ticks[i])
            {
                return (i - 1 + (value - ticks[i - 1]) / (ticks[i] - ticks[i - 1])) / (ticks.Length - 1);
            }
        }
        return 1;
    }

    /// <summary>
    /// Returns the point at the given angle in degrees on a circle, measured clockwise from the
    /// positive x axis since screen y grows downward.
    /// </summary>
    private static Point On(Point c, double r, double angleDeg)
    {
        var rad = angleDeg * Math.PI / 180;
        return new Point(c.X + r * Math.Cos(rad), c.Y + r * Math.Sin(rad));
    }

    private static Geometry Arc(Point c, double r, double fromDeg, double sweepDeg)
    {
        var g = new StreamGeometry();
        using (var x = g.Open())
        {
            x.BeginFigure(On(c, r, fromDeg), false, false);
            // The large-arc flag is set once the sweep passes 180, so ArcTo takes the long route
            // between the endpoints.
            x.ArcTo(On(c, r, fromDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }

    protected override Size MeasureOverride(Size available)
    {
        var width = double.IsInfinity(available.Width) ? 260d : available.Width;
        // An unbounded width becomes 260. The side is the smaller of width and height, and the
        // returned height is 0.98 of it.
        var size = Math.Min(width, double.IsInfinity(available.Height) ? width : available.Height);
        return new Size(size, size * 0.98);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Dividing by 0.98 undoes the height ratio from MeasureOverride, and below 60 nothing is
        // drawn. For dim 200 the stroke is 15, the radius is 100 − 7.5 − 4 = 88.5, and the centre
        // is 104 below the top.
        var dim = Math.Min(ActualWidth, ActualHeight / 0.98);
        if (dim < 60) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var center = new Point(ActualWidth / 2, dim / 2 + 4);
        var stroke = dim * 0.075;
        var radius = dim / 2 - stroke / 2 - 4;
        var shown = (double)GetValue(ShownProperty);
        var fraction = Fraction(shown);

        dc.DrawGeometry(null, new Pen(TrackBrush, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            Arc(center, radius, StartAngle, Sweep));
        // Fractions of 0.002 or less skip the accent arc, leaving only the track.
        if (fraction > 0.002)
            dc.DrawGeometry(null, new Pen(Accent, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                Arc(center, radius, StartAngle, Sweep * fraction));

        // Numbers run along the inner edge of the arc, outside the needle pivot.
        var ticks = Ticks;
        // For dim 200, numbers sit at radius 88.5 − 15 − 12 = 61.5, in a font size of max(9, 8.4)
        // = 9.
        var numberRadius = radius - stroke - dim * 0.06;
        for (var i = 0; i < ticks.Length; i++)
        {
            // Tick i sits at 135 + 270·i/8 degrees, the same equal spacing Fraction assumes.
            var angle = StartAngle + Sweep * i / (ticks.Length - 1);
            var label = new FormattedText(ticks[i].ToString("0", CultureInfo.CurrentCulture),
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, Math.Max(9, dim * 0.042), LabelBrush, dpi);
            var p = On(center, numberRadius, angle);
            dc.DrawText(label, new Point(p.X - label.Width / 2, p.Y - label.Height / 2));
        }

        // Needle: a triangle from the hub to the arc.
        var needleAngle = StartAngle + Sweep * fraction;
        // The tip stops just inside the arc's centre line. The two base points lie dim·0.035
        // either side of the hub, perpendicular to the needle.
        var tip = On(center, radius - stroke * 0.2, needleAngle);
        var side1 = On(center, dim * 0.035, needleAngle - 90);
        var side2 = On(center, dim * 0.035, needleAngle + 90);
        var needle = new StreamGeometry();
        using (var g = needle.Open())
        {
            g.BeginFigure(tip, true, true);
            g.LineTo(side1, true, true);
            g.LineTo(side2, true, true);
        }
        needle.Freeze();
        dc.DrawGeometry(ValueBrush, null, needle);
        // The hub is drawn after the needle, so it covers the needle's base.
        dc.DrawEllipse(HubBrush, new Pen(ValueBrush, 2), center, dim * 0.05, dim * 0.05);

        // Readout below the hub, clear of the needle pivot.
        var readout = center.Y + radius * 0.42;
        // Readings under 10 show one decimal and larger ones none, so 7.26 shows as 7.3 and 42.6
        // as 43.
        var valueText = new FormattedText(
            shown < 10 ? shown.ToString("0.0", CultureInfo.CurrentCulture) : shown.ToString("0", CultureInfo.CurrentCulture),
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, FaceBold, dim * 0.13, ValueBrush, dpi);
        dc.DrawText(valueText, new Point(center.X - valueText.Width / 2, readout));

        var unitText = new FormattedText(Unit, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face,
            dim * 0.05, LabelBrush, dpi);
        // The unit sits just under the value. A non-empty Label goes just above the readout, in
        // the accent brush.
        dc.DrawText(unitText, new Point(center.X - unitText.Width / 2, readout + valueText.Height - 2));

        if (!string.IsNullOrEmpty(Label))
        {
            var labelText = new FormattedText(Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, FaceBold,
                dim * 0.05, Accent, dpi);
            dc.DrawText(labelText, new Point(center.X - labelText.Width / 2, readout - labelText.Height - 2));
        }
    }

    /// <summary>
    /// Freezing makes the brush immutable, so one static instance can be shared by every gauge.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var b = new SolidColorBrush(color);
        b.Freeze();
        return b;
    }
}
