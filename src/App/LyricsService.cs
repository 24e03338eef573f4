using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Encore;

public sealed record LyricLine(int Index, double Time, string Text);

public sealed class LyricsResult
{
    public LyricsKind Kind { get; init; }
    public IReadOnlyList<LyricLine> Lines { get; init; } = Array.Empty<LyricLine>();
    public string PlainText { get; init; } = "";
    public static readonly LyricsResult Idle = new LyricsResult { Kind = LyricsKind.Idle };
    public static readonly LyricsResult Loading = new LyricsResult { Kind = LyricsKind.Loading };
    public static readonly LyricsResult NotFound = new LyricsResult { Kind = LyricsKind.NotFound };
}

public static class LyricsService
{
    // Requests carry an identifying user agent rather than the HttpClient default.
    private static readonly HttpClient Http = CreateClient();
    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Encore-for-Windows/1.0");
        return c;
    }

    internal sealed class Entry
    {
        public double? Duration;
        public string? Plain;
        public string? Synced;
        public bool Instrumental;
    }

    /// <summary>
    /// Tries LRCLIB's exact match first, then searches. A synced result from the last search that
    /// returned anything is used as a fallback only when there is no duration to match against.
    /// </summary>
    public static async Task<LyricsResult> FetchAsync(string title, string artist, string album, double duration)
    {
        if (duration > 0)
        {
            var exact = await GetAsync(
                "https://lrclib.net/api/get?artist_name=" + Uri.EscapeDataString(artist) +
                "&track_name=" + Uri.EscapeDataString(title) +
                "&album_name=" + Uri.EscapeDataString(album) +
                "&duration=" + ((int)Math.Round(duration)).ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            if (exact.Count > 0) { var r = Interpret(exact[0]); if (r != null) return r; }
        }

        // "Full Moon - Ear Eaters - Special Edition" and "The Killing Moon (2021 Remaster)" name
        // nothing in the index. The artist credit is "A, B, C", and naming every collaborator
        // finds nothing where naming the lead artist finds the song.
        var lead = artist.Split(',')[0].Trim();
        var queries = new (string, string)[] { (CleanTitle(title), lead), (title, artist) };

        var lastResults = new List<Entry>();
        foreach (var (t, a) in queries)
        {
            var results = await GetAsync(
                "https://lrclib.net/api/search?track_name=" + Uri.EscapeDataString(t) +
                "&artist_name=" + Uri.EscapeDataString(a)).ConfigureAwait(false);
            // Only a non-empty response replaces the previous one, so the fallback below sees the
            // last search that returned anything.
            if (results.Count > 0) lastResults = results;
            var pick = PickBest(results, duration);
            if (pick != null) { var r = Interpret(pick); if (r != null) return r; }
        }

        var synced = lastResults.FirstOrDefault(e => !string.IsNullOrEmpty(e.Synced));
        // When a duration is known, a synced record that failed the duration match is not used, so
        // a wrongly timed version is never shown.
        if (synced != null && duration <= 0)
        {
            // Without a duration there is nothing to be wrong about, so a pairing still beats none.
            var r = Interpret(synced);
            if (r != null) return r;
        }
        return LyricsResult.NotFound;
    }

    private static async Task<List<Entry>> GetAsync(string url)
    {
        var list = new List<Entry>();
        try
        {
            // Any network, timeout or parse failure leaves an empty list, which every caller
            // treats as no result.
            using var response = await Http.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return list;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // The exact-match endpoint answers with an object, the search endpoint with an array.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var el in doc.RootElement.EnumerateArray()) list.Add(Read(el));
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                list.Add(Read(doc.RootElement));
        }
        catch { }
        return list;
    }

    internal static Entry Read(JsonElement el)
    {
        var e = new Entry();
        if (el.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number) e.Duration = d.GetDouble();
        if (el.TryGetProperty("instrumental", out var i) && i.ValueKind == JsonValueKind.True) e.Instrumental = true;
        if (el.TryGetProperty("plainLyrics", out var p) && p.ValueKind == JsonValueKind.String) e.Plain = p.GetString();
        if (el.TryGetProperty("syncedLyrics", out var s) && s.ValueKind == JsonValueKind.String) e.Synced = s.GetString();
        return e;
    }

    /// <summary>
    /// Synced versions timed for this length first, then plain ones within the looser tolerance.
    /// A search returns the album cut, the radio edit and the extended mix as separate records.
    /// Without a duration, the first synced record wins, else the first plain one.
    /// </summary>
    internal static Entry? PickBest(List<Entry> entries, double duration)
    {
        if (entries.Count == 0) return null;
        if (duration <= 0)
            return entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.Synced))
                ?? entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.Plain));

        bool Matches(Entry e, double tolerance) =>
            e.Duration.HasValue && Math.Abs(e.Duration.Value - duration) <= tolerance;
        // Tolerances are in seconds: a synced record within 4 s beats one within 10 s, and a plain
        // record is used only when no synced record is within 10 s. Records with no duration never
        // match here.
        return entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.Synced) && Matches(e, 4))
            ?? entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.Synced) && Matches(e, 10))
            ?? entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.Plain) && Matches(e, 10));
    }

    internal static LyricsResult? Interpret(Entry e)
    {
        // Instrumental wins even when the record also carries lyrics text.
        if (e.Instrumental) return new LyricsResult { Kind = LyricsKind.Instrumental };
        if (!string.IsNullOrEmpty(e.Synced))
        {
            var lines = ParseLrc(e.Synced!);
            // An LRC that tags nothing falls through to the plain text, if there is any.
            if (lines.Count > 0) return new LyricsResult { Kind = LyricsKind.Synced, Lines = lines };
        }
        if (!string.IsNullOrEmpty(e.Plain))
            return new LyricsResult { Kind = LyricsKind.Plain, PlainText = e.Plain! };
        // Null means this record has nothing to show, so the caller goes on to the next query.
        return null;
    }

    /// <summary>
    /// Trailing edition and featuring credits are what keep exact matching from ever succeeding;
    /// stripping them only runs when exact finds nothing, so a track genuinely titled "(Remix)"
    /// as found at /get still resolves first time.
    /// </summary>
    public static string CleanTitle(string s)
    {
        var t = s;
        // Qobuz writes the radio cut as "Title - Radio Edit", which is absent from LRCLIB entirely,
        // so the bare title has to be tried too.
        var dash = t.IndexOf(" - ", StringComparison.Ordinal);
        // The test is greater than zero, so a title that starts with " - " is left whole.
        if (dash > 0) t = t.Substring(0, dash);
        // Removes bracketed or parenthesised "feat", "ft" or "with" credits, in any case, with or
        // without a trailing dot.
        t = Regex.Replace(t, @"\s*[\(\[](feat|ft|with)\.?[^\)\]]*[\)\]]", "", RegexOptions.IgnoreCase);
        // A trailing parenthesised or bracketed remaster or edition note, such as "(2021 Remaster)"
        // or "[Deluxe Edition]", goes too.
        t = Regex.Replace(t, @"\s*[\(\[][^\)\]]*(remaster|edition)[^\)\]]*[\)\]]\s*$", "", RegexOptions.IgnoreCase);
        return t.Trim();
    }

    private static readonly Regex Stamp = new(@"\[(\d{1,3}):(\d{1,2}(?:[.:]\d{1,3})?)\]", RegexOptions.Compiled);

    /// <summary>
    /// Handles [mm:ss.xx], [mm:ss.xxx], [mm:ss:xx] and stacked timestamps on one line.
    /// A line with no timestamp, such as a metadata tag, is skipped.
    /// </summary>
    public static List<LyricLine> ParseLrc(string lrc)
    {
        var raw = new List<(double Time, string Text)>();
        foreach (var rawLine in lrc.Split('\n'))
        {
            var stamps = Stamp.Matches(rawLine);
            if (stamps.Count == 0) continue;
            // The text after the last stamp belongs to every stamp on the line, so
            // "[00:12.00][01:30.00]Chorus" yields two lines with the same text.
            var text = rawLine.Substring(stamps[^1].Index + stamps[^1].Length).Trim();
            foreach (Match s in stamps)
            {
                double mm = double.Parse(s.Groups[1].Value, CultureInfo.InvariantCulture);
                // A colon before the hundredths is read as a decimal point, so "05:20" becomes
                // 5.20 seconds; with minutes 1 the time is 65.2.
                double ss = double.Parse(s.Groups[2].Value.Replace(':', '.'), CultureInfo.InvariantCulture);
                raw.Add((mm * 60 + ss, text));
            }
        }
        // Sorting after stacked stamps are expanded puts repeated lines in playback order, and
        // Index is assigned after the sort so it follows time order.
        return raw.OrderBy(r => r.Time).Select((r, i) => new LyricLine(i, r.Time, r.Text)).ToList();
    }
}
