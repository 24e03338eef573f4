using System;

namespace Encore
{
    // A build is not a restart option and not a separate mode. It changes
    // what the run is allowed to use, so it reads as one coherent build in
    // the status line instead of as a pile of toggles.
    internal static class BuildMath
    {
        /// <summary>
        /// This order fixes the order of codes in every normalised list and variant string.
        /// </summary>
        internal static readonly string[] SkillCodes =
        { "dash", "claw", "eva", "soar", "grip", "needolin", "strike", "drift", "fay" };
        internal const string Word = "build ";

        internal static bool KnownSkill(string code)
        {
            return Array.IndexOf(SkillCodes, code) >= 0;
        }

        // Normalized as a plain list so the same set always produces the same
        // variant string, and therefore the same record key.
        internal static string NormalizeSkills(string csv)
        {
            // Unknown codes, spaces and duplicates are dropped: " soar,dash,soar,xyz" gives
            // "dash,soar".
            if (string.IsNullOrEmpty(csv)) return "";
            string result = "";
            for (int i = 0; i < SkillCodes.Length; i++)
                if (HasSkill(csv, SkillCodes[i]))
                    result += (result.Length > 0 ? "," : "") + SkillCodes[i];
            return result;
        }

        internal static bool HasSkill(string csv, string code)
        {
            if (string.IsNullOrEmpty(csv) || string.IsNullOrEmpty(code)) return false;
            foreach (string c in csv.Split(','))
                if (c.Trim() == code) return true;
            return false;
        }

        internal static string WithSkill(string csv, string code, bool off)
        {
            // An unknown code leaves the list unchanged apart from normalising it.
            if (!KnownSkill(code)) return NormalizeSkills(csv);
            string result = "";
            for (int i = 0; i < SkillCodes.Length; i++)
            {
                string c = SkillCodes[i];
                // The list holds skills that are turned off, so off=true puts the code in and
                // false takes it out.
                bool keep = c == code ? off : HasSkill(csv, c);
                if (keep) result += (result.Length > 0 ? "," : "") + c;
            }
            return result;
        }

        /// <summary>
        /// One letter per binding, in the same order as the bindings array. Entries past the fourth
        /// are ignored.
        /// </summary>
        internal const string Letters = "NSTM";
        internal const int Bindings = 4;

        internal const int GearNeedle = 0;
        internal const int GearMasks = 1;
        internal const int GearSilk = 2;
        internal const int GearRegen = 3;
        internal const int GearPouch = 4;
        internal const int GearKit = 5;
        internal const int GearCount = 6;

        internal static int GearMin(int gear)
        {
            // Masks never go below 1.
            return gear == GearMasks ? 1 : 0;
        }

        internal static int GearMax(int gear, bool maskBinding, int maskCap, bool silkBinding)
        {
            // With the mask binding, the cap is held to 1–10: 0 gives 1 and 15 gives 10.
            if (gear == GearMasks)
                return maskBinding ? Math.Max(1, Math.Min(10, maskCap)) : 10;
            // The silk binding halves the maximum from 18 to 9.
            if (gear == GearSilk)
                return silkBinding ? 9 : 18;
            if (gear == GearRegen) return 3;
            return 4;
        }

        // Cycles within [min, max]; an out-of-range value jumps to the end
        // it is heading towards.
        internal static int Step(int current, int dir, int min, int max)
        {
            // An empty range always gives min.
            if (max < min) return min;
            // With range 0–4, 7 stepped down gives 4 and -3 stepped up gives 0. Within range, 4 up
            // wraps to 0.
            if (current < min || current > max) return dir < 0 ? max : min;
            int next = current + (dir >= 0 ? 1 : -1);
            if (next > max) return min;
            if (next < min) return max;
            return next;
        }

        internal static int CloakState(bool drift, bool fay)
        {
            // Bit 1 is drift and bit 2 is fay, so both give 3.
            return (drift ? 1 : 0) | (fay ? 2 : 0);
        }

        // E.g. "build NTM -claw -soar".
        // Empty when nothing differs from the preset, so an unchanged run
        // is still an ordinary run.
        internal static string Variant(bool[] bindings, string skillsOff)
        {
            string spells = "";
            if (bindings != null)
                for (int i = 0; i < Letters.Length && i < bindings.Length; i++)
                    if (bindings[i]) spells += Letters[i];

            string skills = NormalizeSkills(skillsOff);
            string parts = "";
            if (skills.Length > 0)
                foreach (string c in skills.Split(','))
                    parts = parts + (parts.Length > 0 ? " " : "") + "-" + c;

            string r = "";
            if (spells.Length > 0) r = spells;
            if (parts.Length > 0) r = r.Length > 0 ? r + " " + parts : parts;
            // Bindings {true, false, true, true} with "soar,claw" off give "build NTM -claw
            // -soar". Claw comes first because of the SkillCodes order.
            return r.Length > 0 ? Word + r : "";
        }

        // " · NTM -claw" for the status title, "" when there is no build.
        internal static string Suffix(string variant)
        {
            // Needs text after "build ". A bare "build " or any other prefix gives "".
            if (string.IsNullOrEmpty(variant) || variant.Length <= Word.Length) return "";
            return variant.StartsWith(Word, StringComparison.Ordinal)
                ? " · " + variant.Substring(Word.Length)
                : "";
        }

        internal static bool IsBuildKeyOf(string key, string preset)
        {
            // Must use the same " | " separator and Word as the key builders, or a preset's build
            // records are not found.
            return key != null && preset != null
                && key.StartsWith(preset + " | " + Word, StringComparison.Ordinal);
        }
    }
}
