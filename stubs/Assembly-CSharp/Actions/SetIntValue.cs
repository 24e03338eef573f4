// Stand-in for the host (the game's PlayMaker action): intVariable = intValue.
namespace HutongGames.PlayMaker.Actions
{
    public class SetIntValue : FsmStateAction
    {
        public FsmInt intVariable, intValue;

        public override void OnEnter()
        {
            intVariable.Value = intValue.Value;
            Finish();
        }
    }
}
