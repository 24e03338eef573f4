using System;
using System.Text;

namespace Encore
{
    // Детерминированный ГСЧ: SplitMix64 — одно зерно в одно состояние, без
    // Random/глобального состояния, чтобы пул и порядок воспроизводились у всех.
    // Seeded RNG: SplitMix64 — one seed → one state, no Random/ambient state, so the pool and
    // the boss order reproduce for everyone.
    internal sealed class Rng
    {
        private ulong state;
        internal Rng(ulong seed) { state = seed; }

        internal ulong NextU64()
        {
            // Changing any constant or shift here changes the boss order produced by every
            // existing seed.
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        // Равномерное целое в [0, n) — отбраковка, без деления по модулю.
        // Uniform int in [0, n) — rejection, no modulo bias.
        internal int Next(int n)
        {
            // Returns without calling NextU64, so n of 0 or 1 never advances the state.
            if (n <= 1) return 0;
            // Bound is the largest multiple of n: for n = 10, MaxValue % 10 = 5, so the top 6
            // values are redrawn.
            ulong bound = ulong.MaxValue - ulong.MaxValue % (ulong)n;
            ulong x;
            do { x = NextU64(); } while (x >= bound);
            return (int)(x % (ulong)n);
        }
    }

    // Общее зерно — одинаковый вывод у всех, без обмена по сети. Алфавит без двусмысленных символов.
    // The shared seed: the same output for everyone with no network.
    internal static class Seed
    {
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // без O/0, I/1 — не путаются
        internal const int Length = 6;

        internal const int MaxLength = 24;

        internal static string Make()
        {
            // 6 символов из 32 → 32⁶ ≈ 1,07 млрд возможных кодов.
            // 32⁶ ≈ 1.07 billion possible codes.
            byte[] guid = Guid.NewGuid().ToByteArray();
            var sb = new StringBuilder(Length);
            // 256 divides evenly by 32, so each byte maps to every character equally often.
            for (int i = 0; i < Length; i++) sb.Append(Alphabet[guid[i] % Alphabet.Length]);
            return sb.ToString();
        }

        internal static string Normalize(string text)
        {
            // Trimmed and upper-cased: " abc234" and "ABC234" hash to the same seed.
            return (text ?? "").Trim().ToUpperInvariant();
        }

        // FNV-1a, 64 бит — из него зерно для Rng.
        // 64-bit FNV-1a — the RNG's input.
        internal static ulong Hash(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Normalize(text));
            ulong h = 0xcbf29ce484222325UL;
            foreach (byte b in bytes)
            {
                h ^= b;
                h *= 0x100000001b3UL;
            }
            return h;
        }
    }
}
