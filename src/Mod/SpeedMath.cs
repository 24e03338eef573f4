/*
 * Clamps and rounds a game speed percentage and turns it into record-key and title text. Only
 * speeds above 100 produce a variant, which PresetKey appends to the preset name after " | ".
 * IsSpeedKeyOf and IsVariantKeyOf use that prefix to recognise keys that belong to a preset,
 * together with BuildMath's build keys.
 */
using System;

namespace Encore
{
    // Speed 100 means no change. Above 100 makes the run harder;
    // below 100 is a slowed practice mode and is not a variant.
    internal static class SpeedMath
    {
        internal const int Normal = 100;
        internal const int Min = 25;
        internal const int Max = 300;
        internal const int Step = 5;
        internal const int BigStep = 25;
        private const string Word = "speed ";

        internal static int Clamp(int percent)
        {
            if (percent < Min) return Min;
            if (percent > Max) return Max;
            // Rounds in-range values to the nearest multiple of 5, with halves going up: 102 gives
            // 104 / 5 * 5 = 100, and 103 gives 105.
            return (percent + 2) / Step * Step;
        }

        internal static float Factor(int percent)
        {
            return Clamp(percent) / 100f;
        }

        internal static bool Changes(int percent)
        {
            return Clamp(percent) != Normal;
        }

        internal static bool IsChallenge(int percent)
        {
            return Clamp(percent) > Normal;
        }

        internal static bool IsPractice(int percent)
        {
            return Clamp(percent) < Normal;
        }

        internal static string Variant(int percent)
        {
            return IsChallenge(percent) ? Word + Clamp(percent) : "";
        }

        internal static string Join(string first, string second)
        {
            // Empty parts drop out, so joining a variant with an empty one leaves no stray
            // separator.
            if (string.IsNullOrEmpty(first)) return second ?? "";
            if (string.IsNullOrEmpty(second)) return first;
            return first + " | " + second;
        }

        internal static string Suffix(int percent)
        {
            return IsChallenge(percent) ? " · " + Clamp(percent) + "%" : "";
        }

        internal static int Nudge(int percent, int direction, bool big)
        {
            int step = big ? BigStep : Step;
            // Clamping first snaps an off-grid value before stepping: 297 with a big step becomes
            // 295, then 320, which clamps to 300.
            return Clamp(Clamp(percent) + (direction < 0 ? -step : step));
        }

        // Only an actual speed change is a variant. A preset is still
        // complete at speed 100, and a slowed value is treated the same way.
        internal static string PresetKey(string preset, string variant)
        {
            return string.IsNullOrEmpty(variant) ? preset : preset + " | " + variant;
        }

        internal static bool IsSpeedKeyOf(string key, string preset)
        {
            // An ordinal prefix test, so the plain preset key with no suffix never matches.
            return key != null && preset != null && key.StartsWith(preset + " | speed ", StringComparison.Ordinal);
        }

        internal static bool IsVariantKeyOf(string key, string preset)
        {
            return IsSpeedKeyOf(key, preset) || BuildMath.IsBuildKeyOf(key, preset);
        }
    }
}
