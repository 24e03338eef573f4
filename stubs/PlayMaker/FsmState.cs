// Stand-in for the host: an FSM state with its actions and its transitions out.
namespace HutongGames.PlayMaker
{
    public class FsmState
    {
        public FsmState(string name) { Name = name; }

        public string Name { get; }
        public FsmStateAction[] Actions { get; set; } = new FsmStateAction[0];
        public FsmTransition[] Transitions { get; set; } = new FsmTransition[0];
    }

    public class FsmTransition
    {
        public FsmEvent FsmEvent { get; set; }
        public string EventName { get { return FsmEvent == null ? null : FsmEvent.Name; } }
        public string ToState { get; set; }
        public FsmState ToFsmState { get; set; }
    }
}
