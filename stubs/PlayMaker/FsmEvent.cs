// Stand-in for the host: PlayMaker's events, one instance per name.
using System.Collections.Generic;

namespace HutongGames.PlayMaker
{
    public class FsmEvent
    {
        static readonly Dictionary<string, FsmEvent> all = new Dictionary<string, FsmEvent>();

        public string Name { get; }

        FsmEvent(string name) { Name = name; }

        public static FsmEvent GetFsmEvent(string name)
        {
            FsmEvent e;
            if (!all.TryGetValue(name, out e)) all[name] = e = new FsmEvent(name);
            return e;
        }
    }
}
