/*
 * Checks that Hotkeys.Parse turns typed combos into a modifier mask and key code. It refuses
 * combos that lack Ctrl, Alt or Win, or that lack a real key. It also checks that every code
 * Hotkeys.Name names parses back to itself.
 */
using Xunit;

namespace Encore.Tests;

public class HotkeysTests
{
    [Theory]
    [InlineData("Ctrl+Alt+M", 3u, 0x4Du)]
    [InlineData("Win+Shift+F5", 12u, 0x74u)]
    [InlineData("alt + 1", 1u, 0x31u)]
    public void CombosReadAsWindowsCodes(string text, uint modifiers, uint key)
    {
        Assert.True(Hotkeys.Parse(text, out var m, out var k));
        Assert.Equal((modifiers, key), (m, k));
    }

    [Theory]
    [InlineData("Shift+M")]
    [InlineData("M")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+Hyper+M")]
    [InlineData("Ctrl+Nothing")]
    [InlineData("")]
    public void CombosWithoutCtrlAltOrWinOrAKeyAreRefused(string text) => Assert.False(Hotkeys.Parse(text, out _, out _));

    [Fact]
    public void EveryNamedKeyReadsBack()
    {
        // Walks every code below 0xFF and skips codes with an empty name; each remaining name must
        // parse back to its own code under Ctrl.
        for (uint code = 1; code < 0xFF; code++)
            if (Hotkeys.Name(code) is { Length: > 0 } name)
                Assert.True(Hotkeys.Parse("Ctrl+" + name, out _, out var key) && key == code, name);
    }
}
