/*
 * Checks the mod's rules on plain values, with no host and no files. It covers share codes that
 * round-trip and are refused with a reason when damaged, seeded random orders, the packing and
 * cycling of restart modes, game-speed snapping, the variant keys built from speed and build
 * settings, and stepping with wrap-around. Every call takes and returns plain values, so the only
 * setup is L.Mode, which makes the refusal texts English.
 */
using System.Collections.Generic;
using System.Linq;
using Encore;
using Xunit;

// The mod keeps its state in statics (store, stats, config, the host's world): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ShareTests
{
    /// <summary>
    /// A name with a newline, the hidden flag, a rest between two bosses, and a difficulty and
    /// phase that are not the defaults: all fields the round trip must carry, with the newline
    /// coming back as a space.
    /// </summary>
    static Preset Sample() => new Preset
    {
        Name = "My\nrun", Hidden = true,
        Entries = { new Entry { Boss = "Widow", Difficulty = Tokens.Ascended, Phase = 2 },
                    new Entry { Boss = Tokens.Rest }, new Entry { Boss = "Skull Tyrant", Difficulty = Tokens.Radiant } },
    };

    [Fact]
    public void CodeRoundTripsFromSurroundingText()
    {
        string code = Share.Encode(Sample());
        Assert.StartsWith("ENC2.", code);
        // The code is found inside other text, even with a period right after it; error becomes
        // the failure message.
        Assert.True(Share.TryDecode("here: " + code + ". bye", out Preset p, out string error), error);
        Assert.Equal("My run", p.Name);
        Assert.True(p.Hidden);
        Assert.Equal(new[] { "Widow", Tokens.Rest, "Skull Tyrant" }, p.Entries.Select(e => e.Boss));
        Assert.Equal(2, p.Entries[0].Phase);
        Assert.Equal(Tokens.Radiant, p.Entries[2].Difficulty);
    }

    [Fact]
    public void BadCodesAreRefusedWithAReason()
    {
        L.Mode = "en";
        string[] parts = Share.Encode(Sample()).Split('.');
        // A code has three dot-separated parts; the middle one is replaced by 0000, or by 0001 if
        // it already was 0000, so it always differs; cutting the first character off the last part
        // must be caught too.
        string badSum = parts[0] + "." + (parts[1] == "0000" ? "0001" : "0000") + "." + parts[2];
        string restOnly = Share.Encode(new Preset { Name = "x", Entries = { new Entry { Boss = Tokens.Rest } } });
        // Each case must fail, leave the preset null and name its reason: the unknown ENC9 prefix
        // is quoted, text without a code or null says none was found, and a preset holding only a
        // rest has no bosses.
        foreach (var (text, reason) in new[] {
            (badSum, "damaged"), (parts[0] + "." + parts[1] + "." + parts[2].Substring(1), "damaged"),
            ("ENC9.abcd.QUJD", "ENC9"), ("hello ENC world", "No Encore preset"), (null, "No Encore preset"),
            (restOnly, "no bosses") })
        {
            Assert.False(Share.TryDecode(text, out Preset p, out string error));
            Assert.Null(p);
            Assert.Contains(reason, error);
        }
    }
}

public class RandomTests
{
    /// <summary>
    /// Widow appears twice, and «Not In P5» is the one name the p5 pool leaves out.
    /// </summary>
    static readonly List<string> Catalog = new List<string> { "Widow", "Moorwing", "Not In P5", "Widow", "Trobbio" };

    [Fact]
    public void TypedSeedGivesTheSamePick()
    {
        var first = Randomizer.Roll("p5", Catalog, 12, " abc234");
        // Spaces and letter case in the seed, and the order of the catalog, do not change the
        // pick.
        Assert.Equal(first, Randomizer.Roll("p5", Catalog.AsEnumerable().Reverse().ToList(), 12, "ABC234 "));
        Assert.DoesNotContain("Not In P5", first);
        // The all pool keeps the name that p5 drops, and another seed gives another pick.
        Assert.Contains("Not In P5", Randomizer.Roll("all", Catalog, 12, "abc234"));
        Assert.NotEqual(first, Randomizer.Roll("p5", Catalog, 12, "OTHER2"));
    }

    [Fact]
    public void RoundsCoverThePoolWithNoRepeatAtTheSeams()
    {
        var pool = new[] { "A", "B", "C" };
        var order = Randomizer.Pick(pool, 30, new Rng(Seed.Hash("SEAM")));
        Assert.Equal(30, order.Count);
        // Every block of three, that is each of the ten rounds, holds each name once.
        for (int i = 0; i < 30; i += 3) Assert.Equal(pool, order.Skip(i).Take(3).OrderBy(s => s));
        // No name follows itself, not even where one round ends and the next begins.
        for (int i = 1; i < 30; i++) Assert.NotEqual(order[i - 1], order[i]);
        // An empty pool gives an empty list even when 5 picks are asked for.
        Assert.Empty(Randomizer.Pick(new string[0], 5, new Rng(1)));
    }
}

