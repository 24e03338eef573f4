using System.Text.Json.Serialization;

namespace Encore;

/// <summary>
/// What's on disk for the licence: the key, its last signed token, and the
/// dates that don't need the network.
/// </summary>
public sealed class LicenseRecord
{
    public string? Key { get; set; }
    /// <summary>The last token the server signed, kept as it was
    /// received.</summary>
    public string? Token { get; set; }
    /// <summary>
    /// Stored so that a clock set back can be detected; see LicenseRules.State.
    /// </summary>
    public DateTime? TrialStart { get; set; }
    public DateTime? LastSeen { get; set; }
    /// <summary>When a check last reached the server, successful or
    /// otherwise.</summary>
    public DateTime? LastCheck { get; set; }
    /// <summary>
    /// When the server last said the shop was closed. It keeps the app open for three days from
    /// that point.
    /// </summary>
    public DateTime? ShopClosedSeen { get; set; }
    public DateTime? ShopChecked { get; set; }
}
