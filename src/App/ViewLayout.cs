/*
 * Holds each element's item for a 1920x1080 reference area, with centres stored as fractions of
 * it, and derives drawn sizes, frames and the card around the player from those items. The editing
 * operations (moving, snapping, aligning, recentring, clamping) build their results on clones
 * rather than changing the layout they're called on. Standard supplies the starting arrangement
 * for each stage, and Complete fills in a saved layout's missing elements from it before clamping
 * the result. LayoutSet keeps one layout per stage, and its Repair runs Complete on all three.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Encore;

/// <summary>
/// The view's layout: each element's position (centre, as a fraction of the
/// 1920x1080 reference area), size and alignment, plus the card's margin and
/// backdrop.
/// </summary>
public sealed class ViewLayout
{
    /// <summary>
    /// X and Y are fractions of these: pixel = X * AreaW, so X = 0.5 is 960 px.
    /// </summary>
    public const double AreaW = 1920, AreaH = 1080;
    /// <summary>
    /// Enum order; Shown and Clamped visit elements in this order.
    /// </summary>
    public static readonly Element[] All = (Element[])Enum.GetValues(typeof(Element));
    /// <summary>
    /// Everything but Clock and Date; these make up the card.
    /// </summary>
    public static readonly Element[] PlayerElements = All.Where(IsPlayer).ToArray();

    double margin = 22;
    public double Margin { get => margin; set => margin = value; }
    public Backdrop Background { get; set; }

    /// <summary>
    /// May lack entries; the indexer stands in for missing ones.
    /// </summary>
    public Dictionary<Element, Item> Items { get; set; } = new();

    public Item this[Element e]
    {
        // A missing element gets a new invisible item that isn't stored, so changes made to it are
        // lost; only the setter adds an entry.
        get => Items.TryGetValue(e, out var i) ? i : new Item { Visible = false };
        set => Items[e] = value;
    }

    public IEnumerable<Element> Shown => All.Where(e => this[e].Visible);

    public ViewLayout Clone()
    {
        // Each item is copied through its own Clone before it goes into the new dictionary.
        var c = new ViewLayout { Background = Background, Margin = Margin };
        foreach (var (k, v) in Items)
            c.Items[k] = v.Clone();
        return c;
    }

    // --- geometry ---------------------------------------------------------

    /// <summary>
    /// The size an element occupies when drawn: width x height in pixels of
    /// the reference area.
    /// </summary>
    public (double W, double H) Size(Element e)
    {
        Item it = this[e];
        // Clock at size 132: width round(409.2) = 409, height ceil(153.12) = 154. Text lines take
        // their set width and 1.34x size as height, so a Title of 15 is 21 high. The default arm
        // also covers any other element value.
        return e switch
        {
            Element.Clock => (Math.Round(it.Size * 3.1), Math.Ceiling(it.Size * 1.16)),
            Element.Date or Element.Title or Element.Artist or Element.Album => (it.Width, Math.Ceiling(it.Size * 1.34)),
            Element.Artwork => (it.Size, it.Size),
            Element.Bars => (Math.Round(it.Size * 1.55), it.Size),
            Element.Progress => (it.Width, Math.Ceiling(it.Size * 2)),
            Element.Times => (it.Width, Math.Ceiling(it.Size * 1.3)),
            Element.Controls => (Math.Round(it.Size * 5.7), Math.Ceiling(it.Size * 1.36)),
            Element.Shortcuts => (it.Width, Math.Ceiling(it.Size * 1.75)),
            _ => (it.Width, it.Height)  // Lyrics
        };
    }

    /// <summary>The rectangle an element occupies at its anchor point.</summary>
    public Box Frame(Element e)
    {
        (double w, double h) = Size(e);
        Item it = this[e];
        // X and Y are the centre: the standard Player artwork at (809, 541) px with size 58 gives
        // the box (780, 512, 58, 58).
        return new Box(it.X * AreaW - w / 2, it.Y * AreaH - h / 2, w, h);
    }

    public static bool IsPlayer(Element e) => e != Element.Clock && e != Element.Date;

    /// <summary>The size slider's range per element.</summary>
    public static (double Min, double Max) SizeRange(Element e) => e switch
    {
        Element.Clock => (24, 320),
        Element.Date => (10, 80),
        Element.Artwork => (36, 520),
        Element.Title or Element.Artist or Element.Album => (9, 72),
        Element.Times => (8, 22),
        Element.Lyrics => (12, 52),
        Element.Bars => (10, 44),
        Element.Progress => (3, 14),
        Element.Controls => (14, 56),
        _ => (10, 34)  // Shortcuts
    };

    /// <summary>Width matters for text wrap and the progress and lyrics
    /// boxes; point-sized text, artwork and bars have a natural width.</summary>
    public static bool HasWidth(Element e) =>
        e != Element.Clock && e != Element.Artwork && e != Element.Bars && e != Element.Controls;

    /// <summary>Union of the positions of the specified shown elements;
    /// <see langword="null"/> if none is shown.</summary>
    public Box? Bounds(IEnumerable<Element> elements)
    {
        Box? r = null;
        // Hidden elements are skipped, so a list with nothing shown yields null.
        foreach (Element e in elements.Where(e => this[e].Visible))
            r = r is { } a ? a.Union(Frame(e)) : Frame(e);
        return r;
    }

    /// <summary>The card: the visible player elements' bounds plus the
    /// margin, clipped to the reference area.</summary>
    public Box? Card()
    {
        if (Bounds(PlayerElements) is not { } b) return null;
        // Clipping stops the card at the area edges: bounds starting at x = 10 with margin 22 give
        // x = 0, and the width shrinks to match.
        double x = Math.Max(0, b.X - Margin), y = Math.Max(0, b.Y - Margin);
        return new Box(x, y, Math.Min(AreaW, b.MaxX + Margin) - x, Math.Min(AreaH, b.MaxY + Margin) - y);
    }

    /// <summary>A copy with every value forced into the application's
    /// reference area: margin to 0-60, size within the element's range,
    /// width up to the whole area, height 80-972, corner 0-0.5, spacing
    /// 0-40, and each element kept on screen.</summary>
    public ViewLayout Clamped()
    {
        ViewLayout l = Clone();
        l.Margin = Math.Clamp(Margin, 0, 60);
        foreach (Element e in All)
        {
            // Elements without an entry are skipped, not added.
            if (!l.Items.TryGetValue(e, out Item? i))
                continue;
            (double lo, double hi) = SizeRange(e);
            // Size and width are clamped first, so the on-screen check below uses the clamped
            // size.
            i.Size = Math.Clamp(i.Size, lo, hi);
            if (HasWidth(e))
                i.Width = Math.Clamp(i.Width, e == Element.Lyrics ? 160 : 60, AreaW);
            // Applied to every element, though Size reads Height only for Lyrics.
            i.Height = Math.Clamp(i.Height, 80, 972);
            i.Corner = Math.Clamp(i.Corner, 0, 0.5);
            i.Spacing = Math.Clamp(i.Spacing, 0, 40);
            (double w, double h) = l.Size(e);
            // Half the element's extent as a fraction: a width of 400 gives hx ≈ 0.104, so X stays
            // within 0.104 to 0.896. The 0.5 cap centres anything wider than the area.
            double hx = Math.Min(0.5, w / AreaW / 2), hy = Math.Min(0.5, h / AreaH / 2);
            i.X = Math.Clamp(i.X, hx, 1 - hx);
            i.Y = Math.Clamp(i.Y, hy, 1 - hy);
        }
        return l;
    }

    /// <summary>Moves the given elements together, <paramref name="dx"/> and
    /// <paramref name="dy"/> pixels from <paramref name="start"/>'s
    /// positions, with the group held on screen.</summary>
    public ViewLayout Moved(IReadOnlyCollection<Element> elements, ViewLayout start, double dx, double dy)
    {
        // Only visible elements shape the bounds; if none of the given elements is shown, the
        // layout comes back unchanged.
        if (start.Bounds(elements) is not { } b)
            return this;
        // Limits the shift so the group's box stays inside the area: with MaxX at 1900 a dx of 50
        // becomes 20.
        dx = Math.Min(AreaW - b.MaxX, Math.Max(-b.MinX, dx));
        dy = Math.Min(AreaH - b.MaxY, Math.Max(-b.MinY, dy));
        ViewLayout l = Clone();
        foreach (Element e in elements)
        {
            // Positions are taken from start, not from this, so repeated calls during a drag with
            // a growing dx don't add up. Hidden elements in the list move too.
            Item it = start[e].Clone();
            // The per-item clamp on the centre still applies after the group limit.
            it.X = Math.Clamp(it.X + dx / AreaW, 0, 1);
            it.Y = Math.Clamp(it.Y + dy / AreaH, 0, 1);
            l.Items[e] = it;
        }
        return l;
    }

    /// <summary>Snaps a moving box the last few pixels onto anything it
    /// lines up with: the window's middle or a line through the other
    /// elements' edges and middles.</summary>
    public static Snap SnapMove(Box moving, double dx, double dy, IReadOnlyList<Box> others, double threshold)
    {
        // The window's centre lines on each axis, plus the left, middle and right (top, middle and
        // bottom) of every other box.
        var vs = new List<double> { AreaW / 2 };
        var hs = new List<double> { AreaH / 2 };
        foreach (Box b in others)
        {
            vs.Add(b.MinX);
            vs.Add(b.MidX);
            vs.Add(b.MaxX);
            hs.Add(b.MinY);
            hs.Add(b.MidY);
            hs.Add(b.MaxY);
        }
        (double px, List<double> guidesX) = SnapAxis(new[] { moving.MinX, moving.MidX, moving.MaxX }, vs, dx, threshold);
        (double py, List<double> guidesY) = SnapAxis(new[] { moving.MinY, moving.MidY, moving.MaxY }, hs, dy, threshold);
        // The two axes snap independently; each returns its own guide lines.
        return new Snap { Dx = px, Dy = py, Vertical = guidesX, Horizontal = guidesY };
    }

    internal static (double Snapped, List<double> Guides) SnapAxis(double[] anchors, List<double> targets, double delta, double threshold)
    {
        double? best = null;
        foreach (double a in anchors)
            foreach (double t in targets)
            {
                // s is how much more the anchor, moved by delta, must travel to land on t; the
                // smallest within the threshold wins, and on a tie the first one found is kept.
                double s = t - (a + delta);
                if (Math.Abs(s) <= threshold && (best is null || Math.Abs(s) < Math.Abs(best.Value)))
                    best = s;
            }
        if (best is null)
            return (delta, new List<double>());
        // Example: anchor 100, delta 47, target 150, threshold 6 give s = 3, so snapped = 50.
        double snapped = delta + best.Value;
        // Every target that any anchor now meets within half a pixel becomes a guide, rounded to
        // the half pixel, deduplicated and sorted, so coinciding lines all show.
        var guides = targets.Where(t => anchors.Any(a => Math.Abs(a + snapped - t) < 0.5))
                            .Select(t => Math.Round(t * 2) / 2).Distinct().OrderBy(t => t).ToList();
        return (snapped, guides);
    }

    /// <summary>The player's content moved so that its centre is the
    /// window's centre per the standard arrangement.</summary>
    public ViewLayout PlayerRecentred(Stage stage)
    {
        // Compares centres with the standard arrangement's visible player elements, whose
        // visibility may differ from this layout's; if either side has nothing shown, the layout
        // is returned as is.
        if (Bounds(PlayerElements) is not { } mine || Standard(stage).Bounds(PlayerElements) is not { } home)
            return this;
        // Goes through Moved, so the group is held on screen and can stop short of the target
        // centre.
        return Moved(PlayerElements, this, home.MidX - mine.MidX, home.MidY - mine.MidY);
    }

    public bool PlayerIsHome(Stage stage)
    {
        // With nothing shown on either side, the player counts as home.
        if (Bounds(PlayerElements) is not { } mine || Standard(stage).Bounds(PlayerElements) is not { } home)
            return true;
        // Within half a pixel on both axes.
        return Math.Abs(mine.MidX - home.MidX) < 0.5 && Math.Abs(mine.MidY - home.MidY) < 0.5;
    }

    /// <summary>Aligns the given elements (the shown ones): left, centre or
    /// right edge, or top, middle or bottom.</summary>
    public ViewLayout Aligned(IReadOnlyCollection<Element> elements, Edge edge)
    {
        List<Element> shown = elements.Where(e => this[e].Visible).ToList();
        // At least two shown elements are needed to align anything.
        if (shown.Count < 2 || Bounds(shown) is not { } b)
            return this;
        ViewLayout l = Clone();
        foreach (Element e in shown)
        {
            // Frames are read from this, not from the copy, so every shift is measured against the
            // original bounds. Each shown element has an entry, so l.Items[e] is present.
            Box f = Frame(e);
            Item it = l.Items[e];
            switch (edge)
            {
                // Example: bounds MinX 300 and a frame MinX 340 move X by -40 / 1920.
                case Edge.Left: it.X += (b.MinX - f.MinX) / AreaW; break;
                case Edge.CentreX: it.X += (b.MidX - f.MidX) / AreaW; break;
                case Edge.Right: it.X += (b.MaxX - f.MaxX) / AreaW; break;
                case Edge.Top: it.Y += (b.MinY - f.MinY) / AreaH; break;
                case Edge.CentreY: it.Y += (b.MidY - f.MidY) / AreaH; break;
                default: it.Y += (b.MaxY - f.MaxY) / AreaH; break;  // Bottom
            }
        }
        // Clamped holds each aligned element on screen.
        return l.Clamped();
    }

    // --- standard layouts --------------------------------------------------

    internal static Item Placed(double x, double y, double size = 15, double width = 200,
                   double height = 300, Align align = Align.Leading, bool visible = true) => new()
        { Visible = visible, X = (560 + x) / AreaW, Y = (365 + y) / AreaH,
          Size = size, Width = width, Height = height, Align = align };

    /// <summary>The standard arrangement for a stage, in the reference area:
    /// the clock and its date line centred near the top, the other elements
    /// placed from the artwork's area.</summary>
    public static ViewLayout Standard(Stage stage)
    {
        // Clock and Date are visible only on the Player stage; the clock's centre sits 210 px down
        // and the date line's at 108 px.
        var Clock = new Item
            {
                Visible = stage == Stage.Player,
                X = 0.5, Y = 210 / AreaH, Size = 132, Align = Align.Center
            };
        var Date = new Item
            {
                Visible = stage == Stage.Player, X = 0.5, Y = 0.10, Size = 26,
                Width = 560, Align = Align.Center
            };
        var l = new ViewLayout();
        switch (stage)
        {
            case Stage.Player:
                l.Background = Backdrop.Glass;
                l.Margin = 22;
                // Placed offsets are pixels from (560, 365) in the reference area, so the artwork
                // at (249, 176) is centred at (809, 541). Album and Lyrics start hidden here.
                l.Items = new Dictionary<Element, Item>
                {
                    [Element.Clock] = Clock,
                    [Element.Date] = Date,
                    [Element.Artwork] = Placed(249, 176, 58),
                    [Element.Title] = Placed(405, 166, 15, 230),
                    [Element.Artist] = Placed(405, 186, 15, 230),
                    [Element.Album] = Placed(405, 205, 12, 230, align: Align.Leading, visible: false),
                    [Element.Bars] = Placed(567, 160, 17),
                    [Element.Progress] = Placed(400, 225, 7, 274),
                    [Element.Times] = Placed(400, 225, 11, 360),
                    [Element.Controls] = Placed(400, 265, 29),
                    [Element.Shortcuts] = Placed(400, 265, 16, 360),
                    [Element.Lyrics] = Placed(400, 215, 20, 360, 120, visible: false)
                };
                break;
            case Stage.Cover:
                l.Background = Backdrop.Cover;
                l.Margin = 28;
                l.Items = new Dictionary<Element, Item>
                {
                    [Element.Clock] = Clock,
                    [Element.Date] = Date,
                    [Element.Artwork] = Placed(200, 215, 280),
                    [Element.Title] = Placed(560, 135, 30, 360),
                    [Element.Artist] = Placed(560, 172, 24, 360),
                    [Element.Album] = Placed(560, 202, 14, 360),
                    [Element.Bars] = Placed(727, 100, 17, visible: false),
                    [Element.Progress] = Placed(560, 240, 7, 274),
                    [Element.Times] = Placed(560, 240, 11, 360),
                    [Element.Controls] = Placed(560, 292, 34),
                    [Element.Shortcuts] = Placed(560, 292, 19, 360),
                    [Element.Lyrics] = Placed(560, 330, 20, 360, 120, visible: false)
                };
                break;
            // Every stage other than Player and Cover gets this arrangement.
            default:  // Lyrics: stacked and left-aligned
                l.Background = Backdrop.Cover;
                l.Margin = 28;
                l.Items = new Dictionary<Element, Item>
                {
                    [Element.Clock] = Clock,
                    [Element.Date] = Date,
                    [Element.Artwork] = Placed(144, 145, 200),
                    [Element.Title] = Placed(144, 268),
                    [Element.Artist] = Placed(144, 287, 12),
                    [Element.Album] = Placed(144, 304, 11, align: Align.Leading, visible: false),
                    [Element.Bars] = Placed(231, 268, 14, align: Align.Leading, visible: false),
                    [Element.Progress] = Placed(144, 313, 7),
                    [Element.Times] = Placed(144, 329, 11),
                    [Element.Controls] = Placed(144, 366, 24),
                    [Element.Shortcuts] = Placed(144, 400, 14, align: Align.Leading, visible: false),
                    [Element.Lyrics] = Placed(519, 215, 28, 474, 340)
                };
                break;
        }
        return l;
    }

    public static ViewLayout Complete(ViewLayout? saved, Stage stage)
    {
        ViewLayout std = Standard(stage);
        // With nothing saved, the stage's standard layout is used as is.
        if (saved is null)
            return std;
        foreach (Element e in All)
        {
            // Writes straight into saved's own dictionary, adding the standard item for each
            // element the saved layout lacks.
            if (!saved.Items.ContainsKey(e))
                saved.Items[e] = std[e];
        }
        // Returns a clamped copy, so the caller must keep this return value.
        return saved.Clamped();
    }
}

/// <summary>
/// One layout per stage, each starting as that stage's standard arrangement.
/// </summary>
public sealed class LayoutSet
{
    public ViewLayout Player { get; set; } = ViewLayout.Standard(Stage.Player);
    public ViewLayout Cover { get; set; } = ViewLayout.Standard(Stage.Cover);
    public ViewLayout Lyrics { get; set; } = ViewLayout.Standard(Stage.Lyrics);

    public ViewLayout this[Stage stage]
    {
        // Any stage other than Player or Cover reads and writes Lyrics.
        get => stage == Stage.Player ? Player : stage == Stage.Cover ? Cover : Lyrics;
        set { if (stage == Stage.Player) Player = value; else if (stage == Stage.Cover) Cover = value; else Lyrics = value; }
    }

    public void Repair()
    {
        // Each property is replaced by Complete's copy; a null layout becomes the stage's standard
        // one.
        Player = ViewLayout.Complete(Player, Stage.Player);
        Cover = ViewLayout.Complete(Cover, Stage.Cover);
        Lyrics = ViewLayout.Complete(Lyrics, Stage.Lyrics);
    }
}
