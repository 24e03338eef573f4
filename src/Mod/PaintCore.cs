/*
 * Every painter allocates its own RGBA byte buffer, four bytes per pixel in rows from top to
 * bottom. It measures each pixel centre against a distance field and turns that distance into a
 * coverage value, which Put multiplies into alpha. Colour channels stay unscaled, so the output is
 * straight alpha rather than premultiplied. ArrowUp, ArrowDown, Cross and Plus build segment
 * arrays for Lines, and Arc and Thorn build tapered strokes that only Fleur measures through
 * StrokeDist. No state is shared, so every call is independent.
 */
using System;
using System.Collections.Generic;

namespace Encore;

/// <summary>
/// Software rasteriser for the icon set: every shape is composed here from plain math, so no image
/// library or font is needed. Strokes are antialiased by their distance to the segment.
/// </summary>
internal static class PaintCore
{
    /// <summary>
    /// The side is the diameter plus four pixels. For example, radius 10 gives a 24-pixel square,
    /// and callers can use this to size or lay out the buffer Rounded returns.
    /// </summary>
    internal static int RoundedSize(int radius) => radius * 2 + 4;

    /// <summary>Rounded rectangle, rows top to bottom.</summary>
    internal static byte[] Rounded(int radius, Rgba fill, Rgba border, int borderWidth)
    {
        int n = RoundedSize(radius);
        byte[] px = new byte[n * n * 4];
        float half = n / 2f;
        // The shape is a box with straight half-extent corner, rounded by radius, so its outline
        // reaches half and touches the image edges. With radius 10 and n 24, corner is 2, leaving
        // a 4-pixel flat run on each side.
        float corner = half - radius;
        for (int row = 0; row < n; ++row)
        {
            for (int col = 0; col < n; ++col)
            {
                float qx = Math.Abs(col + 0.5f - half) - corner;
                float qy = Math.Abs(row + 0.5f - half) - corner;
                // This is the signed distance to the rounded box: negative inside, zero on the
                // outline and positive outside. Coverage then ramps from 1 to 0 over one pixel
                // centred on the outline.
                float outside = (float)Math.Sqrt(Math.Max(qx, 0f) * Math.Max(qx, 0f)
                                               + Math.Max(qy, 0f) * Math.Max(qy, 0f))
                              + Math.Min(Math.Max(qx, qy), 0f) - radius;
                float coverage = Clamp01(0.5f - outside);
                // The border band is the last borderWidth pixels inside the outline. With
                // borderWidth 2, a pixel at outside -1 gets mix 1 (border) and one at -3 gets 0
                // (fill). A fully transparent border is skipped because blending it would fade the
                // fill's alpha near the edge.
                float edge = border.A > 0f ? Clamp01(0.5f + outside + borderWidth) : 0f;
                Put(px, (row * n + col) * 4, Blend(fill, border, edge), coverage);
            }
        }
        return px;
    }

    /// <summary>
    /// Lines between pairs of points, given as groups of four numbers (x0 y0 x1 y1).
    /// </summary>
    internal static byte[] Lines(int n, float[] segments, float halfWidth, Rgba color)
    {
        byte[] px = new byte[n * n * 4];
        float half = n / 2f;
        for (int row = 0; row < n; ++row)
        {
            for (int col = 0; col < n; ++col)
            {
                // Coordinates are centred on the image, so segment endpoints are given relative to
                // the middle, with y growing downward.
                float x = col + 0.5f - half;
                float y = row + 0.5f - half;
                float dist = float.MaxValue;
                // A trailing group of fewer than four numbers is ignored. With no segments, dist
                // stays at MaxValue and the image comes out fully transparent.
                for (int i = 0; i + 3 < segments.Length; i += 4)
                {
                    float d = DistToSegment(x, y, segments[i], segments[i + 1], segments[i + 2], segments[i + 3]);
                    dist = Math.Min(dist, d);
                }
                // A pixel is fully covered within halfWidth of the nearest segment and fades to
                // nothing one pixel further out.
                Put(px, (row * n + col) * 4, color, Clamp01(halfWidth + 0.5f - dist));
            }
        }
        return px;
    }

