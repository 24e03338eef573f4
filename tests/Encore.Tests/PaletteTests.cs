/*
 * Checks Palette.Vibrant, which reads raw BGRA pixel bytes and returns a pair of colours: the
 * leading vivid hue first, then a second one.
 */
using Xunit;

namespace Encore.Tests;

public class PaletteTests
{
    /// <summary>
    /// Builds four bytes per pixel with full alpha, repeating each colour for its run count.
    /// </summary>
    private static byte[] Pixels(params (byte R, byte G, byte B, int Count)[] runs) =>
        runs.SelectMany(r => Enumerable.Repeat(new byte[] { r.B, r.G, r.R, 255 }, r.Count).SelectMany(p => p)).ToArray();

    private static double Hue(Palette.Rgb c)
    {
        Palette.ToHsv(c.R, c.G, c.B, out double h, out _, out _);
        return h;
    }

    [Fact]
    public void TheCommonestVividHueLeadsAndADistantHueFollows()
    {
        // Grey is the largest run but is passed over. Red leads at hue 0 as the commoner vivid
        // colour, and blue follows at 2/3 on a 0 to 1 scale.
        var c = Palette.Vibrant(Pixels((220, 30, 30, 20), (30, 30, 220, 10), (128, 128, 128, 50)));
        Assert.Equal(0, Hue(c[0]), 2);
        Assert.Equal(2 / 3.0, Hue(c[1]), 2);
    }

    [Fact]
    public void OneHueGivesADeeperShadeOfItself()
    {
        var c = Palette.Vibrant(Pixels((30, 200, 30, 10)));
        Assert.Equal(Hue(c[0]), Hue(c[1]), 2);
        Assert.True(c[1].G < c[0].G);
    }

    [Fact]
    public void GreyOrTooFewPixelsGiveAMutedPair()
    {
        // Grey pixels, only two pixels, or no bytes all give a near-grey pair whose second colour
        // is darker.
        foreach (var bgra in new[] { Pixels((200, 200, 200, 30)), Pixels((220, 30, 30, 2)), [] })
        {
            var c = Palette.Vibrant(bgra);
            Assert.All(c, x => Assert.True(Math.Max(x.R, Math.Max(x.G, x.B)) - Math.Min(x.R, Math.Min(x.G, x.B)) < 20));
            Assert.True(c[1].R < c[0].R);
        }
    }
}
