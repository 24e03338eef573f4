namespace Encore;

/// <summary>Colours written as text.</summary>
public static class Hex
{
    /// <summary>True for "#RRGGBB", in either case.</summary>
    public static bool IsColour(string? text) =>
        text is { Length: 7 } && text[0] == '#' && text.Skip(1).All(char.IsAsciiHexDigit);
}
