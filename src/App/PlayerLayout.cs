namespace Encore;

/// <summary>The floating player's layouts.</summary>
public enum PlayerLayout
{
    Full,
    Compact,
    LyricsOnly,
    CoverOnly
}
