/*
 * Tests LyricsService in four steps: reading LRC text into timed lines, cleaning titles before a
 * search, turning one search record into synced, plain or instrumental lyrics, and picking the
 * best record for a track of known length.
 */
using Xunit;

namespace Encore.Tests;

public class LyricsTests
{
    [Fact]
    public void SyncedLyricsAreReadInTimeOrder()
    {
        // One line may carry several stamps, each giving its own entry. Tag lines and unstamped
        // text are dropped, and text is trimmed. A colon before the hundredths reads like a dot.
        // Lines are sorted by time and numbered after sorting.
        var lines = LyricsService.ParseLrc("[ar:Someone]\n[00:12.00][01:30.50]Chorus\r\n[00:05:20] Intro \nno stamp here\n[00:20.125]");
        Assert.Equal(
            [new(0, 5.2, "Intro"), new(1, 12, "Chorus"), new(2, 20.125, ""), new(3, 90.5, "Chorus")],
            lines);
    }

    /// <summary>
    /// Cleaning cuts at " - " once text precedes it and drops feat., with and remaster brackets,
    /// but keeps other brackets such as (Remix).
    /// </summary>
    [Theory]
    [InlineData("Full Moon - Ear Eaters - Special Edition", "Full Moon")]
    [InlineData("Song (feat. Someone) [with Other]", "Song")]
    [InlineData("The Killing Moon (2021 Remaster)", "The Killing Moon")]
    [InlineData("Song (Remix)", "Song (Remix)")]
    [InlineData(" - Dash First", "- Dash First")]
    public void TitlesAreCleanedForSearching(string title, string clean) => Assert.Equal(clean, LyricsService.CleanTitle(title));

    private static LyricsService.Entry Entry(string json) => LyricsService.Read(System.Text.Json.JsonDocument.Parse(json).RootElement);

    [Fact]
    public void AnswersAreReadAsInstrumentalSyncedOrPlain()
    {
        Assert.Equal(LyricsKind.Instrumental, LyricsService.Interpret(Entry("""{"instrumental":true,"plainLyrics":"la"}"""))!.Kind);
        Assert.Equal(LyricsKind.Synced, LyricsService.Interpret(Entry("""{"syncedLyrics":"[00:01.00]Hi","plainLyrics":"Hi"}"""))!.Kind);
        // An LRC that tags nothing falls through to the plain text; a record with neither shows nothing.
        Assert.Equal("Hi", LyricsService.Interpret(Entry("""{"syncedLyrics":"Hi","plainLyrics":"Hi"}"""))!.PlainText);
        Assert.Null(LyricsService.Interpret(Entry("""{"plainLyrics":null,"duration":"x"}""")));
    }

    [Fact]
    public void SearchResultsPreferSyncedVersionsTimedForTheTrack()
    {
        // Synced beats plain, and among synced records the nearer duration wins. 8 seconds off
        // still counts but 60 off does not. With a length of 0, the synced record is still picked.
        var plain = Entry("""{"duration":200,"plainLyrics":"p"}""");
        var far = Entry("""{"duration":208,"syncedLyrics":"[00:01.00]far"}""");
        var near = Entry("""{"duration":201,"syncedLyrics":"[00:01.00]near"}""");
        Assert.Same(near, LyricsService.PickBest([plain, far, near], 200));
        Assert.Same(far, LyricsService.PickBest([plain, far], 200));
        Assert.Same(plain, LyricsService.PickBest([plain, Entry("""{"duration":260,"syncedLyrics":"x"}""")], 200));
        Assert.Same(far, LyricsService.PickBest([plain, far], 0));
    }
}
