// Stand-in for the host (the game's PlayMaker action): stores a coin toss.
namespace HutongGames.PlayMaker.Actions
{
    public class RandomBool : FsmStateAction
    {
        public FsmBool storeResult;

        public override void OnEnter()
        {
            storeResult.Value = UnityEngine.Random.Range(0, 2) == 1;
            Finish();
        }
    }
}
