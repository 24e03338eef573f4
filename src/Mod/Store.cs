using System;
using System.Collections.Generic;

namespace Encore
{
    [Serializable]
    public sealed class Store
    {
        public int Version = 1;
        public string Selected;
        /// <summary>
        /// Clamped to 1–60 when loaded.
        /// </summary>
        public int RandomCount = 10;
        // Legacy 0.3.x store. Its empty JSON array must not be written back into
        // new data, or old files keep looking like they still depend on it.
        public List<BossSetting> Phases = new List<BossSetting>();
        public string RandomPool = "p5";
        public string RandomSeed = "";
        /// <summary>
        /// Newtonsoft finds this method by name, so Phases is still read from old files but never
        /// written.
        /// </summary>
        public bool ShouldSerializePhases() { return false; }
        // Whether RandomSeed is one the player typed.
        public bool RandomSeedTyped;
        public List<Preset> Presets = new List<Preset>();
    }
}
