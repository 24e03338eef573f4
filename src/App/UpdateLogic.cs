using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Encore;

/// <summary>One release offer, as the feed describes it.</summary>
public sealed class UpdateRelease
{
    public string Version = "";
    public int Build;
    public List<string> Notes = new();
    public string Url = "";
    public long Size;
    public string Sha256 = "";
    /// <summary>Ed25519 over version, build and hash together.</summary>
    public string Signature = "";
}

/// <summary>Everything about a release that needs no network; read from the feed, judged before anything runs.</summary>
public static class UpdateLogic
{
    /// <summary>An upper bound, so a lying feed never asks for a huge download.</summary>
    public const long MaximumSize = 400L << 20;

    /// <summary>This machine's own feed, chosen by process architecture.</summary>
    public static string Feed => FeedFor(RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64");

    /// <summary>Architecture-specific HTTPS feed.</summary>
    public static string FeedFor(string architecture) => $"https://player.example/releases/windows-{architecture}.json";

    /// <summary>Returns null rather than throwing on a bad feed: a broken feed means "no update", never a crash.</summary>
    public static UpdateRelease? Parse(string json, string feed)
    {
        try
        {
            // An oversized body is refused before any JSON is parsed.
            if (json.Length > 200_000) return null;
            using var doc = JsonDocument.Parse(json);
            var r = new UpdateRelease
            {
                Version = doc.RootElement.GetProperty("version").GetString() ?? "",
                Build = doc.RootElement.GetProperty("build").GetInt32(),
                Url = doc.RootElement.GetProperty("url").GetString() ?? "",
                Size = doc.RootElement.GetProperty("size").GetInt64(),
                Sha256 = (doc.RootElement.GetProperty("sha256").GetString() ?? "").ToLowerInvariant(),
                Signature = doc.RootElement.GetProperty("signature").GetString() ?? "",
            };
            if (doc.RootElement.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array)
                r.Notes = notes.EnumerateArray().Select(n => n.GetString() ?? "").Where(n => n.Length > 0).Take(40).ToList();

            // Accept only what this app asked for: a release on the feed's own scheme and host,
            // within the version, size and hash format limits.
            var feedUri = new Uri(feed);
            var url = new Uri(r.Url);
            // The version may hold only digits and dots and must be 1 to 19 characters long; the
            // hash must be exactly 64 hex characters; the size must be between 1 byte and
            // MaximumSize.
            if (r.Build <= 0 || r.Version.Length == 0 || r.Version.Length >= 20 ||
                !r.Version.All(c => char.IsDigit(c) || c == '.') ||
                r.Size <= 0 || r.Size > MaximumSize || r.Sha256.Length != 64 ||
                !r.Sha256.All(Uri.IsHexDigit) || url.Scheme != feedUri.Scheme ||
                url.Host != feedUri.Host)
                return null;
            return r;
        }
        catch { return null; }
    }

    /// <summary>
    /// Only the build number is compared; the version string plays no part.
    /// </summary>
    public static bool IsNewer(UpdateRelease release, int build) => release.Build > build;

    /// <summary>The exact bytes the maker signed, made out of these three facts.</summary>
    public static byte[] SignedMessage(string version, int build, string sha256)
        => Encoding.UTF8.GetBytes($"encore-update\n{version}\n{build}\n{sha256.ToLowerInvariant()}");

    /// <summary>
    /// Whether the maker's key signed these facts. False when there is no signature, when the key is wrong, and
    /// when the feed carries garbage where a key should be: the offer just is not accepted.
    /// </summary>
    public static bool SignatureIsValid(UpdateRelease release, byte[]? publicKey = null)
    {
        try
        {
            // A signature that is not valid Base64 throws, and the catch turns that into false.
            return Ed25519.Verify(publicKey ?? PublicKey,
                SignedMessage(release.Version, release.Build, release.Sha256),
                Convert.FromBase64String(release.Signature));
        }
        catch { return false; }
    }

    /// <summary>SHA-256 of the file as it sits on disk after downloading.</summary>
    public static string FileSha256(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    }

    /// <summary>
    /// The first reason a staged file cannot be used, or null when all three checks pass. Size first because it
    /// is free; the hash second; the signature last and alone able to stop the maker being impersonable.
    /// </summary>
    public static string? Refusal(string path, UpdateRelease release, byte[]? publicKey = null)
    {
        // A missing file is reported as a size mismatch.
        if (!File.Exists(path) || new FileInfo(path).Length != release.Size)
            return "The download is not the size it should be.";
        // Parse already lower-cased Sha256, and FileSha256 returns lower case, so this comparison
        // is exact.
        if (FileSha256(path) != release.Sha256)
            return "The download does not match its fingerprint, so it was not used.";
        if (!SignatureIsValid(release, publicKey))
            return "The update is not signed by Encore's maker, so it was not used.";
        return null;
    }

    /// <summary>
    /// The maker's Ed25519 public key. Raw 32 bytes, not DER.
    /// Not a secret: publishing it is how the rest of the world checks the signature.
    /// </summary>
    public static readonly byte[] PublicKey = Convert.FromBase64String("rOsTEzXpta5PjxkqfCNbO+dwbjfaqVKXHbjVb29wjgU=");
}