public class ModeAndKeyTests
{
    [Theory]
    [InlineData(false, false, RestartMode.Normal, RestartMode.OnDeath, false)]
    [InlineData(false, true, RestartMode.OnDeath, RestartMode.Hitless, true)]
    [InlineData(true, true, RestartMode.Hitless, RestartMode.Normal, true)]
    public void RestartModesPackCycleAndSplit(bool hitless, bool onDeath, int mode, int next, bool restarts)
    {
        Assert.Equal(mode, RestartMode.From(hitless, onDeath));
        Assert.Equal(next, RestartMode.Next(mode));
        Assert.Equal(restarts, RestartMode.RestartsOnDeath(mode));
        RestartMode.Split(mode, out bool h, out bool d);
        // Split reports onDeath only while hitless is off, so From(true, true) splits back to
        // (true, false).
        Assert.Equal((hitless, onDeath && !hitless), (h, d));
        // A number outside the three modes, such as 7, cycles to Normal.
        Assert.Equal(RestartMode.Normal, RestartMode.Next(7));
    }

    [Theory]
    [InlineData(10, 25, "")]
    [InlineData(102, 100, "")]
    [InlineData(80, 80, "")]
    [InlineData(148, 150, "speed 150")]
    [InlineData(999, 300, "speed 300")]
    public void SpeedIsSnappedAndOnlyAChallengeIsAVariant(int asked, int clamped, string variant)
    {
        // Clamp keeps speeds between 25 and 300: 10 rises to 25, 999 falls to 300, 102 rounds to
        // 100 and 148 to 150. Only results above 100 form a variant, so PresetKey adds nothing at
        // 100 or below.
        Assert.Equal(clamped, SpeedMath.Clamp(asked));
        Assert.Equal(variant, SpeedMath.Variant(asked));
        Assert.Equal(variant == "" ? "P" : "P | " + variant, SpeedMath.PresetKey("P", SpeedMath.Variant(asked)));
    }

    [Fact]
    public void SpeedNudgesAndVariantKeysBelongToTheirPreset()
    {
        Assert.Equal(300, SpeedMath.Nudge(290, 1, true));
        Assert.Equal(95, SpeedMath.Nudge(102, -1, false));
        Assert.Equal("a | b", SpeedMath.Join("a", "b"));
        Assert.Equal("", SpeedMath.Join(null, null));
        Assert.True(SpeedMath.IsVariantKeyOf("P | speed 150", "P"));
        Assert.True(SpeedMath.IsVariantKeyOf("P | build N", "P"));
        // A variant key is the preset name followed by « | »: PQ belongs to another preset, and
        // the bare name is not a variant of itself.
        Assert.False(SpeedMath.IsVariantKeyOf("PQ | speed 150", "P"));
        Assert.False(SpeedMath.IsVariantKeyOf("P", "P"));
    }

    [Fact]
    public void BuildVariantIsNormalised()
    {
        // Skill names are trimmed, de-duplicated and sorted, and unknown ones such as xyz are
        // dropped; null flags add no letters.
        Assert.Equal("build NTM -claw -soar", BuildMath.Variant(new[] { true, false, true, true, true }, " soar,claw,soar,xyz"));
        Assert.Equal("build -dash", BuildMath.Variant(null, "dash"));
        Assert.Equal("", BuildMath.Variant(new bool[4], ""));
        // Suffix drops the «build » prefix and puts « · » in front of the rest, or gives nothing
        // when nothing follows the prefix.
        Assert.Equal(" · NTM -claw", BuildMath.Suffix("build NTM -claw"));
        Assert.Equal("", BuildMath.Suffix("build "));
        // WithSkill adds a name to the comma list or removes one, and ignores names it does not
        // know, like nope.
        Assert.Equal("dash,soar", BuildMath.WithSkill("soar", "dash", true));
        Assert.Equal("dash", BuildMath.WithSkill("soar,dash", "soar", false));
        Assert.Equal("dash", BuildMath.WithSkill("dash", "nope", true));
    }

    [Theory]
    [InlineData(4, 1, 0, 4, 0)]
    [InlineData(0, -1, 0, 4, 4)]
    [InlineData(7, -1, 0, 4, 4)]
    [InlineData(-3, 1, 0, 4, 0)]
    [InlineData(2, 1, 3, 1, 3)]
    public void BuildStepsWrapWithinTheRange(int current, int dir, int min, int max, int expected)
    {
        // Step moves in its direction and wraps past an end: 4 up in 0..4 gives 0 and 0 down gives
        // 4; the out-of-range starts 7 and -3 land on 4 and 0; with min 3 above max 1, 2 up gives
        // 3.
        Assert.Equal(expected, BuildMath.Step(current, dir, min, max));
    }
}
