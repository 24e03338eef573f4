// Stand-in for the host (the game's PlayMaker action): stores one of the object's children, at random.
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class GetRandomChild : FsmStateAction
    {
        public FsmOwnerDefault gameObject;
        public FsmGameObject storeResult;

        public override void OnEnter()
        {
            Transform t = Target(gameObject).transform;
            if (t.childCount > 0) storeResult.Value = t.GetChild(UnityEngine.Random.Range(0, t.childCount)).gameObject;
            Finish();
        }
    }
}
