namespace Encore;

/// <summary>
/// The text form of a shortcut, "Ctrl+Alt+M", and the Windows codes it stands for. Pure, so the
/// rules can be tested without a window.
/// </summary>
public sealed partial class Hotkeys
{
    // RegisterHotKey's modifier flags.
    private const uint Alt = 1, Ctrl = 2, Shift = 4, Win = 8;

    private static readonly Dictionary<string, uint> Named = new()
    {
        ["Tab"] = 0x09, ["Enter"] = 0x0D, ["Pause"] = 0x13, ["Esc"] = 0x1B, ["Space"] = 0x20,
        ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["End"] = 0x23, ["Home"] = 0x24,
        ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
        ["Num*"] = 0x6A, ["NumPlus"] = 0x6B, ["Num-"] = 0x6D, ["Num."] = 0x6E, ["Num/"] = 0x6F,
        [";"] = 0xBA, ["="] = 0xBB, [","] = 0xBC, ["-"] = 0xBD, ["."] = 0xBE, ["/"] = 0xBF, ["`"] = 0xC0,
        ["["] = 0xDB, ["\\"] = 0xDC, ["]"] = 0xDD, ["'"] = 0xDE,
    };

    /// <summary>The name of a virtual key, or "" for a key Encore has no name for.</summary>
    public static string Name(uint key) => key switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)key).ToString(),
        >= 0x60 and <= 0x69 => "Num" + (key - 0x60),
        >= 0x70 and <= 0x87 => "F" + (key - 0x6F),
        _ => Named.FirstOrDefault(n => n.Value == key).Key ?? "",
    };

    /// <summary>
    /// Reads "Ctrl+Shift+K" into RegisterHotKey's modifiers and key. A shortcut needs Ctrl, Alt or
    /// Win: Shift alone, or no modifier, would take a key from typing in every program.
    /// </summary>
    public static bool Parse(string? text, out uint modifiers, out uint key)
    {
        modifiers = 0;
        key = 0;
        var parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries);
        foreach (var part in parts[..^1])
        {
            var flag = part.ToLowerInvariant() switch { "ctrl" => Ctrl, "alt" => Alt, "shift" => Shift, "win" => Win, _ => 0u };
            if (flag == 0) return false;
            modifiers |= flag;
        }
        var name = parts[^1];
        for (uint code = 1; code < 0xFF && name.Length > 0; code++)
            if (string.Equals(Name(code), name, StringComparison.OrdinalIgnoreCase)) key = code;
        return key != 0 && (modifiers & (Ctrl | Alt | Win)) != 0;
    }
}
