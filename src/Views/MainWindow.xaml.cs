using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SistemIzleyici.Controls;
using SistemIzleyici.ViewModels;

namespace SistemIzleyici.Views;

/// <summary>Ana pencere: sekmeler, sistem tepsisi simgesi ve panel penceresinin aç/kapa düğmesi.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly System.Windows.Forms.NotifyIcon _tray;
    private PanelWindow? _panel;
    // "Çıkış" ile kapatılırken tepsiye gizleme atlanır.
    private bool _exiting;

    // Boyutlandırma başlangıcı: fare konumu (panele göre), karonun sütun sayısı ve yüksekliği.
    private Point _resizeStart;
    private int _startSpan;
    private double _startHeight;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Göster", null, (_, _) => ShowFromTray());
        menu.Items.Add("Çıkış", null, (_, _) => { _exiting = true; Close(); });
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Sistem İzleyici",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();
        vm.SettingsTab.AlertShown += a =>
            _tray.ShowBalloonTip(5000, a.Title, a.Message, System.Windows.Forms.ToolTipIcon.Warning);
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Tepsiye küçültme açıksa kapatma düğmesi pencereyi yalnızca gizler.
        if (!_exiting && _vm.Settings.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _tray.Visible = false;
        _tray.Dispose();
        _panel?.Close();
        base.OnClosed(e);
    }

    private void OnPanelClick(object sender, RoutedEventArgs e)
    {
        if (_panel is not null)
        {
            _panel.Close();
            return;
        }
        _panel = new PanelWindow(_vm);
        _panel.Closed += (_, _) => _panel = null;
        _panel.Show();
    }

    private static DashboardPanel? PanelOf(DependencyObject? o)
    {
        while (o is not null and not DashboardPanel) o = VisualTreeHelper.GetParent(o);
        return o as DashboardPanel;
    }

    private void OnTileResizeStarted(object sender, DragStartedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not DashboardTile tile || PanelOf((DependencyObject)sender) is not { } panel) return;
        _resizeStart = Mouse.GetPosition(panel);
        (_startSpan, _startHeight) = (tile.Span, tile.Height);
    }

    /// <summary>Sağa/sola her sütun adımında Span bir değişir; yükseklik fareyi izler.</summary>
    private void OnTileResize(object sender, DragDeltaEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not DashboardTile tile || PanelOf((DependencyObject)sender) is not { } panel) return;
        var delta = Mouse.GetPosition(panel) - _resizeStart;
        if (panel.ColumnStep > 0)
            tile.Span = Math.Clamp(_startSpan + (int)Math.Round(delta.X / panel.ColumnStep), 1, panel.Columns);
        tile.Height = Math.Max(100, _startHeight + delta.Y);
    }

    private void OnTileResized(object sender, DragCompletedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DashboardTile tile) tile.Layout.SaveSize(tile);
    }
}
