/*
 * Lays out child cards in a grid of equal-width columns separated by a gap: Layout walks the
 * children in order and buffers a row until the next card would overflow it, then FlushRow turns
 * the row into rectangles. MeasureOverride and ArrangeOverride both call Layout, measuring
 * children and returning a list with one rectangle per child in child order. ColumnWidth and
 * ColumnStep expose the current column geometry from the last arranged width.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SistemIzleyici.Controls;

/// <summary>
/// Kartları sütun ızgarasında satır satır yerleştiren özel panel. Bir kartın
/// <see cref="SpanProperty"/> değeri kaç sütun kaplayacağını belirler; satıra
/// sığmayan kart yeni satıra geçer ve satırın yüksekliği en yüksek kartınkidir.
/// </summary>
public sealed class DashboardPanel : Panel
{
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(DashboardPanel),
            new FrameworkPropertyMetadata(4, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(DashboardPanel),
            new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Because this is registered with AffectsParentMeasure, changing a card's span re-runs the
    /// panel's measure pass.
    /// </summary>
    public static readonly DependencyProperty SpanProperty =
        DependencyProperty.RegisterAttached("Span", typeof(int), typeof(DashboardPanel),
            new FrameworkPropertyMetadata(1,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>
    /// Kartın sabit yüksekliği (px). Değer verilmişse kart bu yükseklikle ölçülür ve
    /// satır yüksekliği hesabında bu değer kullanılır; verilmezse kartın istediği
    /// yükseklik kullanılır.
    /// </summary>
    public static readonly DependencyProperty TileHeightProperty =
        DependencyProperty.RegisterAttached("TileHeight", typeof(double), typeof(DashboardPanel),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public static int GetSpan(DependencyObject o) => (int)o.GetValue(SpanProperty);
    public static void SetSpan(DependencyObject o, int value) => o.SetValue(SpanProperty, value);

    public static double GetTileHeight(DependencyObject o) => (double)o.GetValue(TileHeightProperty);
    public static void SetTileHeight(DependencyObject o, double value) => o.SetValue(TileHeightProperty, value);

    /// <summary>
    /// Uses ActualWidth, so it reflects the last arranged width and is 0 before the first layout.
    /// </summary>
    public double ColumnWidth => ColumnWidthFor(ActualWidth);

    public double ColumnStep => ColumnWidth + Gap;

    private double ColumnWidthFor(double width)
    {
        // Subtracts the gaps between columns and then splits what is left evenly, never going
        // below 0. For example, width 1000, Gap 12 and 4 columns gives (1000 − 36) / 4 = 241.
        return System.Math.Max(0, (width - Gap * (Columns - 1)) / System.Math.Max(1, Columns));
    }

    protected override Size MeasureOverride(Size available)
    {
        // An infinite width, such as inside a horizontal scroll viewer, is replaced with 1200 so
        // column widths stay finite.
        var width = double.IsInfinity(available.Width) ? 1200 : available.Width;
        var rects = Layout(width, true);
        // Reports the full width and the bottom of the lowest rectangle, so the gap added after
        // the last row is not counted.
        return new Size(width, rects.Count == 0 ? 0 : rects.Max(r => r.Bottom));
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Layout is run again with the final width; rects[i] matches child i because rectangles
        // are emitted row by row in child order.
        var rects = Layout(final.Width, false);
        for (var i = 0; i < InternalChildren.Count; i++)
            InternalChildren[i].Arrange(rects[i]);
        return final;
    }

    private List<Rect> Layout(double width, bool measure)
    {
        var columns = System.Math.Max(1, Columns);
        var colWidth = ColumnWidthFor(width);
        var rects = new List<Rect>(InternalChildren.Count);
        // Cards wait here until their row is complete, because the row height is known only when
        // every card in the row has been measured.
        var row = new List<(UIElement Child, int Col, int Span, double Height)>();
        var col = 0;
        var y = 0.0;

        void FlushRow()
        {
            if (row.Count == 0)
                return;
            var height = row.Max(r => r.Height);
            foreach (var (_, column, span, _) in row)
            {
                // With colWidth 241 and Gap 12, a card in column 2 starts at x = 506; a span of 2
                // gives it w = 2·241 + 12 = 494.
                var x = column * (colWidth + Gap);
                var w = span * colWidth + (span - 1) * Gap;
                rects.Add(new Rect(x, y, w, height));
            }
            y += height + Gap;
            row.Clear();
            col = 0;
        }

        foreach (UIElement child in InternalChildren)
        {
            // A span larger than the column count fills the whole row, and a span of 0 or less
            // becomes 1.
            var span = System.Math.Clamp(GetSpan(child), 1, columns);
            // For example, with 4 columns, col = 3 and span = 2, the sum 5 is greater than 4, so
            // the card starts a new row.
            if (col + span > columns)
                FlushRow();
            var childWidth = span * colWidth + (span - 1) * Gap;
            var pinned = GetTileHeight(child);
            // In measure every child is measured. In arrange only children without a pinned height
            // are measured again, so their height can be read back. A pinned height becomes the
            // row height even if the card's content wants more.
            if (measure || !double.IsFinite(pinned))
            {
                child.Measure(new Size(childWidth,
                    double.IsFinite(pinned) ? pinned : double.PositiveInfinity));
                if (!double.IsFinite(pinned))
                    pinned = child.DesiredSize.Height;
            }
            row.Add((child, col, span, pinned));
            col += span;
        }
        // Emits the last, possibly partial, row.
        FlushRow();
        return rects;
    }
}
