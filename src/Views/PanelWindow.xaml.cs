using System.Windows;
using SistemIzleyici.ViewModels;

namespace SistemIzleyici.Views;

/// <summary>Her zaman üstte duran küçük panel: sabitlenen okumaların satırları.</summary>
public partial class PanelWindow : Window
{
    public PanelWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
