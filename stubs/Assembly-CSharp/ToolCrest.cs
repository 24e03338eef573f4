// Stand-in for the host (the game): a crest. It is worn when PlayerData names it; an upgrade names
// the crest it replaces in previousVersion.
using UnityEngine;

public class ToolCrest : ScriptableObject
{
    public class SlotInfo
    {
        public ToolItemType Type;
        public bool IsLocked;
    }

    public ToolCrest previousVersion;
    public string DisplayName;
    public SlotInfo[] Slots = new SlotInfo[0];

    public bool IsUnlocked { get; set; }

    public bool IsEquipped { get { return PlayerData.instance != null && PlayerData.instance.CurrentCrestID == name; } }

    public bool IsUpgradedVersionUnlocked
    {
        get { return ToolItemManager.Crests.Exists(c => c.previousVersion == this && c.IsUnlocked); }
    }
}
