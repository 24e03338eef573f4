using System.Collections.Generic;

namespace Encore
{
    /// <summary>
    /// Groups crests into evolution families through each entry's Previous link and steps within a
    /// family.
    /// </summary>
    internal static class CrestMath
    {
        internal sealed class Entry
        {
            internal string Name = "";
            internal string Previous = "";
            internal bool Unlocked;

            internal Entry(string name, string previous, bool unlocked)
            {
                Name = name ?? "";
                Previous = previous ?? "";
                Unlocked = unlocked;
            }
        }

        // The unlocked crests grouped into evolution families, every family
        // ordered by its depth from its start, in placement order. For every
        // member of a family of two or more, level gets its depth (the start
        // being level 1) and levels the family's size.
        internal static List<List<string>> Families(List<Entry> all, Dictionary<string, int> level, Dictionary<string, int> levels)
        {
            List<List<string>> families = new List<List<string>>();
            if (all == null) return families;

            Dictionary<string, Entry> byName = new Dictionary<string, Entry>();
            for (int i = 0; i < all.Count; i++)
            {
                // Only the first entry with a given name is kept. Later duplicates are ignored
                // both for chain walking and below.
                if (all[i] != null && all[i].Name.Length > 0 && !byName.ContainsKey(all[i].Name))
                    byName[all[i].Name] = all[i];
            }

            List<string> order = new List<string>();
            Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>();
            Dictionary<string, int> depth = new Dictionary<string, int>();
            for (int i = 0; i < all.Count; i++)
            {
                Entry e = all[i];
                // A name seen twice in all is placed once, at its first unlocked occurrence.
                if (e == null || !e.Unlocked || e.Name.Length == 0 || depth.ContainsKey(e.Name)) continue;

                string root = e.Name;
                int d = 0;
                // The walk follows locked ancestors too. It stops after 8 steps, so a cycle or a
                // longer chain ends with depth 8 at whatever name it reached.
                for (int guard = 0; guard < 8; guard++)
                {
                    // This reuses e through out, which is why all[i] is used after the loop.
                    if (!byName.TryGetValue(root, out e) || e.Previous.Length == 0 || !byName.ContainsKey(e.Previous)) break;
                    root = e.Previous;
                    d++;
                }

                List<string> members;
                if (!groups.TryGetValue(root, out members))
                {
                    members = new List<string>();
                    groups[root] = members;
                    order.Add(root);
                }
                members.Add(all[i].Name);
                depth[all[i].Name] = d;
            }

            for (int n = 0; n < order.Count; n++)
            {
                List<string> members = groups[order[n]];
                // This is a stable insertion sort by depth, so equal depths keep placement order.
                // For example, depths 2,0,1 become 0,1,2.
                for (int i = 1; i < members.Count; i++)
                {
                    string name = members[i];
                    int pos = i - 1;
                    while (pos >= 0 && depth[members[pos]] > depth[name])
                    {
                        members[pos + 1] = members[pos];
                        pos--;
                    }
                    members[pos + 1] = name;
                }
                // Singletons and null dictionaries leave level and levels untouched. Because depth
                // counts locked ancestors, a family with a locked start begins above level 1.
                if (members.Count > 1 && level != null && levels != null)
                {
                    for (int i = 0; i < members.Count; i++)
                    {
                        level[members[i]] = depth[members[i]] + 1;
                        levels[members[i]] = members.Count;
                    }
                }
                families.Add(members);
            }
            return families;
        }

        // The families of Families, concatenated.
        internal static List<string> Order(List<Entry> all, Dictionary<string, int> level, Dictionary<string, int> levels)
        {
            List<string> order = new List<string>();
            List<List<string>> families = Families(all, level, levels);
            for (int i = 0; i < families.Count; i++)
                order.AddRange(families[i]);
            return order;
        }

        // The current crest while it is in the family, the picked one while
        // it is, the last member otherwise.
        internal static string Representative(List<string> members, string current, string picked)
        {
            if (members == null || members.Count == 0) return "";
            if (!string.IsNullOrEmpty(current) && members.Contains(current)) return current;
            if (!string.IsNullOrEmpty(picked) && members.Contains(picked)) return picked;
            return members[members.Count - 1];
        }

        // The neighbour of from inside its own family, wrapping around, dir
        // giving the direction. Unknown names hold still.
        internal static string Step(List<string> members, string from, int dir)
        {
            // A null from comes back as an empty string.
            if (members == null || members.Count == 0) return from ?? "";
            int i = members.IndexOf(from ?? "");
            if (i < 0 || members.Count == 1) return from ?? "";
            int n = members.Count;
            return members[(i + (dir >= 0 ? 1 : -1) + n) % n];
        }

        // Items per row so that the rows come out as even as possible,
        // never more than most.
        internal static int PerRow(int total, int most)
        {
            if (total <= 0 || most <= 0) return System.Math.Max(1, most);
            int rows = (total + most - 1) / most;
            if (rows <= 1) return most;
            return (total + rows - 1) / rows;
        }
    }
}
