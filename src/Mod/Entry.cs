/*
 * Defines the per-boss entry stored in each preset and the difficulty tokens it uses. An Entry is
 * serialized with Newtonsoft.Json, and every tuning field left at 0 or false is omitted, so an
 * untuned entry saves as just its boss and difficulty. The Has* properties read those same fields
 * back to tell which kinds of tuning are set. BossSetting is the older per-boss phase record that
 * the legacy Store list holds.
 */
using System;
using Newtonsoft.Json;

namespace Encore
{
    internal static class Tokens
    {
        internal const string Rest = "RestScene";
        internal const string MossAsc = "Moss Mother (Weave_03)";
        internal const string Attuned = "Attuned";
        internal const string Ascended = "Ascended";
        internal const string Radiant = "Radiant";
        internal static readonly string[] Difficulties =
        { Attuned, Ascended, Radiant };

        internal static string NextDifficulty(string d)
        {
            int i = Array.IndexOf(Difficulties, d);
            // An unknown difficulty gives index -1, so (-1 + 1 + 3) % 3 = 0 and it moves to
            // Attuned; Radiant at index 2 also wraps to 0.
            return Difficulties[(i + 1 + Difficulties.Length) % Difficulties.Length];
        }

        internal static string NormalizeDifficulty(string d)
        {
            // Anything not in the list, null included, falls back to Attuned, which is also the
            // field's initial value.
            return Array.IndexOf(Difficulties, d) >= 0 ? d : Attuned;
        }
    }

    [Serializable]
    public sealed class Entry
    {
        public string Boss;
        public string Difficulty = Tokens.Attuned;
        /// <summary>
        /// Ignore drops 0 and false when writing; a key missing on read leaves the same default, so
        /// omitted fields round-trip unchanged.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Phase;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Full;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Sum1;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Sum2;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Hp;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Sh1;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Sh2;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Sh3;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Imm;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Sc1;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Sc2;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Sc3;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Sp;
        // Blocked attacks, stored as a mask.
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int At;
        /// <summary>
        /// A rest stop is an entry whose Boss holds the Tokens.Rest marker instead of a boss name.
        /// </summary>
        internal bool IsRest { get { return Boss == Tokens.Rest; } }
        internal bool HasSummons { get { return Sum1 != 0 || Sum2 != 0; } }
        internal bool HasHp { get { return Hp > 0; } }
        internal bool HasSummonHp { get { return Sh1 > 0 || Sh2 > 0 || Sh3 > 0; } }
        internal bool HasImmortal { get { return Imm; } }
        internal bool HasChance { get { return Sc1 != 0 || Sc2 != 0 || Sc3 != 0 || Sp != 0; } }
        internal bool HasAttacks { get { return At != 0; } }
        /// <summary>
        /// True when any tuning field differs from its default. Difficulty is not counted, so an
        /// entry that only changes difficulty still reads as having no settings.
        /// </summary>
        internal bool HasSettings
        {
            get
            {
                return Phase != 0 || Full || HasSummons || HasHp || HasSummonHp || Imm
                    || HasChance || HasAttacks;
            }
        }
    }

    [Serializable]
    public sealed class BossSetting
    {
        public string Boss;
        public int Phase;
        public bool Full;
    }
}
