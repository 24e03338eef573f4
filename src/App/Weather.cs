using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace Encore;

/// <summary>
/// The weather for a city from Open-Meteo, which needs no key: its geocoding finds the place, its
/// forecast gives the reading now and the next days. The last report for each city is kept for
/// this session, so a widget has something to show at once.
/// </summary>
public static class Weather
{
    public sealed class Report
    {
        public string Place = "";
        /// <summary>°C.</summary>
        public double Now;
        /// <summary>A WMO weather code; see Words.</summary>
        public int Code;
        /// <summary>Day 0 is today.</summary>
        public List<(DateTime day, double high, double low, int code)> Days = [];
    }

    private static readonly HttpClient Http = CreateClient();
    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Encore-for-Windows/1.0");
        return c;
    }

    private static readonly Dictionary<string, Report> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Report? Cached(string city)
    {
        lock (Cache) return Cache.TryGetValue(city.Trim(), out var report) ? report : null;
    }

    /// <summary>
    /// Looks the city up and reads its forecast. Null when no place has that name; when the network
    /// fails, the last report stays in use.
    /// </summary>
    public static async Task<Report?> Fetch(string city)
    {
        city = city.Trim();
        try
        {
            var found = Place(await Http.GetStringAsync("https://geocoding-api.open-meteo.com/v1/search?count=1&language=en&format=json&name="
                + Uri.EscapeDataString(city)));
            if (found is not (var name, var latitude, var longitude)) return null;
            var report = Read(name, await Http.GetStringAsync(string.Create(CultureInfo.InvariantCulture,
                $"https://api.open-meteo.com/v1/forecast?latitude={latitude}&longitude={longitude}&current=temperature_2m,weather_code&daily=weather_code,temperature_2m_max,temperature_2m_min&timezone=auto&forecast_days=4")));
            if (report != null) lock (Cache) Cache[city] = report;
            return report;
        }
        catch
        {
            return Cached(city);
        }
    }

    /// <summary>The first place a geocoding answer names, or null when it names none.</summary>
    internal static (string name, double latitude, double longitude)? Place(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0) return null;
        var first = results[0];
        return (first.GetProperty("name").GetString() ?? "", first.GetProperty("latitude").GetDouble(), first.GetProperty("longitude").GetDouble());
    }

    /// <summary>A forecast answer as a report, or null when it lacks what the widget shows.</summary>
    internal static Report? Read(string place, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var current = doc.RootElement.GetProperty("current");
            var daily = doc.RootElement.GetProperty("daily");
            var report = new Report
            {
                Place = place,
                Now = current.GetProperty("temperature_2m").GetDouble(),
                Code = current.GetProperty("weather_code").GetInt32(),
            };
            var (days, codes, highs, lows) = (daily.GetProperty("time"), daily.GetProperty("weather_code"),
                daily.GetProperty("temperature_2m_max"), daily.GetProperty("temperature_2m_min"));
            for (var i = 0; i < days.GetArrayLength(); i++)
                report.Days.Add((DateTime.ParseExact(days[i].GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    highs[i].GetDouble(), lows[i].GetDouble(), codes[i].GetInt32()));
            return report;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A WMO weather code in words.</summary>
    public static string Words(int code) => code switch
    {
        0 => "Clear",
        1 => "Mainly clear",
        2 => "Partly cloudy",
        3 => "Overcast",
        45 or 48 => "Fog",
        51 or 53 or 55 => "Drizzle",
        56 or 57 => "Freezing drizzle",
        61 or 80 => "Light rain",
        63 or 81 => "Rain",
        65 or 82 => "Heavy rain",
        66 or 67 => "Freezing rain",
        71 or 85 => "Light snow",
        73 => "Snow",
        75 or 86 => "Heavy snow",
        77 => "Snow grains",
        95 => "Thunderstorm",
        96 or 99 => "Thunderstorm with hail",
        _ => "",
    };
}
