// Stand-in for the host (the game's PlayMaker action): compares two ints and sends the event of the outcome.
namespace HutongGames.PlayMaker.Actions
{
    public class IntCompare : FsmStateAction
    {
        public FsmInt integer1, integer2;
        public FsmEvent equal, lessThan, greaterThan;

        public override void OnEnter()
        {
            int a = integer1.Value, b = integer2.Value;
            FsmEvent e = a == b ? equal : a < b ? lessThan : greaterThan;
            if (e != null) Fsm.Event(e.Name);
            Finish();
        }
    }
}
