/*
 * Say.Duration reads typed lengths as seconds: a bare number is minutes, colons give m:s or h:m:s,
 * and units run largest first. Empty, zero or negative input, words, unknown units and units out
 * of order give null.
 */
using Xunit;

namespace Encore.Tests;

public class SayTests
{
    [Theory]
    [InlineData("5", 300.0)]
    [InlineData(" 2.5 ", 150.0)]
    [InlineData("1:30", 90.0)]
    [InlineData("1:02:03", 3723.0)]
    [InlineData("90s", 90.0)]
    [InlineData("1h 20m", 4800.0)]
    [InlineData("2H", 7200.0)]
    [InlineData("", null)]
    [InlineData("0", null)]
    [InlineData("-5", null)]
    [InlineData("soon", null)]
    [InlineData("1:xx", null)]
    [InlineData("5 parsecs", null)]
    [InlineData("20m 1h", null)]
    public void DurationsAreReadOrRefused(string text, double? seconds) => Assert.Equal(seconds, Say.Duration(text));
}
