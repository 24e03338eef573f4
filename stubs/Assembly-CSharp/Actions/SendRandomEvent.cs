// Stand-in for the host (the game): its weighted random event choices. eventMax is the most times in
// a row an event may come, missedMax the most choices an event may miss before it comes for sure,
// activeBool (where given and false) takes an event out of the draw. A weight of 0 never comes.
using System;

namespace HutongGames.PlayMaker.Actions
{
    public class SendRandomEvent : FsmStateAction
    {
        readonly RandomEvents draw = new RandomEvents();
        public FsmEvent[] events;
        public FsmFloat[] weights;

        public override void OnEnter() { draw.Send(Fsm, events, weights, null, null, null); Finish(); }
    }

    public class SendRandomEventV2 : FsmStateAction
    {
        readonly RandomEvents draw = new RandomEvents();
        public FsmEvent[] events;
        public FsmFloat[] weights;
        public FsmInt[] eventMax;

        public override void OnEnter() { draw.Send(Fsm, events, weights, eventMax, null, null); Finish(); }
    }

    public class SendRandomEventV3 : FsmStateAction
    {
        readonly RandomEvents draw = new RandomEvents();
        public FsmEvent[] events;
        public FsmFloat[] weights;
        public FsmInt[] eventMax;
        public FsmInt[] missedMax;

        public override void OnEnter() { draw.Send(Fsm, events, weights, eventMax, missedMax, null); Finish(); }
    }

    public class SendRandomEventV3ActiveBool : FsmStateAction
    {
        readonly RandomEvents draw = new RandomEvents();
        public FsmEvent[] events;
        public FsmFloat[] weights;
        public FsmInt[] eventMax;
        public FsmInt[] missedMax;
        public FsmBool[] activeBool;

        public override void OnEnter() { draw.Send(Fsm, events, weights, eventMax, missedMax, activeBool); Finish(); }
    }

    public class SendRandomEventV4 : FsmStateAction
    {
        readonly RandomEvents draw = new RandomEvents();
        public FsmEvent[] events;
        public FsmFloat[] weights;
        public FsmInt[] eventMax;
        public FsmInt[] missedMax;

        public override void OnEnter() { draw.Send(Fsm, events, weights, eventMax, missedMax, null); Finish(); }
    }

    // One action's draws: which event came last, how many times in a row, how often each missed.
    sealed class RandomEvents
    {
        int last = -1, inRow;
        int[] missed = new int[0];

        internal void Send(Fsm fsm, FsmEvent[] events, FsmFloat[] weights, FsmInt[] eventMax, FsmInt[] missedMax, FsmBool[] activeBool)
        {
            int n = events == null || weights == null ? 0 : Math.Min(events.Length, weights.Length);
            if (missed.Length != n) missed = new int[n];
            Func<int, bool> open = i => events[i] != null && weights[i] != null && weights[i].Value > 0f
                && (activeBool == null || i >= activeBool.Length || activeBool[i] == null || activeBool[i].Value);
            Func<int, bool> allowed = i => open(i) && !(i == last && Limit(eventMax, i) > 0 && inRow >= Limit(eventMax, i));
            int pick = -1;
            for (int i = 0; i < n && pick < 0; i++)
                if (allowed(i) && Limit(missedMax, i) > 0 && missed[i] >= Limit(missedMax, i)) pick = i;
            if (pick < 0) pick = Weighted(n, weights, allowed);
            if (pick < 0) pick = Weighted(n, weights, open);
            if (pick < 0) return;
            for (int i = 0; i < n; i++) missed[i] = i == pick ? 0 : missed[i] + 1;
            inRow = pick == last ? inRow + 1 : 1;
            last = pick;
            fsm.Event(events[pick].Name);
        }

        static int Limit(FsmInt[] limits, int i)
        {
            return limits == null || i >= limits.Length || limits[i] == null ? 0 : limits[i].Value;
        }

        static int Weighted(int n, FsmFloat[] weights, Func<int, bool> ok)
        {
            float total = 0f;
            for (int i = 0; i < n; i++) if (ok(i)) total += weights[i].Value;
            float r = UnityEngine.Random.Range(0f, total);
            int pick = -1;
            for (int i = 0; i < n; i++)
            {
                if (!ok(i)) continue;
                pick = i;
                r -= weights[i].Value;
                if (r < 0f) break;
            }
            return pick;
        }
    }
}
