using System.Globalization;
using System.Text.RegularExpressions;

namespace Encore;

/// <summary>Numbers put into words for the pill and the widgets, and read back from what the user types.</summary>
public static class Say
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>A size in 1024 steps: "512 B", "3.4 GB", "120 GB".</summary>
    public static string Bytes(double bytes)
    {
        int unit = 0;
        while (Math.Abs(bytes) >= 1024 && unit < Units.Length - 1) { bytes /= 1024; unit++; }
        return bytes.ToString(unit > 0 && Math.Abs(bytes) < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + Units[unit];
    }

    public static string Speed(double bytesPerSecond) => Bytes(bytesPerSecond) + "/s";

    /// <summary>"m:ss", or "h:mm:ss" from an hour on; NaN or negative reads 0:00.</summary>
    public static string Clock(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        var t = TimeSpan.FromSeconds(Math.Floor(seconds));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>The clock with tenths: "1:05.3".</summary>
    public static string Stopwatch(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        double tenths = Math.Floor(seconds * 10);
        return Clock(tenths / 10) + "." + (int)(tenths % 10);
    }

    /// <summary>
    /// A typed length in seconds: "5" is minutes, "1:30" minutes and seconds ("1:02:03" with hours),
    /// "90s" or "1h 20m" by units. Null when the text reads as nothing or as no time at all.
    /// </summary>
    public static double? Duration(string text)
    {
        string t = text.Trim().ToLowerInvariant();
        double total = 0;
        if (double.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double minutes))
            total = minutes * 60;
        else if (t.Contains(':'))
        {
            foreach (string part in t.Split(':'))
                if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) total = total * 60 + n;
                else return null;
        }
        else
        {
            var m = Regex.Match(t, @"^(?:(\d+)\s*h)?\s*(?:(\d+)\s*m)?\s*(?:(\d+)\s*s)?$");
            if (!m.Success) return null;
            double Part(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0;
            total = Part(1) * 3600 + Part(2) * 60 + Part(3);
        }
        return total > 0 ? total : null;
    }
}