    /// <summary>
    /// Segment lists in units of q around the centre, meant for Lines. Because y grows downward,
    /// ArrowUp's apex at -0.55q sits above its two ends at +0.5q, which makes a chevron pointing
    /// up.
    /// </summary>
    internal static float[] ArrowUp(float q) => new[] { -q, q * .5f, 0f, -q * .55f, 0f, -q * .55f, q, q * .5f };
    internal static float[] ArrowDown(float q) => new[] { -q, -q * .5f, 0f, q * .55f, 0f, q * .55f, q, -q * .5f };

    /// <summary>
    /// Cross draws two diagonals reaching 0.8q, and Plus draws a horizontal and a vertical bar of
    /// half-length q.
    /// </summary>
    internal static float[] Cross(float q) => new[] { -q * .8f, -q * .8f, q * .8f, q * .8f, -q * .8f, q * .8f, q * .8f, -q * .8f };
    internal static float[] Plus(float q) => new[] { -q, 0f, q, 0f, 0f, -q, 0f, q };

    /// <summary>A diamond outline around a filled diamond core.</summary>
    internal static byte[] Diamond(int n, float outer, float inner, float halfWidth, Rgba color)
    {
        byte[] px = new byte[n * n * 4];
        float half = n / 2f;
        for (int row = 0; row < n; ++row)
        {
            for (int col = 0; col < n; ++col)
            {
                // The sum of absolute offsets is constant along a diamond. Dividing by the square
                // root of two turns a difference in that sum into a true perpendicular distance to
                // the diamond's edge.
                float dist = Math.Abs(col + 0.5f - half) + Math.Abs(row + 0.5f - half);
                float o = Clamp01(halfWidth + 0.5f - Math.Abs(dist - outer) / 1.41421356f);
                float i = Clamp01(0.5f - (dist - inner) / 1.41421356f);
                Put(px, (row * n + col) * 4, color, Math.Max(o, i));
            }
        }
        return px;
    }

    /// <summary>Horizontal line that fades toward one end.</summary>
    internal static byte[] FadingLine(int width, Rgba color, float power)
    {
        byte[] px = new byte[width * 4];
        for (int col = 0; col < width; ++col)
        {
            // Alpha is t to the power given, with t running from 1 at the first column to 0 at the
            // last. For width 5 and power 2, column 2 has t 0.5 and alpha 0.25.
            float t = 1f - col / (float)(width - 1);
            Put(px, col * 4, color, (float)Math.Pow(t, power));
        }
        return px;
    }

    /// <summary>Vertical hairline that narrows at both ends.</summary>
    internal static byte[] Taper(int length, Rgba color, float peak)
    {
        byte[] px = new byte[length * 4];
        for (int row = 0; row < length; ++row)
        {
            float t = length > 1 ? row / (float)(length - 1) : .5f;
            // The ramp reaches full strength about 23% of the way in from each end, and the
            // smoothstep on the next line softens it. For length 11, row 1 gives end 0.44 and
            // about 0.41 of peak. A single pixel gets the full peak.
            float end = Clamp01(Math.Min(t, 1f - t) * 2f * 2.2f);
            Put(px, row * 4, color, peak * end * end * (3f - 2f * end));
        }
        return px;
    }

    /// <summary>An unfilled circle.</summary>
    internal static byte[] Ring(int n, float thickness, Rgba color)
    {
        byte[] px = new byte[n * n * 4];
        float half = n / 2f;
        // The radius keeps the outer side of the band half a pixel inside the image. For n 20 and
        // thickness 2, r is 8.5 and the band spans 7.5 to 9.5.
        float r = half - 0.5f - thickness / 2f;
        for (int row = 0; row < n; ++row)
        {
            for (int col = 0; col < n; ++col)
            {
                float x = col + 0.5f - half, y = row + 0.5f - half;
                float d = (float)Math.Sqrt(x * x + y * y);
                Put(px, (row * n + col) * 4, color, Clamp01(thickness / 2f + 0.5f - Math.Abs(d - r)));
            }
        }
        return px;
    }

