/*
 * Tests UpdateLogic: Parse reads a release feed and refuses anything outside its rules, and
 * IsNewer compares by build. Refusal checks a downloaded file's size, SHA-256 and signature,
 * returning null when all pass. TestKey signs the message that SignedMessage builds.
 */
using System.Security.Cryptography;
using Xunit;

namespace Encore.Tests;

public class UpdateTests
{
    private const string Feed = "https://player.example/releases/windows-x64.json";
    private static readonly byte[] Payload = "not really an exe"u8.ToArray();
    /// <summary>
    /// Lowercase hex of the payload's SHA-256; the feed sends it uppercase and Parse keeps it
    /// lowercase.
    /// </summary>
    private static readonly string Hash = Convert.ToHexString(SHA256.HashData(Payload)).ToLowerInvariant();

    /// <summary>
    /// Every default passes, so each refused row changes one field; the empty note is dropped on
    /// reading.
    /// </summary>
    private static string Release(string version = "2.1", int build = 42, string url = "https://player.example/Encore.exe",
        long size = 17, string? sha = null, string signature = "") =>
        $$"""{"version":"{{version}}","build":{{build}},"url":"{{url}}","size":{{size}},"sha256":"{{sha ?? Hash.ToUpperInvariant()}}","signature":"{{signature}}","notes":["Faster",""]}""";

    [Fact]
    public void AGoodReleaseIsReadAndNewerByBuild()
    {
        var r = UpdateLogic.Parse(Release(), Feed);
        Assert.NotNull(r);
        Assert.Equal((Hash, 42), (r.Sha256, r.Build));
        Assert.Equal(["Faster"], r.Notes);
        Assert.True(UpdateLogic.IsNewer(r, 41));
        Assert.False(UpdateLogic.IsNewer(r, 42));
    }

    /// <summary>
    /// Refused: a host other than the feed's, plain http, a suffixed or empty version, zero build
    /// or size, a size over MaximumSize, a short hash, missing fields and non-JSON.
    /// </summary>
    public static TheoryData<string> Refused => new()
    {
        Release(url: "https://elsewhere.example/Encore.exe"),
        Release(url: "http://player.example/Encore.exe"),
        Release(version: "2.1-beta"),
        Release(version: ""),
        Release(build: 0),
        Release(size: 0),
        Release(size: UpdateLogic.MaximumSize + 1),
        Release(sha: "abc"),
        """{"version":"2.1"}""",
        "not json",
    };

    [Theory, MemberData(nameof(Refused))]
    public void FeedsOutsideTheRulesAreRefused(string json) => Assert.Null(UpdateLogic.Parse(json, Feed));

    [Fact]
    public void StagedFilesAreCheckedForSizeHashAndSignature()
    {
        var key = new TestKey();
        // The signature covers version, build and hash together, so one made for build 41 fails
        // for a release naming 42.
        string Signed(int build) => Convert.ToBase64String(key.Sign(UpdateLogic.SignedMessage("2.1", build, Hash)));
        var good = UpdateLogic.Parse(Release(size: Payload.Length, signature: Signed(42)), Feed)!;
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, Payload);
            // Without a key, with another key, or with a signature that is not Base64, the file is
            // not signed. Changing one byte keeps the size but breaks the hash, and three bytes
            // fail on size first.
            Assert.Null(UpdateLogic.Refusal(path, good, key.Public));
            Assert.Contains("not signed", UpdateLogic.Refusal(path, good, new TestKey().Public));
            Assert.Contains("not signed", UpdateLogic.Refusal(path, good));
            Assert.Contains("not signed", UpdateLogic.Refusal(path, UpdateLogic.Parse(Release(size: Payload.Length, signature: Signed(41)), Feed)!, key.Public));
            Assert.Contains("not signed", UpdateLogic.Refusal(path, UpdateLogic.Parse(Release(size: Payload.Length, signature: "%%"), Feed)!, key.Public));
            File.WriteAllBytes(path, "not really an exf"u8.ToArray());
            Assert.Contains("fingerprint", UpdateLogic.Refusal(path, good, key.Public));
            File.WriteAllBytes(path, [1, 2, 3]);
            Assert.Contains("size", UpdateLogic.Refusal(path, good, key.Public));
        }
        finally { File.Delete(path); }
    }
}
