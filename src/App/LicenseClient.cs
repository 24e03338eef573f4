/*
 * Sends activation, refresh and deactivation requests to a license server as JSON POSTs, and asks
 * its sale status with a GET. Each public call builds a small body and hands it to Post, which
 * appends the path to the trimmed server base, parses the reply text with LicenseReply.Read, and
 * turns any exception into an Offline reply. All instances share one HttpClient with a 12-second
 * timeout.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Encore;

/// <summary>
/// Talks to the license server. Any failure, an unreadable reply included, reads as offline.
/// </summary>
public sealed class LicenseClient
{
    private readonly string _server;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    public LicenseClient(string? server = null)
        => _server = (server ?? LicenseConfig.Server).TrimEnd('/');

    private async Task<LicenseReply> Post(string path, Dictionary<string, object?> body)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(_server + "/" + path, content).ConfigureAwait(false);
            return LicenseReply.Read(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch { return new LicenseReply { Kind = ReplyKind.Offline }; }
    }

    public Task<LicenseReply> Activate(string key, string device, string name, bool takeOver = false)
    {
        var body = new Dictionary<string, object?> { ["key"] = key, ["device"] = device, ["name"] = name };
        if (takeOver) body["take_over"] = true;
        return Post("activate", body);
    }

    public Task<LicenseReply> Refresh(string key, string device)
        => Post("refresh", new() { ["key"] = key, ["device"] = device });

    public Task<LicenseReply> Deactivate(string key, string device)
        => Post("deactivate", new() { ["key"] = key, ["device"] = device });

    public async Task<bool?> Selling()
    {
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(_server + "/status").ConfigureAwait(false));
            // A reply with ok false yields null, as any failure does, so callers can tell unknown
            // apart from not selling.
            return doc.RootElement.GetProperty("ok").GetBoolean()
                ? doc.RootElement.GetProperty("selling").GetBoolean() : null;
        }
        catch { return null; }
    }
}
