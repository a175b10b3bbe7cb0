/*
 * Draws a circular gauge as an open ring with a gap at the bottom, a coloured arc for progress,
 * centred value and sub-text, and a label along the bottom edge. Value and Maximum feed a shared
 * callback that computes a clamped fraction and animates the private DisplayFraction property
 * toward it. OnRender reads only that animated fraction, not Value, to size the coloured arc.
 * Theme brushes are looked up on every render, and the ring brush follows the "Accent" resource
 * unless set directly.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SistemIzleyici.Controls;

/// <summary>Three-quarter ring gauge with a leading dot — the signature instrument of the modern theme.</summary>
public sealed class RingGauge : FrameworkElement
{
    /// <summary>
    /// Angles are in degrees, clockwise from the positive x axis because screen y grows downward.
    /// 135 is lower left, and a 270 sweep ends at 405, which is 45 at lower right, leaving a
    /// 90-degree gap at the bottom. A fraction of 0.5 ends the arc at 270, straight up.
    /// </summary>
    private const double StartAngle = 135;
    private const double SweepAngle = 270;

    public RingGauge()
    {
        // Binds RingBrush to the "Accent" resource dynamically, so it follows resource changes;
        // assigning RingBrush locally replaces this reference.
        SetResourceReference(RingBrushProperty, "Accent");
    }

    /// <summary>
    /// Value and Maximum share OnRangeChanged, so changing either one retargets the animated
    /// fraction.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnRangeChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender, OnRangeChanged));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(RingGauge),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ValueTextProperty =
        DependencyProperty.Register(nameof(ValueText), typeof(string), typeof(RingGauge),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SubTextProperty =
        DependencyProperty.Register(nameof(SubText), typeof(string), typeof(RingGauge),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty RingBrushProperty =
        DependencyProperty.Register(nameof(RingBrush), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SubTextBrushProperty =
        DependencyProperty.Register(nameof(SubTextBrush), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Internal animated progress in [0, 1] the ring actually draws (Value stays as the raw source).</summary>
    private static readonly DependencyProperty DisplayFractionProperty =
        DependencyProperty.Register("DisplayFraction", typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Glides the ring to its new position whenever Value or Maximum changes.</summary>
    private static void OnRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var gauge = (RingGauge)sender;
        // Value 30 with Maximum 120 gives 0.25, and Value 150 clamps to 1. A NaN or infinite
        // input, or a Maximum of zero or less, gives 0.
        var target = double.IsFinite(gauge.Value) && double.IsFinite(gauge.Maximum) && gauge.Maximum > 0
            ? Math.Clamp(gauge.Value / gauge.Maximum, 0, 1)
            : 0;
        // A glide already headed to this value: keep it running. Restarting would snap the ring back
        // to its start and play the same animation from zero on every metric refresh.
        if (gauge.GetAnimationBaseValue(DisplayFractionProperty) is double headingTo && headingTo == target) return;
        // GetValue returns the effective value, which during a glide is the fraction currently
        // drawn. The new glide therefore starts where the ring is now, not from the old target.
        var from = (double)gauge.GetValue(DisplayFractionProperty);
        // The base value becomes the target before any animation is attached. The ring rests there
        // once the Stop fill behaviour releases the animation, and the early-return check above
        // compares against it on the next change.
        gauge.SetValue(DisplayFractionProperty, target);

        // When the gauge is hidden, when the system turns off client-area animations, or when
        // nothing moves, any running animation is removed so the ring jumps straight to the
        // target.
        if (!gauge.IsVisible || !SystemParameters.ClientAreaAnimation || from == target)
        {
            gauge.BeginAnimation(DisplayFractionProperty, null);
            return;
        }

        // A 400 ms ease-out glide from the drawn fraction. SnapshotAndReplace takes over from any
        // glide in progress at its current value instead of queueing behind it.
        gauge.BeginAnimation(DisplayFractionProperty,
            new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(400))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            }, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// The typefaces are static and shared by every gauge; the family string names a second face as
    /// a fallback.
    /// </summary>
    private static readonly FontFamily GaugeFont = new("Segoe UI Variable, Segoe UI");
    private static readonly Typeface NormalFace = new(GaugeFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface SemiboldFace = new(GaugeFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string ValueText
    {
        get => (string)GetValue(ValueTextProperty);
        set => SetValue(ValueTextProperty, value);
    }

    public string SubText
    {
        get => (string)GetValue(SubTextProperty);
        set => SetValue(SubTextProperty, value);
    }

    public Brush? RingBrush
    {
        get => (Brush?)GetValue(RingBrushProperty);
        set => SetValue(RingBrushProperty, value);
    }

    public Brush? SubTextBrush
    {
        get => (Brush?)GetValue(SubTextBrushProperty);
        set => SetValue(SubTextBrushProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        const double idealWidth = 156;
        const double idealHeight = 150;
        // Requests up to 156 by 150 and shrinks to whatever is offered; with unbounded space it
        // takes exactly that size.
        return new Size(Math.Min(availableSize.Width, idealWidth), Math.Min(availableSize.Height, idealHeight));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Bias the ring toward the top: the status line beneath it deserves real estate.
        var radius = Math.Min((width - 14) / 2, (height - 40) / 2);
        // Below a 12-pixel radius nothing is drawn, not even the label.
        if (radius < 12) return;

        // For a 156 by 150 element the radius is min(71, 55) = 55. The centre then sits at (78,
        // 62), leaving the lower part for the label.
        var center = new Point(width / 2, radius + 7);
        // The stroke is 17% of the radius, held between 4 and 9 pixels; radius 55 gives 9.35,
        // clamped to 9.
        var thickness = Math.Clamp(radius * 0.17, 4, 9);
        var fraction = (double)GetValue(DisplayFractionProperty);

        var trackBrush = ThemeBrush("Track", Brushes.DimGray);
        var accentBrush = RingBrush ?? ThemeBrush("Accent", Brushes.DodgerBlue);

        DrawArc(drawingContext, center, radius, SweepAngle, trackBrush, thickness);
        // The track is always the full sweep. The accent arc is drawn over it only for a positive
        // fraction, so an empty gauge shows the track alone.
        if (fraction > 0) DrawArc(drawingContext, center, radius, SweepAngle * fraction, accentBrush, thickness);

        // A non-blank ValueText wins. Otherwise Value is shown with at most one decimal in the
        // current culture, so 42.37 becomes 42.4, and a non-finite Value shows a dash.
        var valueText = string.IsNullOrWhiteSpace(ValueText)
            ? (double.IsFinite(Value) ? Value.ToString("0.#", CultureInfo.CurrentCulture) : "—")
            : ValueText;
        var primaryBrush = ThemeBrush("TextPrimary", Brushes.White);
        var mutedBrush = ThemeBrush("TextMuted", Brushes.LightGray);
        var textWidth = radius * 1.55;

        // The value font scales with the radius between 12 and 30; radius 55 gives 30.8, clamped
        // to 30.
        var valueSize = Math.Clamp(radius * 0.56, 12, 30);
        var hasSub = !string.IsNullOrWhiteSpace(SubText);
        // With sub-text present, the value moves 9 pixels above the centre and the sub-text sits
        // 15 below it. Without sub-text, the value is centred.
        DrawText(drawingContext, valueText, center.X, center.Y - (hasSub ? 9 : 0),
            textWidth, valueSize, primaryBrush, SemiboldFace);
        DrawText(drawingContext, SubText, center.X, center.Y + 15,
            textWidth, 11, SubTextBrush ?? mutedBrush, NormalFace);

        // The label is centred across the whole width, 12 pixels above the bottom edge.
        DrawText(drawingContext, Label, center.X, height - 12, width, 13, primaryBrush, SemiboldFace);
    }

    /// <summary>Theme colours resolved on demand so the gauge repaints instantly on theme switch.</summary>
    private Brush ThemeBrush(string key, Brush fallback)
        => TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// Strokes a clockwise arc of the given sweep from StartAngle with round caps, so the visible
    /// stroke runs past each end by half the thickness.
    /// </summary>
    private static void DrawArc(DrawingContext context, Point center, double radius, double sweep, Brush brush, double thickness)
    {
        static Point At(Point c, double r, double angle)
        {
            var rad = angle * Math.PI / 180;
            return new Point(c.X + r * Math.Cos(rad), c.Y + r * Math.Sin(rad));
        }

        var start = At(center, radius, StartAngle);
        var end = At(center, radius, StartAngle + sweep);
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(start, isFilled: false, isClosed: false);
            // ArcTo needs the large-arc flag to choose between the two arcs joining the same
            // endpoints. Any sweep over 180, such as 202.5 for a fraction of 0.75, must take the
            // long way round.
            g.ArcTo(end, new Size(radius, radius), 0, isLargeArc: sweep > 180,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();

        var pen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        context.DrawGeometry(null, pen, geometry);
    }

    private void DrawText(DrawingContext context, string text, double x, double y, double width, double size, Brush brush, Typeface face)
    {
        // Blank text returns early, so an empty Label or SubText draws nothing.
        if (string.IsNullOrWhiteSpace(text)) return;
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection,
            face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = width,
            MaxLineCount = 1,
            TextAlignment = TextAlignment.Center,
            Trimming = TextTrimming.CharacterEllipsis
        };
        // (x, y) is the centre of the text box. The text is centred on one line of the given
        // width, trimmed with an ellipsis when too long, and raised by half its height.
        context.DrawText(formatted, new Point(x - width / 2, y - formatted.Height / 2));
    }
}
