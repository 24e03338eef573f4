// Stand-in for the host (BepInEx 5): the plug-ins loaded so far, and (host side) loading one.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        internal static BepInPlugin MetadataOf(Type type)
            => (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))
               ?? throw new ArgumentException(type.FullName + " has no BepInPlugin attribute");

        internal static PluginInfo InfoOf(Type type) => new PluginInfo
        {
            Metadata = MetadataOf(type),
            Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
            Location = type.Assembly.Location,
        };

        /// <summary>
        /// Host side: loads a plug-in class as the loader would. Its info is recorded under its GUID;
        /// a missing hard dependency is logged and the plug-in skipped (null); else it is added to
        /// the manager object (constructor, then Awake; Start comes with the first frame).
        /// </summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            PluginInfo info = InfoOf(pluginType);
            string missing = info.Dependencies
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).FirstOrDefault();
            if (missing != null)
            {
                log.LogError("Could not load [" + info + "] because it has missing dependencies: " + missing);
                return null;
            }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            log.LogInfo("Loading [" + info + "]");
            PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            return info.Instance;
        }
    }
}
