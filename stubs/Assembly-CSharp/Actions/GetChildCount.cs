// Stand-in for the host (the game's PlayMaker action): stores how many children the object has.
namespace HutongGames.PlayMaker.Actions
{
    public class GetChildCount : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmInt storeResult;

        public override void OnEnter()
        {
            storeResult.Value = Target(gameObject).transform.childCount;
            Finish();
        }
    }
}
