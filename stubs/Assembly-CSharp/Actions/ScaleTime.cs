// Stand-in for the host (the game's PlayMaker action): writes Unity's time scale itself.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class ScaleTime : FsmStateAction
    {
        public FsmFloat timeScale;

        public override void OnEnter()
        {
            DoTimeScale();
            Finish();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void DoTimeScale() { Time.timeScale = timeScale.Value; }
    }
}
