namespace Encore;

/// <summary>Where the lyrics lookup for the current track stands.</summary>
public enum LyricsKind
{
    Idle,
    Loading,
    NotFound,
    Instrumental,
    Synced,
    Plain
}
