// Stand-in for the host: the component that carries one FSM; Unity's Start message starts it and its
// Update runs it a frame on. A copy made by Instantiate takes its own FSM on first use.
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    Fsm fsm;

    public PlayMakerFSM() { fsm = new Fsm { Owner = this }; }

    public Fsm Fsm
    {
        get
        {
            if (!ReferenceEquals(fsm.Owner, this)) fsm = fsm.CopyFor(this);
            return fsm;
        }
    }
    public string FsmName { get { return Fsm.Name; } set { Fsm.Name = value; } }
    public FsmState[] FsmStates { get { return Fsm.States; } }
    public FsmVariables FsmVariables { get { return Fsm.Variables; } }

    public void SendEvent(string eventName) { Fsm.Event(eventName); }

    void Start() { Fsm.Start(); }

    void Update() { Fsm.Update(); }
}
