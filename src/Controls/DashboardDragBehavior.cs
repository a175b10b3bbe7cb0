/*
 * Reorders dashboard tiles by dragging them within any ItemsControl that has the attached
 * IsEnabled flag set. A left press on a tile is remembered in static state while its layout is
 * editing, unless the press starts on a button, thumb, text box or slider. Once the mouse passes
 * the system drag thresholds, the tile ids are saved and a move-only drag starts. Each DragOver on
 * another tile moves the dragged tile in the layout right away, so Drop only reports the effect.
 * When the drag ends with no effect, for example after Escape, the saved order is replayed to undo
 * those moves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SistemIzleyici.ViewModels;

namespace SistemIzleyici.Controls;

/// <summary>
/// Pano kartını sürükleyerek yer değiştirme (Gösterge Paneli'nde Düzenle açıkken):
/// <see cref="UIElement.DragOver"/>'da üzerine gelinen kartın yerine sürüklenen kart
/// taşınır; sürükleme iptal edilirse başlangıçtaki sıra geri yüklenir.
///
/// Sürükleme, fare WPF'in sürükleme eşiğini aşınca başlar; düğme, kaydırıcı, metin kutusu
/// gibi etkileşimli denetimlerden başlayan basışlar sürükleme sayılmaz.
/// </summary>
public static class DashboardDragBehavior
{
    /// <summary>
    /// Private data format; DragOver and Drop ignore data not stored under this name, so drags from
    /// other sources cannot move tiles.
    /// </summary>
    private const string Format = "SistemIzleyici.DashboardTile";

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(DashboardDragBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject o) => (bool)o.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject o, bool value) => o.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Static state shared by every enabled host: the pressed tile and press point live from mouse
    /// down until the drag starts or the button is released, and the id snapshot lives only while
    /// DoDragDrop runs.
    /// </summary>
    private static DashboardTile? _pressed;
    private static Point _pressPoint;
    private static List<string>? _originalOrder;

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only ItemsControl hosts are wired; on any other element the property has no effect.
        if (d is not ItemsControl items) return;
        if ((bool)e.NewValue)
        {
            items.AllowDrop = true;
            items.PreviewMouseLeftButtonDown += OnMouseDown;
            items.PreviewMouseMove += OnMouseMove;
            items.PreviewMouseLeftButtonUp += OnMouseUp;
            items.DragOver += OnDragOver;
            items.Drop += OnDrop;
            items.QueryContinueDrag += OnQueryContinueDrag;
        }
        else
        {
            items.PreviewMouseLeftButtonDown -= OnMouseDown;
            items.PreviewMouseMove -= OnMouseMove;
            items.PreviewMouseLeftButtonUp -= OnMouseUp;
            items.DragOver -= OnDragOver;
            items.Drop -= OnDrop;
            items.QueryContinueDrag -= OnQueryContinueDrag;
        }
    }

    private static void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Basılan kart her basışta yeniden belirlenir.
        _pressed = null;
        // A press inside an interactive control leaves _pressed null, so the control keeps its
        // normal click or drag handling.
        if (e.OriginalSource is not DependencyObject src || IsInteractive(src)) return;
        var tile = TileAt(src);
        if (tile is not { Layout.IsEditing: true }) return;
        _pressed = tile;
        // The point is taken relative to the host, the same space OnMouseMove measures in.
        _pressPoint = e.GetPosition((IInputElement)sender);
    }

    private static void OnMouseUp(object sender, MouseButtonEventArgs e) => _pressed = null;

    private static void OnMouseMove(object sender, MouseEventArgs e)
    {
        var tile = _pressed;
        // IsEditing is checked again, so leaving edit mode between press and move drops the
        // pending drag.
        if (tile is null || e.LeftButton != MouseButtonState.Pressed || !tile.Layout.IsEditing) return;

        var delta = e.GetPosition((IInputElement)sender) - _pressPoint;
        // The drag starts when either axis reaches its threshold; with a 4 px threshold, a move of
        // (3, 5) starts it but (3, 3) does not.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // Clearing the press first means each drag needs a fresh press.
        _pressed = null;
        _originalOrder = tile.Layout.Tiles.Select(t => t.Id).ToList();
        tile.IsDragging = true;
        try
        {
            // DoDragDrop blocks until the drag ends; a None result, which Escape yields through
            // OnQueryContinueDrag, triggers the restore.
            if (DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(Format, tile), DragDropEffects.Move) == DragDropEffects.None
                && _originalOrder is not null)
                Restore(tile.Layout, _originalOrder);   // Esc
        }
        finally
        {
            // Runs even if the drag throws, so the tile never stays marked as dragging and the
            // snapshot is dropped.
            tile.IsDragging = false;
            _originalOrder = null;
        }
    }

    private static void OnDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(Format) is not DashboardTile dragged) { e.Effects = DragDropEffects.None; return; }
        e.Effects = DragDropEffects.Move;

        // Hovering over the dragged tile itself, or outside any tile, moves nothing.
        if (e.OriginalSource is DependencyObject src && TileAt(src) is { } target && !ReferenceEquals(target, dragged))
            dragged.Layout.MoveTile(dragged.Id, target.Id);
    }

    private static void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // No reordering happens here because DragOver already did it; reporting Move makes
        // DoDragDrop return Move, so no restore follows.
        e.Effects = e.Data.GetDataPresent(Format) ? DragDropEffects.Move : DragDropEffects.None;
    }

    private static void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
    {
        if (e.EscapePressed) { e.Action = DragAction.Cancel; e.Handled = true; }
    }

    private static void Restore(DashboardLayoutViewModel layout, List<string> order)
    {
        for (var i = 0; i < order.Count; i++)
        {
            // The live order is read again at each step because every MoveTile changes it; a
            // position is only touched when its id differs from the snapshot, and positions beyond
            // the current count are skipped.
            var current = layout.Tiles.Select(t => t.Id).ToList();
            if (i < current.Count && current[i] != order[i]) layout.MoveTile(order[i], current[i]);
        }
    }

    private static bool IsInteractive(DependencyObject source)
    {
        for (var o = source; o is not null; o = Parent(o))
        {
            // Any such ancestor means the press belongs to that control.
            if (o is ButtonBase or Thumb or TextBoxBase or Slider) return true;
            // Kartın kendi şablon kökü — bunun ötesine bakılmaz.
            if (o is ContentPresenter { DataContext: DashboardTile }) return false;
        }
        return false;
    }

    private static DashboardTile? TileAt(DependencyObject source)
    {
        for (var o = source; o is not null; o = Parent(o))
            if (o is FrameworkElement { DataContext: DashboardTile t }) return t;
        return null;
    }

    /// <summary>
    /// Content elements such as text runs are not visuals, so their parent comes from the logical
    /// tree.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d) =>
        d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
}
