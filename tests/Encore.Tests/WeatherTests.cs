/*
 * Tests Weather's reading of forecast JSON into a report of place, current temperature, weather
 * code and daily entries, and of place-search JSON into its first result.
 */
using Xunit;

namespace Encore.Tests;

public class WeatherTests
{
    [Fact]
    public void AForecastReadsAsAReport()
    {
        var r = Weather.Read("Berlin", """
            {"current":{"time":"2025-06-01T12:00","temperature_2m":21.4,"weather_code":2},
             "daily":{"time":["2025-06-01","2025-06-02"],"weather_code":[2,61],
                      "temperature_2m_max":[24.0,19.5],"temperature_2m_min":[12.1,10.0]}}
            """)!;
        Assert.Equal(("Berlin", 21.4, 2), (r.Place, r.Now, r.Code));
        Assert.Equal((new DateTime(2025, 6, 2), 19.5, 10.0, 61), r.Days[1]);
        // A reply missing most fields gives null rather than a partial report.
        Assert.Null(Weather.Read("Berlin", """{"current":{"temperature_2m":21.4}}"""));
    }

    /// <summary>
    /// A reply with no results list gives null.
    /// </summary>
    [Theory]
    [InlineData("""{"results":[{"name":"Berlin","latitude":52.52,"longitude":13.41},{"name":"Berlin, NH","latitude":44.4,"longitude":-71.2}]}""", "Berlin")]
    [InlineData("""{"generationtime_ms":0.4}""", null)]
    public void TheFirstPlaceFoundIsUsed(string json, string? place) => Assert.Equal(place, Weather.Place(json)?.name);
}
