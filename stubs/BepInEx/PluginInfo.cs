// Stand-in for the host (BepInEx 5): what the loader knows of a loaded plug-in.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }
}
