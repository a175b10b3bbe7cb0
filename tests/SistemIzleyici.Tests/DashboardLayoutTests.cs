/*
 * Checks DashboardLayoutViewModel against a PanelSettings it writes into, counting each call of
 * the save callback it is given. Every test compares the visible tiles, the stored DashboardTiles
 * list and the option list, which also holds hidden tiles. A change therefore has to reach all
 * three together, and a step that changes nothing must not save.
 */
using SistemIzleyici.Services;
using SistemIzleyici.ViewModels;
using Xunit;

namespace SistemIzleyici.Tests;

public sealed class DashboardLayoutTests
{
    private readonly PanelSettings _settings = new();
    private int _saves;

    /// <summary>
    /// The first constructor argument is left null, so these tests reach the layout only through
    /// its settings and its save callback.
    /// </summary>
    private DashboardLayoutViewModel Create() => new(null!, _settings, () => _saves++);

    private static void AssertOrder(DashboardLayoutViewModel layout, PanelSettings settings, string[] visible, string[] options)
    {
        Assert.Equal(visible, layout.Tiles.Select(t => t.Id));
        Assert.Equal(visible, settings.DashboardTiles);
        Assert.Equal(options, layout.Options.Select(o => o.Id));
    }

    [Fact]
    public void MoveTile_DroppedOntoAnother_TakesItsPlace()
    {
        var layout = Create();

        // From the default order CpuLoad, GpuLoad, Ram, Temperature, Fps, Network, CpuLoad is
        // taken out and put at Ram's old index 2, so it ends up right after Ram.
        layout.MoveTile("CpuLoad", "Ram");

        string[] order = ["GpuLoad", "Ram", "CpuLoad", "Temperature", "Fps", "Network"];
        AssertOrder(layout, _settings, order, order);
        Assert.Equal(["GpuLoad", "Ram", "CpuLoad", "Temperature"], layout.LargeTiles.Select(t => t.Id));
        Assert.Equal(1, _saves);
    }

    [Fact]
    public void MoveUpAndDown_SwapNeighbours_NotPastTheEnds()
    {
        var layout = Create();

        layout.MoveDown.Execute("CpuLoad");
        layout.MoveUp.Execute("Network");
        layout.MoveUp.Execute("GpuLoad");    // now first: nothing
        layout.MoveDown.Execute("Fps");      // now last: nothing

        string[] order = ["GpuLoad", "CpuLoad", "Ram", "Temperature", "Network", "Fps"];
        AssertOrder(layout, _settings, order, order);
        // Only the two moves that changed the order were saved; the two at the ends did not save.
        Assert.Equal(2, _saves);
        Assert.Equal([false, true, true, true, true, true], layout.Options.Select(o => o.CanMoveUp));
        Assert.Equal([true, true, true, true, true, false], layout.Options.Select(o => o.CanMoveDown));
    }

    [Fact]
    public void HideAndShow_FromSavedList_KeepsOrderAndTile()
    {
        _settings.DashboardTiles = ["Ram", "CpuLoad"];
        var layout = Create();
        var ram = layout.Tiles[0];
        // With saved tiles Ram and CpuLoad, the options list those first in saved order, then the
        // hidden tiles after them in default order.
        DashboardTileOption Option(string id) => layout.Options.Single(o => o.Id == id);
        Assert.False(Option("GpuLoad").IsVisible);

        Option("Fps").IsVisible = true;
        Option("Ram").IsVisible = false;
        Option("Ram").IsVisible = false;     // no change: no save
        AssertOrder(layout, _settings, ["CpuLoad", "Fps"], ["Ram", "CpuLoad", "GpuLoad", "Temperature", "Fps", "Network"]);
        // Hidden tiles keep their place among the options, and the visible tiles follow that
        // option order, so showing Ram again puts it back first.
        Option("Ram").IsVisible = true;

        AssertOrder(layout, _settings, ["Ram", "CpuLoad", "Fps"], ["Ram", "CpuLoad", "GpuLoad", "Temperature", "Fps", "Network"]);
        // Showing a tile again reuses the same tile object.
        Assert.Same(ram, layout.Tiles[0]);
        // Three saves: showing Fps, hiding Ram and showing Ram; the repeated hide changed nothing.
        Assert.Equal(3, _saves);
    }

    [Fact]
    public void Reset_RestoresOrderAndVisibility()
    {
        _settings.DashboardTiles = ["Network", "Ram"];
        var layout = Create();

        layout.Reset.Execute(null);

        AssertOrder(layout, _settings, [.. PanelSettings.AllDashboardTiles], [.. PanelSettings.AllDashboardTiles]);
        Assert.All(layout.Options, o => Assert.True(o.IsVisible));
        Assert.Equal(1, _saves);
    }

    [Fact]
    public void SaveSize_AppliedOnReload_AndResetSizesRestoresDefaults()
    {
        DashboardTile Tile(DashboardLayoutViewModel l, string id) => l.Tiles.Single(t => t.Id == id);
        var fps = Tile(Create(), "Fps");
        (fps.Span, fps.Height) = (2, 200);
        // Each tile points back to its layout through Layout. The second Create below reads the
        // size stored in the shared settings.
        fps.Layout.SaveSize(fps);

        var layout = Create();
        Assert.Equal((2, 200.0), (Tile(layout, "Fps").Span, Tile(layout, "Fps").Height));
        layout.ResetSizes.Execute(null);

        // ResetSizes drops the whole size map to null and puts back per-tile defaults, which
        // differ by tile: Fps 1 by 130, Ram 1 by 250.
        Assert.Null(_settings.DashboardSizes);
        Assert.Equal((1, 130.0), (Tile(layout, "Fps").Span, Tile(layout, "Fps").Height));
        Assert.Equal((1, 250.0), (Tile(layout, "Ram").Span, Tile(layout, "Ram").Height));
        Assert.Equal(2, _saves);
    }
}
