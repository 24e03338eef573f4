using System.Collections.Generic;
using System.Linq;

namespace Encore
{
    // Состав пула. У «Только P5» — каталог ∩ P5, не белый список.
    // Pool composition. «P5 only» is the catalog ∩ P5 — not a white list.
    internal static class Pool
    {
        internal const string P5 = "p5", All = "all";

        /// <summary>
        /// Anything but "all", null included, means P5.
        /// </summary>
        internal static string Normalize(string pool) => pool == All ? All : P5;

        internal static string Toggle(string pool) => Normalize(pool) == P5 ? All : P5;

        // Порядок — по имени: обход HashSet даёт порядок реализации, разный по рантаймам.
        // Order by name: a HashSet loop makes implementation-dependent order, varying across runtimes.
        internal static List<string> Build(string pool, IList<string> catalog)
        {
            // The set drops duplicate catalog entries.
            var set = new HashSet<string>(catalog);
            var result = new List<string>();
            if (Normalize(pool) == All) result.AddRange(set);
            else foreach (string p in Defaults.P5Bosses()) if (set.Contains(p)) result.Add(p);
            // Ordinal sort, so neither culture nor set order changes the result for a seed.
            result.Sort(System.StringComparer.Ordinal);
            return result;
        }
    }

    // Random: пул перемешивается раз за разом, пока не наберётся нужное число боссов;
    // повтор подряд на стыке не допускается.
    // Random: reshuffle the pool round after round, no consecutive repeat at the seams.
    internal static class Randomizer
    {
        internal static List<string> Roll(string pool, IList<string> catalog, int count, string seed)
        {
            return Pick(Pool.Build(pool, catalog), count, new Rng(Seed.Hash(seed)));
        }

        internal static List<string> Pick(IList<string> pool, int count, Rng rng)
        {
            var order = new List<string>();
            // An empty pool returns an empty list at once; the loop below would otherwise never
            // end.
            if (pool.Count == 0) return order;
            var shuffled = new List<string>(pool);
            while (order.Count < count)
            {
                // Each round reshuffles the previous round's order, not the pool, so every round
                // depends on all before it.
                Shuffle(shuffled, rng);
                // В начале перетасованного не должно быть «паровоза».
                // The shuffled run mustn't open with a back-to-back pair.
                if (order.Count > 0 && shuffled.Count > 1 && shuffled[0] == order[order.Count - 1])
                {
                    string t = shuffled[0]; shuffled[0] = shuffled[1]; shuffled[1] = t;
                }
                // The last round is cut off once count is reached.
                for (int i = 0; i < shuffled.Count && order.Count < count; i++) order.Add(shuffled[i]);
            }
            return order;
        }

        // Фишер–Йетс сверху вниз, `Next(i + 1)`.
        private static void Shuffle(List<string> list, Rng rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // j ranges over 0..i, i included, so an item may stay in place.
                int j = rng.Next(i + 1);
                string t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }
    }
}
