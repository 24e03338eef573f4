// Stand-in for the host (the game's PlayMaker action): boolVariable = boolValue.
namespace HutongGames.PlayMaker.Actions
{
    public class SetBoolValue : FsmStateAction
    {
        public FsmBool boolVariable, boolValue;

        public override void OnEnter()
        {
            boolVariable.Value = boolValue.Value;
            Finish();
        }
    }
}
