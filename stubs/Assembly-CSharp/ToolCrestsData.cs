// Stand-in for the host (the game): the tools seated in each crest's slots, kept in the save.
using System.Collections.Generic;

public class ToolCrestsData
{
    readonly Dictionary<string, Data> crests = new Dictionary<string, Data>();

    public class SlotData
    {
        public string EquippedTool;
        public bool IsUnlocked;
    }

    public class Data
    {
        public List<SlotData> Slots = new List<SlotData>();
    }

    public Data GetData(string crestName)
    {
        Data d;
        if (!crests.TryGetValue(crestName, out d)) crests[crestName] = d = new Data();
        return d;
    }
}
