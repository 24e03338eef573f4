using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Encore
{
    [Serializable]
    public sealed class Preset
    {
        /// <summary>
        /// Only the defaults ("p5-seg-N") and the random preset carry an id.
        /// </summary>
        public string Id;
        public string Name;
        // Hides the boss order.
        public bool Hidden;
        public List<Entry> Entries = new List<Entry>();

        // Bench stops are not bosses. Not written to presets.json.
        [JsonIgnore]
        public int BossCount
        {
            get
            {
                int n = 0;
                foreach (Entry e in Entries) if (!e.IsRest) n++;
                return n;
            }
        }

        /// <summary>
        /// A deep copy with new Entry objects, since Menu keys its state by entry. The copy goes
        /// through the same JSON as presets.json, so every stored field is carried. The id stays
        /// with the original.
        /// </summary>
        internal Preset Clone(string newName)
        {
            Preset p = JsonConvert.DeserializeObject<Preset>(JsonConvert.SerializeObject(this));
            p.Id = null;
            p.Name = newName;
            return p;
        }
    }
}
