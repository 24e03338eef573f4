using Xunit;

namespace Encore.Tests;

public class LyricsTests
{
    [Fact]
    public void SyncedLyricsAreReadInTimeOrder()
    {
        var lines = LyricsService.ParseLrc("[ar:Someone]\n[00:12.00][01:30.50]Chorus\r\n[00:05:20] Intro \nno stamp here\n[00:20.125]");
        Assert.Equal(
            [new(0, 5.2, "Intro"), new(1, 12, "Chorus"), new(2, 20.125, ""), new(3, 90.5, "Chorus")],
            lines);
    }

    [Theory]
    [InlineData("Full Moon - Ear Eaters - Special Edition", "Full Moon")]
    [InlineData("Song (feat. Someone) [with Other]", "Song")]
    [InlineData("Song (Remix)", "Song (Remix)")]
    [InlineData(" - Dash First", "- Dash First")]
    public void TitlesAreCleanedForSearching(string title, string clean) => Assert.Equal(clean, LyricsService.CleanTitle(title));
}
