// Stand-in for the host (the other mod): its catalog of boss rooms (filled by the host).
using System.Collections.Generic;

namespace Gods_Of_Pharloom
{
    public class BossScene
    {
        public enum SceneType { Boss, PantheonNormal }

        public static Dictionary<string, BossScene> bosses = new Dictionary<string, BossScene>();

        public SceneType sceneType;
        public string sceneName;
        public BossScene ascendedVersion;
    }
}
