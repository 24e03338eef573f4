namespace Encore;

/// <summary>
/// Vibrant colors off a thumbnail. Pure BGRA in, so it can be tested without a UI running.
/// </summary>
public static class Palette
{
    public readonly record struct Rgb(byte R, byte G, byte B);

    /// <summary>
    /// Two colors, vivid first, picked from twelve hue buckets. When no bucket holds enough
    /// saturated pixels, the answer is a muted pair.
    /// </summary>
    public static Rgb[] Vibrant(byte[] bgra)
    {
        const int buckets = 12;
        var count = new int[buckets];
        var best = new (double H, double S, double V, double Score)?[buckets];
        (double H, double S, double V) brightest = (0, 0, 0);
        double brightestV = -1;

        // Pixels are read four bytes at a time in B, G, R, A order; a trailing partial pixel is
        // ignored, and an empty buffer leaves every bucket empty and falls through to the muted
        // pair.
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            ToHsv(bgra[i + 2], bgra[i + 1], bgra[i], out double h, out double s, out double v);
            // This tracks the pixel with the highest value, so the muted fallback takes the hue of
            // the brightest pixel.
            if (v > brightestV) { brightestV = v; brightest = (h, s, v); }
            if (s <= 0.18 || v <= 0.18) continue;

            // Saturation does most of the work. Value gates very dark pixels and keeps a bright muddy brown
            // from beating a slightly dimmer genuinely saturated red.
            double score = s * (0.40 + v);
            // Hue runs from 0 up to but not including 1, so each bucket spans 30 degrees; the
            // clamp guards a hue that rounds up to exactly 1. Example: h = 0.55 gives bucket 6.
            int b = Math.Min(buckets - 1, (int)(h * buckets));
            count[b]++;
            if (!best[b].HasValue || score > best[b]!.Value.Score) best[b] = (h, s, v, score);
        }

        var ranked = new List<(int Bucket, double Weight, double H, double S, double V)>();
        for (int b = 0; b < buckets; b++)
        {
            // Weight is how often the hue turns up times how vivid it gets at its best, so a single
            // vivid pixel cannot win over a region of color.
            if (best[b].HasValue && count[b] >= 3)
                ranked.Add((b, count[b] * best[b]!.Value.Score, best[b]!.Value.H, best[b]!.Value.S, best[b]!.Value.V));
        }
        ranked = ranked.OrderByDescending(r => r.Weight).ToList();

        if (ranked.Count == 0)
        {
            // Black, white and gray cover is correctly muted. Keep the hue of the brightest pixel with
            // little saturation, so monochrome cover gets a monochrome backdrop.
            double s = Math.Min(brightest.S, 0.12);
            return new[] { FromHsv(brightest.H, s, 0.42), FromHsv(brightest.H, s, 0.20) };
        }

        var first = ranked[0];
        var a = Tuned(first.H, first.S, first.V, false);
        // The second stop takes a hue between two and ten buckets away, so the gradient is truly two-tone;
        // failing that, it is a deeper shade of the first.
        foreach (var c in ranked.Skip(1))
        {
            int diff = Math.Abs(c.Bucket - first.Bucket);
            // Bucket distance is not wrapped around the hue circle, so buckets 0 and 11 count as
            // eleven apart and are never paired as a two-tone gradient.
            if (diff >= 2 && diff <= 10)
                return new[] { a, Tuned(c.H, c.S, c.V, true) };
        }
        // Value is scaled down before tuning, though Tuned then clamps it into the 0.30 to 0.42
        // band anyway.
        return new[] { a, Tuned(first.H, first.S, first.V * 0.6, true) };
    }

    /// <summary>
    /// Both returned colors end up as backgrounds behind text. Saturation and value are forced into a band
    /// where the colors stay recognizable but the text stays readable; value is lower for the second
    /// gradient stop so the gradient actually gets deeper rather than flat.
    /// </summary>
    private static Rgb Tuned(double h, double s, double v, bool deeper)
    {
        double ss = Math.Min(0.90, Math.Max(0.45, s));
        double vv = Math.Min(deeper ? 0.42 : 0.62, Math.Max(0.30, v));
        return FromHsv(h, ss, vv);
    }

    public static void ToHsv(byte r8, byte g8, byte b8, out double h, out double s, out double v)
    {
        double r = r8 / 255.0, g = g8 / 255.0, b = b8 / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double d = max - min;
        v = max;
        s = max <= 0 ? 0 : d / max;
        if (d <= 0) { h = 0; return; }
        if (max == r) h = ((g - b) / d + (g < b ? 6 : 0)) / 6;
        else if (max == g) h = ((b - r) / d + 2) / 6;
        else h = ((r - g) / d + 4) / 6;
        if (h >= 1.0) h -= 1.0;
    }

    public static Rgb FromHsv(double h, double s, double v)
    {
        double x = ((h % 1.0) + 1.0) % 1.0 * 6.0;
        int i = (int)Math.Floor(x);
        double f = x - i;
        double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        double r, g, b;
        switch (i % 6)
        {
            case 0: r = v; g = t; b = p; break;
            case 1: r = q; g = v; b = p; break;
            case 2: r = p; g = v; b = t; break;
            case 3: r = p; g = q; b = v; break;
            case 4: r = t; g = p; b = v; break;
            default: r = v; g = p; b = q; break;
        }
        return new Rgb(ToByte(r), ToByte(g), ToByte(b));
    }

    private static byte ToByte(double x) => (byte)Math.Max(0, Math.Min(255, Math.Round(x * 255)));
}
