// Stand-in for the host (BepInEx 5): the loader's folders, under a root the host sets.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths() { SetRoot(Directory.GetCurrentDirectory()); }

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>Host side: the game folder; BepInEx, BepInEx/config and BepInEx/plugins go under it.</summary>
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = gameRoot;
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
