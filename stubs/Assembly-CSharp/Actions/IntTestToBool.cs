// Stand-in for the host (the game's PlayMaker action): compares two ints into bools.
namespace HutongGames.PlayMaker.Actions
{
    public class IntTestToBool : FsmStateAction
    {
        public FsmInt int1, int2;
        public FsmBool equalBool, lessThanBool, greaterThanBool;

        public override void OnEnter()
        {
            int a = int1.Value, b = int2.Value;
            if (equalBool != null) equalBool.Value = a == b;
            if (lessThanBool != null) lessThanBool.Value = a < b;
            if (greaterThanBool != null) greaterThanBool.Value = a > b;
            Finish();
        }
    }
}
