// Stand-in for the host (the game): a tool and the kind of slot it fits.
using UnityEngine;

public enum ToolItemType { Red, Blue, Yellow, Skill }

public class ToolItem : ScriptableObject
{
    public ToolItemType Type;
    public string DisplayName;
    public bool IsUnlocked { get; set; }
}
