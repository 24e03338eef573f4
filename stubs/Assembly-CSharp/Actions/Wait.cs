// Stand-in for the host (the game's PlayMaker action): finishes once time seconds of game time have passed.
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class Wait : FsmStateAction
    {
        public FsmFloat time;
        float passed;

        public override void OnEnter()
        {
            passed = 0f;
            if (time.Value <= 0f) Finish();
        }

        public override void OnUpdate()
        {
            passed += Time.deltaTime;
            if (passed >= time.Value) Finish();
        }
    }
}
