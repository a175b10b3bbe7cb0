/*
 * Plots the recent history of one or more metric series as smoothed lines, each with a faint
 * gradient fill beneath it. OnRender picks the series to draw from SeriesIndex and finds the
 * newest timestamp among them. It uses VisibleStart to trim each series to its last 60 samples
 * within HistorySeconds, then derives one shared time span and vertical scale from what remains.
 * DrawSeries turns each series into runs of points, averaging up to five samples and breaking at
 * missing values, and DrawRun strokes each run and fills beneath it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using SistemIzleyici.Services;

namespace SistemIzleyici.Controls;

/// <summary>
/// Draws a bounded time window of one or more <see cref="MetricSeries"/> values.
/// It intentionally avoids WPF <c>Polyline.Points</c>/<c>PointCollection</c>: a
/// series replacement sends a large collection-reset notification that has caused
/// WPF native crashes. A single immutable geometry is replaced through
/// <see cref="RevisionProperty"/> instead.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    /// <summary>
    /// SampleCount caps how many trailing samples per series can appear; SmoothingWindow is how
    /// many samples are averaged into each plotted point.
    /// </summary>
    private const int SampleCount = 60;
    private const int SmoothingWindow = 5;

    public static readonly DependencyProperty SeriesProperty =
        DependencyProperty.Register(nameof(Series), typeof(IReadOnlyList<MetricSeries>), typeof(Sparkline),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Its value is never read while drawing. Changing it only invalidates the visual, so OnRender
    /// reruns against the current contents of the same Series list.
    /// </summary>
    public static readonly DependencyProperty RevisionProperty =
        DependencyProperty.Register(nameof(Revision), typeof(int), typeof(Sparkline),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>-1 draws all series; a non-negative index draws only that series.</summary>
    public static readonly DependencyProperty SeriesIndexProperty =
        DependencyProperty.Register(nameof(SeriesIndex), typeof(int), typeof(Sparkline),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Fixed top value for percentages/latency; NaN uses a padded maximum of the visible window.</summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(Sparkline),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Maximum age of shown samples. Infinity keeps the fixed-count poll-rate layout.</summary>
    public static readonly DependencyProperty HistorySecondsProperty =
        DependencyProperty.Register(nameof(HistorySeconds), typeof(double), typeof(Sparkline),
            new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.AffectsRender));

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

    public int SeriesIndex
    {
        get => (int)GetValue(SeriesIndexProperty);
        set => SetValue(SeriesIndexProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double HistorySeconds
    {
        get => (double)GetValue(HistorySecondsProperty);
        set => SetValue(HistorySecondsProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Sidebar-friendly: has no intrinsic size, so Stretch columns occupied the
        // whole width of the page. Ask for a fixed 156px footprint and let the
        // caller centre it.
        const double preferredWidth = 156;
        const double preferredHeight = 36;
        return new Size(Math.Min(availableSize.Width, preferredWidth), Math.Min(availableSize.Height, preferredHeight));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var all = Series;
        // A SeriesIndex at or past the end of the list draws nothing, and any negative index, not
        // just -1, draws every series.
        if (all is null || all.Count <= 0 || SeriesIndex >= all.Count || ActualWidth <= 2 || ActualHeight <= 4) return;
        var first = Math.Max(SeriesIndex, 0);
        var last = SeriesIndex < 0 ? all.Count : first + 1;

        // latest is the newest timestamp across the drawn series, so all of them share one right
        // edge and one age cutoff. If every series is empty, every VisibleStart returns Count and
        // the method exits below.
        var latest = long.MinValue;
        for (var i = first; i < last; i++)
        {
            if (all[i].Count > 0) latest = Math.Max(latest, all[i].Timestamp(all[i].Count - 1));
        }

        var earliest = long.MaxValue;
        var observedMaximum = 0d;
        for (var seriesIndex = first; seriesIndex < last; seriesIndex++)
        {
            var series = all[seriesIndex];
            var start = VisibleStart(series, latest);
            if (start == series.Count) continue;
            earliest = Math.Min(earliest, series.Timestamp(start));
            for (var i = start; i < series.Count; i++) observedMaximum = Math.Max(observedMaximum, series[i] ?? 0);
        }
        if (earliest == long.MaxValue) return;
        // A finite, positive Maximum fixes the top. Otherwise the top is the largest visible
        // value, with missing values counted as 0 and a floor of 1.
        var maximum = double.IsFinite(Maximum) && Maximum > 0 ? Maximum : Math.Max(observedMaximum, 1);
        // The plot is inset 1 pixel left and right and 2 pixels top and bottom.
        var plot = new Rect(1, 2, ActualWidth - 2, ActualHeight - 4);
        for (var seriesIndex = first; seriesIndex < last; seriesIndex++)
        {
            var series = all[seriesIndex];
            DrawSeries(drawingContext, series, VisibleStart(series, latest), earliest, latest, maximum, plot);
        }
    }

    /// <summary>
    /// Returns the first index to show: at most the last 60 samples, then skipping any older than
    /// HistorySeconds before latest, with timestamps read as Stopwatch ticks. With HistorySeconds
    /// 30 and latest at 100 s, a sample at 65 s is 35 s old and is skipped. If nothing qualifies,
    /// it returns Count.
    /// </summary>
    private int VisibleStart(MetricSeries series, long latest)
    {
        var first = Math.Max(0, series.Count - SampleCount);
        var maxAge = HistorySeconds;
        if (double.IsFinite(maxAge) && maxAge > 0)
        {
            while (first < series.Count && (latest - series.Timestamp(first)) / (double)Stopwatch.Frequency > maxAge) first++;
        }
        return first;
    }

    private static void DrawSeries(DrawingContext context, MetricSeries series, int start, long earliest, long latest, double maximum, Rect plot)
    {
        if (start == series.Count) return;
        var color = series.Color;
        // The fill fades from about 10% opacity of the series colour at the top of the filled area
        // to transparent at its bottom.
        var fill = new LinearGradientBrush(Color.FromArgb(26, color.R, color.G, color.B),
            Color.FromArgb(0, color.R, color.G, color.B), new Point(0, 0), new Point(0, 1));
        var pen = new Pen(series.Brush, 1.15) { LineJoin = PenLineJoin.Round };
        var points = new List<Point>(SampleCount);
        // runStart marks the first sample of the current unbroken run. A missing value draws the
        // run so far, then restarts both the run and the moving sum after it.
        var runStart = start;
        double windowSum = 0;
        for (var i = start; i < series.Count; i++)
        {
            if (series[i] is not double value)
            {
                DrawRun(context, points, pen, fill, plot.Bottom);
                points.Clear();
                runStart = i + 1;
                windowSum = 0;
                continue;
            }
            windowSum += value;
            // Once a run holds more than five samples, the sample leaving the window is
            // subtracted, so each point is the mean of the last five. At the third sample of a run
            // the divisor is 3; at the sixth, samples two to six are averaged over 5.
            if (i - runStart >= SmoothingWindow) windowSum -= series[i - SmoothingWindow] ?? 0;
            var shown = windowSum / Math.Min(i - runStart + 1, SmoothingWindow);
            // Points are placed by timestamp, not index, across the span from earliest to latest.
            // If the two are equal, every point sits on the right edge.
            var x = latest == earliest ? plot.Right : plot.Left + (series.Timestamp(i) - earliest) / (double)(latest - earliest) * plot.Width;
            // Values above the top clamp to the top edge, and negative values clamp to the bottom.
            var y = plot.Bottom - Math.Clamp(shown / maximum, 0, 1) * plot.Height;
            points.Add(new Point(x, y));
        }
        DrawRun(context, points, pen, fill, plot.Bottom);
    }

    /// <summary>
    /// A single point becomes a dot of radius 1, since it has no segment to stroke. For more
    /// points, the area is closed down to the bottom at both ends and filled before the line is
    /// stroked over it.
    /// </summary>
    private static void DrawRun(DrawingContext context, List<Point> points, Pen pen, Brush fill, double bottom)
    {
        if (points.Count == 0) return;
        if (points.Count == 1) { context.DrawEllipse(pen.Brush, null, points[0], 1, 1); return; }
        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var l = line.Open())
        using (var a = area.Open())
        {
            l.BeginFigure(points[0], false, false);
            a.BeginFigure(points[0], true, true);
            for (var i = 1; i < points.Count; i++) { l.LineTo(points[i], true, false); a.LineTo(points[i], false, false); }
            a.LineTo(new Point(points[^1].X, bottom), false, false);
            a.LineTo(new Point(points[0].X, bottom), false, false);
        }
        context.DrawGeometry(fill, null, area);
        context.DrawGeometry(null, pen, line);
    }
}
