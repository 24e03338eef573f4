// Stand-in for the host: the base of every FSM action. An action is done once it calls Finish, in
// OnEnter or in an OnUpdate of a later frame.
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public abstract class FsmStateAction
    {
        public bool Enabled { get; set; } = true;
        public bool Finished { get; private set; }
        public Fsm Fsm { get; private set; }
        public FsmState State { get; private set; }
        public GameObject Owner { get { return Fsm.GameObject; } }

        internal void Begin(Fsm fsm, FsmState state)
        {
            Fsm = fsm;
            State = state;
            Finished = false;
        }

        public virtual void OnEnter() { }

        public virtual void OnUpdate() { }

        public void Finish()
        {
            Finished = true;
            Fsm.ActionFinished(State);
        }

        // The object an FsmOwnerDefault names, or this FSM's own object.
        protected GameObject Target(FsmOwnerDefault target)
        {
            GameObject go = target == null || target.GameObject == null ? null : target.GameObject.Value;
            return go != null ? go : Owner;
        }
    }
}
