// Stand-in for the host (the game's PlayMaker action): sends sendEvent to the FSMs of the target
// object, or to its own FSM when no object is set.
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public class SendEventByName : FsmStateAction
    {
        public FsmEventTarget eventTarget;
        public FsmString sendEvent;

        public override void OnEnter()
        {
            FsmGameObject to = eventTarget == null || eventTarget.gameObject == null ? null : eventTarget.gameObject.GameObject;
            GameObject go = to == null ? null : to.Value;
            if (go == null) Fsm.Event(sendEvent.Value);
            else foreach (PlayMakerFSM fsm in go.GetComponents<PlayMakerFSM>()) fsm.SendEvent(sendEvent.Value);
            Finish();
        }
    }
}
