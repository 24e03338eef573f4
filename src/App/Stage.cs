namespace Encore;

/// <summary>The three Music View views; the hub stores them by name.</summary>
public enum Stage
{
    Player,
    Cover,
    Lyrics
}
