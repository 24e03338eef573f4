/*
 * Tests ViewLayout, the placement of elements on a fixed area for each stage. Complete fills and
 * clamps a saved layout from the stage's standard one. Moves and alignments return new layouts,
 * and SnapMove pulls a moving box onto nearby edges.
 */
using Xunit;

namespace Encore.Tests;

public class ViewLayoutTests
{
    [Fact]
    public void CompleteFillsMissingElementsAndClamps()
    {
        // Margin 500 clamps to 60, size 1000 to 72 and width 10 to 60. X 5 is pulled in so the
        // title's right edge meets AreaW, and a null layout gives the standard one.
        var saved = new ViewLayout { Margin = 500 };
        saved.Items[Element.Title] = new Item { X = 5, Size = 1000, Width = 10 };
        var l = ViewLayout.Complete(saved, Stage.Cover);
        Assert.Equal(ViewLayout.All.Length, l.Items.Count);
        Assert.Equal(ViewLayout.Standard(Stage.Cover)[Element.Artwork].X, l[Element.Artwork].X);
        Assert.Equal((60.0, 72.0, 60.0), (l.Margin, l[Element.Title].Size, l[Element.Title].Width));
        Assert.Equal(ViewLayout.AreaW, l.Frame(Element.Title).MaxX, 6);
        Assert.Equal(ViewLayout.Standard(Stage.Lyrics)[Element.Lyrics].X, ViewLayout.Complete(null, Stage.Lyrics)[Element.Lyrics].X);
    }

    [Fact]
    public void AMoveKeepsTheGroupOnScreen()
    {
        var std = ViewLayout.Standard(Stage.Player);
        // A drag far to the left stops with the group's left edge at 0 while the downward shift of
        // 20 still applies; recentring brings it home.
        var moved = std.Moved(ViewLayout.PlayerElements, std, -5000, 20);
        Assert.Equal(0, moved.Bounds(ViewLayout.PlayerElements)!.Value.MinX, 6);
        Assert.Equal(std.Bounds(ViewLayout.PlayerElements)!.Value.MinY + 20, moved.Bounds(ViewLayout.PlayerElements)!.Value.MinY, 6);
        Assert.False(moved.PlayerIsHome(Stage.Player));
        Assert.True(moved.PlayerRecentred(Stage.Player).PlayerIsHome(Stage.Player));
    }

    [Theory]
    [InlineData(Edge.Left)]
    [InlineData(Edge.Right)]
    [InlineData(Edge.Bottom)]
    public void AlignLinesUpShownElements(Edge edge)
    {
        var std = ViewLayout.Standard(Stage.Cover);
        Element[] pair = [Element.Artwork, Element.Title];
        var l = std.Aligned(pair, edge);
        double Side(Box b) => edge switch { Edge.Left => b.MinX, Edge.Right => b.MaxX, _ => b.MaxY };
        Assert.Equal(Side(l.Frame(Element.Artwork)), Side(l.Frame(Element.Title)), 6);
        // With the second one hidden there is nothing to line up with.
        Assert.Same(std, std.Aligned([Element.Artwork, Element.Bars, Element.Lyrics], edge));
    }

    [Fact]
    public void MovesSnapToNearbyLines()
    {
        var other = new Box(100, 100, 200, 50);
        // A shift of 97 brings the box's left edge within 5 of the other box's edge at 100, so dx
        // snaps to 100 and that line is reported. At 90 the gap is 10, so dx stays 90.
        var snap = ViewLayout.SnapMove(new Box(0, 300, 80, 40), 97, 0, [other], 5);
        Assert.Equal((100.0, 0.0), (snap.Dx, snap.Dy));
        Assert.Equal([100.0], snap.Vertical);
        Assert.Equal(90.0, ViewLayout.SnapMove(new Box(0, 300, 80, 40), 90, 0, [other], 5).Dx);
    }
}
