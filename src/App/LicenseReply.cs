/*
 * Turns the licence server's JSON answer into one flat reply whose Kind names the outcome; only
 * the fields that outcome uses are filled, and the rest keep their empty defaults. Read does not
 * throw: JSON it can't parse or can't use comes back as a Failed reply carrying a short reason.
 */
using System.Text.Json;

namespace Encore;

/// <summary>
/// A reply from the licence server, read from the JSON it answered with.
/// </summary>
public sealed class LicenseReply
{
    public ReplyKind Kind;
    public string Key = "";
    public string Token = "";
    public string DeviceName = "";
    public bool CanTakeOver;
    public DateTime? NextTakeOver;
    public string Error = "";

    public static LicenseReply Read(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement r = doc.RootElement;
            // Yields "" when the property is missing or is anything but a JSON string, JSON null
            // included, so callers never see null text.
            string Text(string name) =>
                r.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            // Reads Unix seconds as a UTC time, e.g. 86400 gives 2 January 1970 00:00 UTC; a
            // missing or non-numeric value gives null.
            DateTime? Time(string name) =>
                r.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number
                    ? DateTime.UnixEpoch.AddSeconds(e.GetDouble()) : null;
            // Only a literal true counts as success; a token property of any type makes it Ok (a
            // non-string token reads as ""), and its absence means the seat was released.
            if (r.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.True)
                return r.TryGetProperty("token", out _)
                    ? new LicenseReply { Kind = ReplyKind.Ok, Key = Text("key"), Token = Text("token") }
                    : new LicenseReply { Kind = ReplyKind.Freed };
            // A missing or non-string error reads as "", which falls through to Failed with an
            // empty Error.
            string code = Text("error");
            return code switch
            {
                "in_use" => new LicenseReply
                {
                    Kind = ReplyKind.InUse, DeviceName = Text("device_name"),
                    CanTakeOver = r.TryGetProperty("can_take_over", out JsonElement c) && c.ValueKind == JsonValueKind.True,
                    NextTakeOver = Time("next_take_over_at")
                },
                "moved" => new LicenseReply { Kind = ReplyKind.Moved, DeviceName = Text("device_name") },
                "transfer_limit" => new LicenseReply { Kind = ReplyKind.TransferLimit, NextTakeOver = Time("next_take_over_at") },
                "unknown_key" or "invalid_key" => new LicenseReply { Kind = ReplyKind.UnknownKey },
                "refunded" or "revoked" => new LicenseReply { Kind = ReplyKind.Refunded },
                "not_active" => new LicenseReply { Kind = ReplyKind.NotActive },
                _ => new LicenseReply { Kind = ReplyKind.Failed, Error = code }
            };
        }
        catch
        {
            // Catches parse errors, a root that isn't an object (TryGetProperty throws on one) and
            // times too large for AddSeconds.
            return new LicenseReply { Kind = ReplyKind.Failed, Error = "unreadable answer" };
        }
    }
}
