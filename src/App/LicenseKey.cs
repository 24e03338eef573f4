using System.Linq;

namespace Encore;

/// <summary>
/// The licence key as the buyer gives it: written by hand, then by a browser
/// or a mail client. The same shape — <c>ENCR-XXXXX-XXXXX-XXXXX-XXXXX</c> —
/// as the server's, and the same alphabet minus the look-alikes, so the two
/// normalise to the one lookup key.
/// </summary>
public static class LicenseKey
{
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>The canonical text of what was typed, or
    /// <see langword="null"/> if it isn't a key at all.</summary>
    public static string? Normalise(string? input)
    {
        // Over 64 characters is rejected before any work is done on it.
        if (input == null || input.Length > 64)
            return null;
        // Spaces, dashes and any non-ASCII letters or digits are dropped, so "encr 1234..." and
        // pasted forms match.
        string s = new(input.ToUpperInvariant().Where(c => c < 128 && char.IsLetterOrDigit(c)).ToArray());
        if (!s.StartsWith("ENCR", StringComparison.Ordinal))
            return null;
        s = s[4..].Replace('O', '0').Replace('I', '1').Replace('L', '1');
        if (s.Length != 20 || s.Any(c => Alphabet.IndexOf(c) < 0))
            return null;
        return $"ENCR-{string.Join("-", Enumerable.Range(0, 4).Select(i => s.Substring(i * 5, 5)))}";
    }

    /// <summary>Keeps the two ends of a key; anything that isn't in five
    /// parts is returned as it is.</summary>
    public static string Masked(string key)
    {
        string[] parts = key.Split('-');
        // Only the prefix and the last group stay readable.
        return parts.Length != 5 ? key : $"{parts[0]}-•••••-•••••-•••••-{parts[4]}";
    }
}
