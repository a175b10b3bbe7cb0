/*
 * Paints one or more metric series straight into the drawing context in OnRender. It draws a
 * legend strip along the top, then a framed plot area with grid lines and value labels on the
 * left, time labels along the bottom, and the series lines clipped to the plot. The vertical scale
 * comes from Maximum or from a rounded-up series maximum. The horizontal scale maps each sample's
 * age, measured from that series' newest sample, onto a window of HistorySeconds that ends at the
 * right edge. A null sample breaks a line into separate segments, and only the first series can
 * get a gradient fill beneath it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SistemIzleyici.Services;

namespace SistemIzleyici.Controls;

/// <summary>
/// Zaman serilerini görsel ağaç öğesi oluşturmadan doğrudan DrawingContext'e
/// çizen çizgi grafiği.
/// </summary>
public sealed class LineChart : FrameworkElement
{
    /// <summary>
    /// These set the left margin that holds the value labels, the legend strip above the plot and
    /// the time label strip below it.
    /// </summary>
    private const double AxisWidth = 50;
    private const double LegendHeight = 26;
    private const double TimeAxisHeight = 20;

    /// <summary>
    /// The brushes and pens are frozen, so every chart instance can share these static copies.
    /// </summary>
    private static readonly Brush PlotBrush = Frozen(Color.FromRgb(0x10, 0x17, 0x22));
    private static readonly Brush GridBrush = Frozen(Color.FromRgb(0x21, 0x2D, 0x3D));
    private static readonly Brush LabelBrush = Frozen(Color.FromRgb(0xA2, 0xB3, 0xC9));
    private static readonly Brush ValueBrush = Frozen(Color.FromRgb(0xED, 0xF3, 0xFB));
    private static readonly Pen GridPen = FrozenPen(GridBrush, 1);
    private static readonly Pen FramePen = FrozenPen(Frozen(Color.FromRgb(0x35, 0x45, 0x59)), 1);
    private static readonly FontFamily ChartFont = new("Segoe UI Variable, Segoe UI");
    private static readonly Typeface Face = new(ChartFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface FaceBold = new(ChartFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(IReadOnlyList<MetricSeries>), typeof(LineChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// This value is never read during drawing; because it is registered with AffectsRender,
    /// changing it forces a redraw even when the same Series list is kept.
    /// </summary>
    public static readonly DependencyProperty RevisionProperty =
        DependencyProperty.Register(nameof(Revision), typeof(int), typeof(LineChart),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// The NaN default, or any value that is not positive, makes ResolveMaximum scale the chart
    /// automatically.
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(LineChart),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// A composite format string whose placeholder {0} receives the value; it is used for legend
    /// values and axis labels.
    /// </summary>
    public static readonly DependencyProperty ValueFormatProperty =
        DependencyProperty.Register(nameof(ValueFormat), typeof(string), typeof(LineChart),
            new FrameworkPropertyMetadata("{0:0}", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty HistorySecondsProperty =
        DependencyProperty.Register(nameof(HistorySeconds), typeof(double), typeof(LineChart),
            new FrameworkPropertyMetadata(600d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FillFirstProperty =
        DependencyProperty.Register(nameof(FillFirst), typeof(bool), typeof(LineChart),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<MetricSeries>? Series
    {
        get => (IReadOnlyList<MetricSeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public int Revision
    {
        get => (int)GetValue(RevisionProperty);
        set => SetValue(RevisionProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public string ValueFormat
    {
        get => (string)GetValue(ValueFormatProperty)!;
        set => SetValue(ValueFormatProperty, value);
    }

    public double HistorySeconds
    {
        get => (double)GetValue(HistorySecondsProperty);
        set => SetValue(HistorySecondsProperty, value);
    }

    public bool FillFirst
    {
        get => (bool)GetValue(FillFirstProperty);
        set => SetValue(FillFirstProperty, value);
    }

    public LineChart()
    {
        MinHeight = 120;
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// Takes all of a bounded width but at most 180 in height; unbounded sizes fall back to 300 ×
    /// 180.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 300 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 180 : System.Math.Min(availableSize.Height, 180));

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // A transparent fill across the whole element makes all of its surface take part in hit
        // testing.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

        var series = Series;
        // These limits keep the plot at least 16 px wide (70 − 50 − 4) and 20 px tall (66 − 26 −
        // 20).
        if (series is null || series.Count == 0 || width < 70 || height < 66)
            return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var plot = new Rect(AxisWidth, LegendHeight, width - AxisWidth - 4, height - LegendHeight - TimeAxisHeight);
        DrawLegend(dc, series, dpi);
        dc.DrawRectangle(PlotBrush, FramePen, plot);
        // When no series holds any value, a centred placeholder is drawn in place of the grid and
        // lines.
        if (series.All(s => !s.Max().HasValue))
        {
            var none = Text("Veri yok", 12, LabelBrush, Face, dpi);
            dc.DrawText(none, new Point(plot.Left + (plot.Width - none.Width) / 2,
                plot.Top + (plot.Height - none.Height) / 2));
            return;
        }
        var max = ResolveMaximum(series);
        DrawGrid(dc, plot, max, dpi);
        // Non-finite or non-positive settings fall back to 600 s; this also keeps the x mapping
        // from dividing by zero.
        var historySeconds = double.IsFinite(HistorySeconds) && HistorySeconds > 0 ? HistorySeconds : 600;
        DrawTimeAxis(dc, plot, historySeconds, dpi);
        // The clip keeps points older than the window, which map left of the plot, from painting
        // over the axis labels.
        dc.PushClip(new RectangleGeometry(plot));
        // Series are drawn in reverse order, so series 0 is painted last and sits on top; it is
        // also the only one that can be filled.
        for (var i = series.Count - 1; i >= 0; i--)
            DrawSeries(dc, series[i], plot, max, historySeconds, i == 0 && FillFirst);
        dc.Pop();
    }

    private double ResolveMaximum(IReadOnlyList<MetricSeries> series)
    {
        if (double.IsFinite(Maximum) && Maximum > 0)
            return Maximum;
        // A series without values counts as 0. Adding 10 % headroom with a floor of 1, a series
        // max of 40 becomes 44, and NiceCeiling rounds that to 50.
        var seriesMax = series.Select(s => s.Max() ?? 0).DefaultIfEmpty(0).Max();
        return NiceCeiling(System.Math.Max(seriesMax * 1.1, 1));
    }

    private static double NiceCeiling(double value)
    {
        // The caller passes a value of at least 1. For 44, Log10 is about 1.64, so magnitude is
        // 10; factors 1, 2 and 2.5 give 10, 20 and 25, which are too small, and 5 gives 50.
        var magnitude = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(value)));
        foreach (var factor in new[] { 1.0, 2, 2.5, 5, 10 })
        {
            if (factor * magnitude >= value)
                return factor * magnitude;
        }
        return 10 * magnitude;
    }

    private void DrawLegend(DrawingContext dc, IReadOnlyList<MetricSeries> series, double dpi)
    {
        // Legend entries, each a colour swatch, the name and the latest value (or a dash), run on
        // one line from the plot's left edge, spaced by their measured text widths, with no
        // wrapping.
        var x = AxisWidth;
        foreach (var item in series)
        {
            dc.DrawRoundedRectangle(item.Brush, null, new Rect(x, 9, 9, 3), 1.5, 1.5);
            x += 14;
            var name = Text(item.Name, 11, LabelBrush, Face, dpi);
            dc.DrawText(name, new Point(x, 4));
            x += name.Width + 6;
            var value = Text(item.Latest is { } v ? Format(v) : "—", 11, ValueBrush, FaceBold, dpi);
            dc.DrawText(value, new Point(x, 4));
            x += value.Width + 16;
        }
    }

    private void DrawGrid(DrawingContext dc, Rect plot, double max, double dpi)
    {
        for (var i = 1; i < 8; i++)
        {
            // Seven vertical lines mark the eighths of the plot; flooring and adding 0.5 centres
            // each 1 px line on a device pixel so it renders sharp.
            var x = System.Math.Floor(plot.Left + plot.Width * i / 8d) + 0.5;
            dc.DrawLine(GridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
        }
        for (var i = 0; i <= 4; i++)
        {
            var y = System.Math.Floor(plot.Bottom - plot.Height * i / 4d) + 0.5;
            // Only the three inner horizontal lines are drawn because the frame already forms the
            // top and bottom edges, but all five levels get a label. With max 100 the labels are
            // 0, 25, 50, 75 and 100.
            if (i > 0 && i < 4)
                dc.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            var label = Text(Format(max * i / 4d), 10, LabelBrush, Face, dpi);
            // The label is right-aligned 7 px left of the plot and vertically centred on its
            // level.
            dc.DrawText(label, new Point(plot.Left - label.Width - 7, y - label.Height / 2));
        }
    }

    private static void DrawTimeAxis(DrawingContext dc, Rect plot, double totalSeconds, double dpi)
    {
        for (var i = 0; i <= 4; i++)
        {
            var fraction = i / 4d;
            var age = totalSeconds * (1 - fraction);
            var label = Text(i == 4 ? "şimdi" : TimeLabel(age), 10, i == 4 ? ValueBrush : LabelBrush, Face, dpi);
            // Shifting by label.Width × fraction left-aligns the first label at the plot's left
            // edge, centres the middle one and right-aligns the last one at the right edge. With
            // 600 s the labels read −10, −7.5, −5 and −2.5 minutes, followed by the "now" label.
            var x = plot.Left + plot.Width * fraction - label.Width * fraction;
            dc.DrawText(label, new Point(x, plot.Bottom + 5));
        }
    }

    private static string TimeLabel(double seconds) =>
        seconds < 60 ? $"-{seconds:0} sn" : $"-{seconds / 60:0.#} dk";

    private static void DrawSeries(DrawingContext dc, MetricSeries s, Rect plot, double max, double totalSeconds, bool fill)
    {
        // Values are clamped to 0…max, so anything above the scale sits on the top edge.
        double Y(double v) => plot.Bottom - System.Math.Clamp(v / max, 0, 1) * plot.Height;
        // A series with fewer than two samples draws nothing.
        if (s.Count < 2) return;
        // X positions are anchored to this series' own newest sample, not to the current time, so
        // its last sample always sits at the right edge.
        var newest = s.Timestamp(s.Count - 1);
        var line = new StreamGeometry();
        var area = fill ? new StreamGeometry() : null;
        using (var linePath = line.Open())
        using (var areaPath = area?.Open())
        {
            // These track the run of consecutive non-null points being collected, so the fill can
            // drop to the baseline at the run's first and last x.
            var open = false;
            var firstX = 0d;
            var lastX = 0d;
            var points = new List<Point>();
            void Flush()
            {
                if (points.Count == 0) return;
                // Each run becomes an open, unfilled line figure. The fill area is a closed figure
                // from the baseline up along the points and back down, with its outline left
                // unstroked. A run with a single point adds a figure with no segments, so it shows
                // nothing.
                linePath.BeginFigure(points[0], false, false);
                if (points.Count > 1)
                    linePath.PolyLineTo(points.Skip(1).ToList(), true, true);
                if (areaPath is not null && points.Count > 1)
                {
                    areaPath.BeginFigure(new Point(firstX, plot.Bottom), true, true);
                    areaPath.PolyLineTo(points, false, true);
                    areaPath.LineTo(new Point(lastX, plot.Bottom), false, true);
                }
                points.Clear();
                open = false;
            }
            for (var i = 0; i < s.Count; i++)
            {
                var seconds = Stopwatch.GetElapsedTime(s.Timestamp(i), newest).TotalSeconds;
                // With a plot 400 px wide and a 600 s window, a sample 150 s older than the newest
                // one lands 100 px left of the right edge.
                var x = plot.Right - plot.Width * seconds / totalSeconds;
                var value = s[i];
                if (value is null)
                {
                    Flush();
                    continue;
                }
                if (!open)
                {
                    firstX = x;
                    open = true;
                }
                lastX = x;
                points.Add(new Point(x, Y(value.Value)));
            }
            Flush();
        }
        line.Freeze();
        if (area is not null)
        {
            area.Freeze();
            // The fill fades from alpha 104 at the top of the plot to 11 at the bottom; Absolute
            // mapping ties the gradient to the plot height instead of the shape's own bounds.
            var gradient = new LinearGradientBrush(
                Color.FromArgb(104, s.Color.R, s.Color.G, s.Color.B),
                Color.FromArgb(11, s.Color.R, s.Color.G, s.Color.B),
                new Point(0, plot.Top), new Point(0, plot.Bottom))
            {
                MappingMode = BrushMappingMode.Absolute
            };
            gradient.Freeze();
            dc.DrawGeometry(gradient, null, area);
        }
        // The line is drawn after its fill, so it stays visible above it.
        dc.DrawGeometry(null, new Pen(s.Brush, 1.85)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        }, line);
    }

    private string Format(double value)
    {
        // A malformed ValueFormat makes string.Format throw FormatException, so the value falls
        // back to a whole number.
        try { return string.Format(CultureInfo.CurrentCulture, ValueFormat, value); }
        catch (FormatException) { return value.ToString("0", CultureInfo.CurrentCulture); }
    }

    /// <summary>
    /// Passing the DPI scale lets text render at the right size on high-DPI displays.
    /// </summary>
    private static FormattedText Text(string text, double size, Brush brush, Typeface face, double dpi) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size, brush, dpi);

    private static Brush Frozen(Color color)
    {
        var colorBrush = new SolidColorBrush(color);
        colorBrush.Freeze();
        return colorBrush;
    }

    private static Pen FrozenPen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }
}