    internal static byte[] Disc(int n, Rgba color, float power)
    {
        byte[] px = new byte[n * n * 4];
        float half = n / 2f;
        for (int row = 0; row < n; ++row)
        {
            for (int col = 0; col < n; ++col)
            {
                float x = col + 0.5f - half, y = row + 0.5f - half;
                // d falls from 1 at the centre to 0 at distance half. For example, power 1 at half
                // that distance gives alpha 0.5, and corners beyond half stay transparent.
                float d = 1f - (float)Math.Sqrt(x * x + y * y) / half;
                Put(px, (row * n + col) * 4, color, d <= 0f ? 0f : (float)Math.Pow(d, power));
            }
        }
        return px;
    }

    internal static byte[] Fleur(int n, Rgba color)
    {
        // Shapes are laid out in a 100 by 100 design space and scaled by k. Stroke points are
        // triples of x, y and half-width.
        float k = n / 100f;
        var strokes = new System.Collections.Generic.List<float[]>();

        // two straight arms along the edges, each tapering to a point
        strokes.Add(new[] { 5f, 5f, 1.50f, 40f, 5f, 1.10f, 100f, 5f, 0.10f });
        strokes.Add(new[] { 5f, 5f, 1.50f, 5f, 40f, 1.10f, 5f, 100f, 0.10f });

        // two arcs around the corner, and the spikes growing from them
        strokes.Add(Arc(5, 5, 46, 4, 86, 1.7f));
        strokes.Add(Arc(5, 5, 30, 8, 82, 1.3f));
        foreach (float deg in new[] { 22f, 45f, 68f })
            strokes.Add(Thorn(5, 5, 46, deg, +12f, 1.5f));
        foreach (float deg in new[] { 30f, 60f })
            strokes.Add(Thorn(5, 5, 30, deg, -8f, 1.2f));

        // dots at both ends of the outer arc
        var discs = new[] { 5f + 46f * Cos(4), 5f + 46f * Sin(4), 5f + 46f * Cos(86), 5f + 46f * Sin(86) };

        byte[] px = new byte[n * n * 4];
        for (int row = 0; row < n; ++row)
        {
            for (int col = 0; col < n; ++col)
            {
                float x = (col + 0.5f) / k, y = (row + 0.5f) / k;
                float dist = float.MaxValue;
                for (int s = 0; s < strokes.Count; ++s) dist = Math.Min(dist, StrokeDist(x, y, strokes[s]));
                for (int i = 0; i < discs.Length; i += 2)
                {
                    float dx = x - discs[i], dy = y - discs[i + 1];
                    dist = Math.Min(dist, (float)Math.Sqrt(dx * dx + dy * dy) - 2.1f);
                }
                // a small diamond near the corner
                float diamond = (Math.Abs(x - 14f) + Math.Abs(y - 14f)) * .7071f - 3.4f;
                dist = Math.Min(dist, diamond);
                // Distances are in design units, so multiplying by k converts them to pixels and
                // keeps the antialias edge one pixel wide at any n.
                Put(px, (row * n + col) * 4, color, Clamp01(0.5f - dist * k));
            }
        }
        return px;
    }

    static float Cos(float deg) => (float)Math.Cos(deg * Math.PI / 180);
    static float Sin(float deg) => (float)Math.Sin(deg * Math.PI / 180);

