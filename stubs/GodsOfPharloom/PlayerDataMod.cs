// Stand-in for the host (the other mod): its part of the save, the challenge bindings.
using System.Collections.Generic;

namespace Gods_Of_Pharloom
{
    public class PlayerDataMod
    {
        public static PlayerDataMod instance;

        public Dictionary<string, bool> bindings = new Dictionary<string, bool>
        {
            { "Needle Binding", false }, { "Silk Binding", false }, { "Tools Binding", false }, { "Mask Binding", false }
        };
        public int previousHealthCount;
    }
}
