/*
 * Plain holder of a track's id, title, artist and album strings.
 */
namespace Encore;

public sealed class TrackInfo
{
    public string Id = "";
    public string Title = "";
    public string Artist = "";
    public string Album = "";
}