    /// <summary>A curve from an angle to an angle at a radius, width tapering along it.</summary>
    static float[] Arc(float cx, float cy, float radius, float fromDeg, float toDeg, float width)
    {
        const int steps = 24;
        // This gives 25 points, each a triple of x, y and width. Width is 0.15 at both ends and
        // 0.15 plus the given width at the middle.
        var pts = new float[(steps + 1) * 3];
        for (int i = 0; i <= steps; ++i)
        {
            float t = i / (float)steps;
            float deg = fromDeg + (toDeg - fromDeg) * t;
            float w = .15f + width * (float)Math.Sin(t * Math.PI); // thick in the middle, fine at the ends
            pts[i * 3] = cx + radius * Cos(deg);
            pts[i * 3 + 1] = cy + radius * Sin(deg);
            pts[i * 3 + 2] = w;
        }
        return pts;
    }

    /// <summary>A spike from a point on a ring, thick at its root and thin where it points.</summary>
    static float[] Thorn(float cx, float cy, float radius, float deg, float length, float width)
    {
        float rx = cx + radius * Cos(deg), ry = cy + radius * Sin(deg);
        float lr = radius + length;               // a negative length points the spike inward
        // The tip swings 6 degrees toward larger angles when the spike points outward and toward
        // smaller ones when it points inward.
        float lean = length > 0 ? 6f : -6f;
        float px = cx + lr * Cos(deg + lean), py = cy + lr * Sin(deg + lean);
        return new[] { rx, ry, width, px, py, .08f };
    }

    /// <summary>Distance from a point to a stroke whose width tapers along its length.</summary>
    static float StrokeDist(float px, float py, float[] p)
    {
        float best = float.MaxValue;
        // Consecutive triples form tapered segments, with half-width interpolated at the projected
        // point. Subtracting it gives a signed distance to the stroke's edge, and fewer than two
        // points returns MaxValue.
        for (int i = 0; i + 5 < p.Length; i += 3)
        {
            float ax = p[i], ay = p[i + 1], wa = p[i + 2];
            float bx = p[i + 3], by = p[i + 4], wb = p[i + 5];
            float dx = bx - ax, dy = by - ay;
            float len = dx * dx + dy * dy;
            float t = len > 0 ? Clamp01(((px - ax) * dx + (py - ay) * dy) / len) : 0;
            float cx = px - (ax + dx * t), cy = py - (ay + dy * t);
            float d = (float)Math.Sqrt(cx * cx + cy * cy) - (wa + (wb - wa) * t);
            if (d < best) best = d;
        }
        return best;
    }

    /// <summary>Mixes fill and border by the border's coverage, weighting colours by alpha.</summary>
    static Rgba Blend(Rgba fill, Rgba border, float mix)
    {
        float a = fill.A * (1 - mix) + border.A * mix;
        // This guards the division below. Fully white fill and black border at mix 0.5 give alpha
        // 1 and grey 0.5.
        if (a <= 0.0001f) return new Rgba(border.R, border.G, border.B, 0);
        float wf = (fill.A * (1 - mix)) / a, wb = (border.A * mix) / a;
        return new Rgba(
            fill.R * wf + border.R * wb,
            fill.G * wf + border.G * wb,
            fill.B * wf + border.B * wb,
            a);
    }

    static void Put(byte[] px, int at, Rgba c, float cover)
    {
        px[at] = ToByte(c.R);
        px[at + 1] = ToByte(c.G);
        px[at + 2] = ToByte(c.B);
        px[at + 3] = ToByte(c.A * cover);
    }

    static float DistToSegment(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay;
        float len = dx * dx + dy * dy;
        // The projection is clamped so the nearest point stays on the segment. A zero-length
        // segment measures to its start point.
        float t = len > 0 ? Clamp01(((px - ax) * dx + (py - ay) * dy) / len) : 0;
        float ox = px - (ax + dx * t), oy = py - (ay + dy * t);
        return (float)Math.Sqrt(ox * ox + oy * oy);
    }

    static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    /// <summary>
    /// For example, 0.5 gives 127.5, which Math.Round's default to-even rounding turns into 128.
    /// </summary>
    internal static byte ToByte(float v) => (byte)Math.Round(Clamp01(v) * 255);
}
