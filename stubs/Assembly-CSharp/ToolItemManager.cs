// Stand-in for the host (the game): the crests and tools the game knows (filled by the host), and
// equipping them into PlayerData.
using System.Collections.Generic;

public static class ToolItemManager
{
    public enum ReplenishMethod { Swap }

    public static readonly List<ToolCrest> Crests = new List<ToolCrest>();
    public static readonly List<ToolItem> Tools = new List<ToolItem>();

    public static List<ToolCrest> GetAllCrests() { return new List<ToolCrest>(Crests); }

    public static ToolCrest GetCrestByName(string name) { return Crests.Find(c => c.name == name); }

    public static List<ToolItem> GetUnlockedTools() { return Tools.FindAll(t => t.IsUnlocked); }

    public static ToolItem GetToolByName(string name) { return Tools.Find(t => t.name == name); }

    public static void AutoEquip(ToolCrest crest, bool force, bool silent) { PlayerData.instance.CurrentCrestID = crest.name; }

    public static void SetEquippedTools(string crestName, List<string> tools)
    {
        List<ToolCrestsData.SlotData> slots = PlayerData.instance.ToolEquips.GetData(crestName).Slots;
        for (int i = 0; i < tools.Count; i++)
        {
            if (i == slots.Count) slots.Add(new ToolCrestsData.SlotData());
            slots[i].EquippedTool = tools[i];
        }
    }

    // The game redraws its HUD here; the stand-in has none.
    public static void SendEquippedChangedEvent(bool force) { }

    // The stand-in's tools carry no stock to refill.
    public static void TryReplenishTools(bool doReplenish, ReplenishMethod method) { }
}
