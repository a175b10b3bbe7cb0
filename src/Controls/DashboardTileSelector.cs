using System.Windows;
using System.Windows.Controls;
using SistemIzleyici.ViewModels;

namespace SistemIzleyici.Controls;

/// <summary>
/// Öğenin <see cref="DashboardTile.Id"/> değerine göre "DashboardTile.{Id}"
/// anahtarlı veri şablonunu kaynaklardan bulur.
/// </summary>
public sealed class DashboardTileSelector : DataTemplateSelector
{
    /// <summary>
    /// Lookup starts at the container and walks up the tree. The result is null when no resource
    /// has the key or the resource is not a DataTemplate.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is not DashboardTile tile || container is not FrameworkElement host)
            return base.SelectTemplate(item, container);
        return host.TryFindResource($"DashboardTile.{tile.Id}") as DataTemplate;
    }
}
