/*
 * Checks that PinBoard edits the caller's id list in place and judges limits and neighbours by the
 * visibility predicate alone. Each test subscribes counters to Changed or LimitReached, drives the
 * board, then inspects the same list object and the counts.
 */
using SistemIzleyici.Services;
using SistemIzleyici.ViewModels;
using Xunit;

namespace SistemIzleyici.Tests;

public sealed class PinBoardTests
{
    [Fact]
    public void Toggle_PinsAndUnpins_SlotSyncedBeforeChanged()
    {
        List<string> ids = ["A"];
        var board = new PinBoard(ids, _ => true);
        var slot = board["B"];
        List<bool> seen = [];
        // Reading IsPinned inside the handler shows that the slot, fetched before the id was
        // pinned, is already updated when Changed fires.
        board.Changed += () => seen.Add(slot.IsPinned);

        board.Toggle("B");
        Assert.Equal(["A", "B"], ids);
        board.Toggle("B");
        // Removing an absent id raises no Changed, so seen keeps exactly two entries.
        board.Remove("missing");

        Assert.Equal(["A"], ids);
        Assert.Equal([true, false], seen);
    }

    [Fact]
    public void Toggle_LimitCountsOnlyVisibleIds()
    {
        // One hidden id plus P1 to P9 makes nine visible pins: P10 brings that to ten and P11 is
        // refused.
        List<string> ids = ["hidden", .. Enumerable.Range(1, 9).Select(i => $"P{i}")];
        var board = new PinBoard(ids, id => id != "hidden");
        int limits = 0, changes = 0;
        board.LimitReached += () => limits++;
        board.Changed += () => changes++;

        board.Toggle("P10");   // 9 visible: the hidden id doesn't count
        board.Toggle("P11");   // 10 visible: refused

        Assert.Equal(11, ids.Count);
        Assert.DoesNotContain("P11", ids);
        Assert.Equal((1, 1), (limits, changes));
    }

    [Fact]
    public void Move_SwapsVisibleNeighboursAcrossAHiddenId()
    {
        List<string> ids = ["A", "x", "B"];
        var board = new PinBoard(ids, id => id != "x");
        int changes = 0;
        board.Changed += () => changes++;

        // Only visible ids count as neighbours, so A and B trade places while x keeps its slot.
        board.Move("A", 1);
        Assert.Equal(["B", "x", "A"], ids);
        board.Move("A", 1);    // already last among the visible: nothing

        Assert.Equal(["B", "x", "A"], ids);
        Assert.Equal(["B", "A"], board.Visible());
        Assert.Equal(1, changes);
    }

    [Fact]
    public void Reset_RefillsTheSameListWithDefaults()
    {
        List<string> ids = ["A", "B"];
        var board = new PinBoard(ids, _ => true);
        int changes = 0;
        board.Changed += () => changes++;

        board.Reset();

        Assert.Equal(PanelSettings.DefaultPins, ids);
        Assert.Equal(1, changes);
    }
}
