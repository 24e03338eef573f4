namespace Encore;

/// <summary>An element of a Music View sheet. The order is the draw and hit-test order.</summary>
public enum Element
{
    Clock,
    Date,
    Artwork,
    Title,
    Artist,
    Album,
    Bars,
    Progress,
    Times,
    Controls,
    Shortcuts,
    Lyrics
}
