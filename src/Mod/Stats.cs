using System;
using System.Collections.Generic;

namespace Encore
{
    // Local records per preset and per boss.

    [Serializable]
    public sealed class PresetStats
    {
        public int Attempts;
        public int Clears;
        public int HitlessClears;
        public int Deaths;
        public int BestHits = -1;   // -1 until the first clear
    }

    [Serializable]
    public sealed class BossStats
    {
        public int Fights;
        public int Wins;
        public int HitlessWins;
        public int Hits;
        public int Deaths;
    }

    [Serializable]
    public sealed class StatsData
    {
        public int Version = 1;
        public Dictionary<string, PresetStats> Presets = new Dictionary<string, PresetStats>();
        public Dictionary<string, BossStats> Bosses = new Dictionary<string, BossStats>();
    }

    // One attempt at a preset, written into the records as it goes.
    sealed class RunLog
    {
        readonly string preset;
        readonly string[] bossKeys;
        /// <summary>
        /// hits and practice run parallel to bossKeys, with one slot per boss of the run.
        /// </summary>
        readonly int[] hits;
        readonly bool[] practice;
        bool anyPractice;
        int index;
        // The current boss's hits when its fight began, since a run that moves back fights a boss again.
        int fightStart;
        bool finished;
        internal int TotalHits;
        internal int Index { get { return index; } }

        /// <summary>
        /// The attempt counts as soon as the log is made, so a dropped run still counts. A null key
        /// is never written to the boss records and never listed by Breakdown.
        /// </summary>
        internal RunLog(string presetName, string[] keys)
        {
            preset = presetName;
            bossKeys = keys;
            hits = new int[keys.Length];
            practice = new bool[keys.Length];
            Stats.Preset(preset).Attempts++;
        }

        // The first practised boss takes the attempt back out of the attempts, and the run out of clears and deaths.
        internal bool Practice { get { return anyPractice; } }

        /// <summary>
        /// The attempt is taken back only once per run. The check on Attempts keeps it from going
        /// below zero.
        /// </summary>
        internal void MarkPractice(int i)
        {
            if (finished || i < 0 || i >= practice.Length) return;
            practice[i] = true;
            if (anyPractice) return;
            anyPractice = true;
            var p = Stats.Preset(preset);
            if (p.Attempts > 0) p.Attempts--;
        }

        // Marks every boss from the given one to the end as practice.
        internal void MarkFrom(int from)
        {
            if (finished) return;
            // A negative start is treated as 0. A start past the end marks nothing but still takes
            // the attempt back.
            for (int i = Math.Max(0, from); i < practice.Length; i++) practice[i] = true;
            if (anyPractice) return;
            anyPractice = true;
            var p = Stats.Preset(preset);
            if (p.Attempts > 0) p.Attempts--;
        }

        // Only a climb of the running total counts.
        internal void Hits(int total)
        {
            // total is the run's running total, and the rise since the last call goes to the
            // current boss: 3 then 5 adds 2. A lower or equal total is ignored and TotalHits keeps
            // its higher value.
            if (finished || total <= TotalHits) return;
            hits[index] += total - TotalHits;
            TotalHits = total;
        }

        // Moving to another boss of the run records the fight left behind as won.
        internal void Moved(int newIndex)
        {
            // Moving back to an earlier boss also records the current one as won.
            if (finished || newIndex == index || newIndex < 0 || newIndex >= bossKeys.Length) return;
            RecordFight(won: true, died: false);
            index = newIndex;
            fightStart = hits[index];
        }

        internal void Cleared()
        {
            if (finished) return;
            RecordFight(won: true, died: false);
            finished = true;
            // A practice run still records its non-practice bosses but never counts as a clear.
            if (anyPractice) return;
            var p = Stats.Preset(preset);
            p.Clears++;
            if (TotalHits == 0) p.HitlessClears++;
            // Fewer hits is better, and -1 means there is no clear yet.
            if (p.BestHits < 0 || TotalHits < p.BestHits) p.BestHits = TotalHits;
        }

        internal void Died()
        {
            if (finished) return;
            RecordFight(won: false, died: true);
            finished = true;
            // Boss records are kept even in practice runs. Only the preset's death counter is
            // skipped.
            if (!anyPractice) Stats.Preset(preset).Deaths++;
        }

        // A run that ends without a win or a death.
        internal void Dropped()
        {
            if (finished) return;
            // Counted as a fight that is neither a win nor a death. The preset's counters are left
            // alone.
            RecordFight(won: false, died: false);
            finished = true;
        }

        void RecordFight(bool won, bool died)
        {
            var key = bossKeys[index];
            // Practice bosses and null keys leave the records unchanged.
            if (key == null || practice[index]) return;
            var b = Stats.Boss(key);
            b.Fights++;
            b.Hits += hits[index] - fightStart;
            if (won) b.Wins++;
            if (won && hits[index] == fightStart) b.HitlessWins++;
            if (died) b.Deaths++;
        }

        // Bosses by hits taken, most first, up to limit, the rest trimmed with an ellipsis.
        internal string Breakdown(string[] names, int limit)
        {
            var order = new List<int>();
            for (int i = 0; i < hits.Length; i++)
                if (hits[i] > 0 && bossKeys[i] != null) order.Add(i);
            // Ties keep run order, e.g. hits {2, 5, 2} give indices 1, 0, 2.
            order.Sort(delegate(int a, int b) { return hits[b] != hits[a] ? hits[b].CompareTo(hits[a]) : a.CompareTo(b); });
            var parts = new List<string>();
            // names is indexed like the boss keys. With limit 2 and four bosses hit, the text
            // reads "A 5, B 3, ...".
            for (int i = 0; i < order.Count && i < limit; i++) parts.Add(names[order[i]] + " " + hits[order[i]]);
            if (order.Count > limit) parts.Add("...");
            return string.Join(", ", parts.ToArray());
        }
    }
}
