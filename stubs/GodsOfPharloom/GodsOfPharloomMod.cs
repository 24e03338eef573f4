// Stand-in for the host (the other mod): its plug-in, the list of rooms it adds, and its save of the
// bindings (Key = Value lines beside the configs).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace Gods_Of_Pharloom
{
    [BepInPlugin("bepinex.plugin.test", "Gods of Pharloom", "1.0.0")]
    public class GodsOfPharloomMod : BaseUnityPlugin
    {
        public static GodsOfPharloomMod instance;
        public static List<BossScene> customScenes = new List<BossScene>();

        void Awake() { instance = this; }

        public void SaveModData()
        {
            PlayerDataMod data = PlayerDataMod.instance;
            if (data == null) return;
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, "GodsOfPharloom.save"),
                data.bindings.Select(kv => kv.Key + " = " + kv.Value).ToArray());
        }
    }
}
