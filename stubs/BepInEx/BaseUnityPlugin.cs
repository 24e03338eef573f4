// Stand-in for the host (BepInEx 5): the base of a plug-in; its constructor gives it its info,
// log source and config file (<ConfigPath>/<GUID>.cfg, not written yet).
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = Chainloader.MetadataOf(GetType());
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) ? info : Chainloader.InfoOf(GetType());
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
