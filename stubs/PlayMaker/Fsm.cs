// Stand-in for the host: a PlayMaker state machine. Entering a state runs its enabled actions' OnEnter
// in order; once all of them have finished, FINISHED is raised; an event follows the active state's
// transition of that name. Each frame the active state's unfinished actions run their OnUpdate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        const int MaxLoop = 1000;
        FsmState next;
        bool entering;
        int entries;

        public string Name { get; set; }
        public PlayMakerFSM Owner { get; internal set; }
        public GameObject GameObject { get { return Owner == null ? null : Owner.gameObject; } }
        public FsmState[] States { get; set; } = new FsmState[0];
        public string StartState { get; set; }
        public FsmVariables Variables { get; set; } = new FsmVariables();
        public bool Started { get; private set; }
        public FsmState ActiveState { get; private set; }
        public string ActiveStateName { get { return ActiveState == null ? null : ActiveState.Name; } }

        public FsmState GetState(string name) { return States.FirstOrDefault(s => s != null && s.Name == name); }

        public void Start()
        {
            if (Started) return;
            Started = true;
            SwitchState(GetState(StartState) ?? States.FirstOrDefault());
        }

        public void Event(string eventName)
        {
            if (ActiveState == null) return;
            StandIn.Events.Raise(this, eventName);
            foreach (FsmTransition t in ActiveState.Transitions)
                if (t != null && t.EventName == eventName) { SwitchState(t.ToFsmState ?? GetState(t.ToState)); return; }
        }

        // A state entered from inside another state's actions is entered once those stop, so a chain
        // of states that finish at once runs in this loop instead of ever deeper calls.
        public void SetState(string stateName) { SwitchState(GetState(stateName)); }

        void SwitchState(FsmState state)
        {
            if (state == null) return;
            next = state;
            if (entering) return;
            entering = true;
            try
            {
                for (int i = 0; next != null && i < MaxLoop; i++)
                {
                    FsmState s = next;
                    next = null;
                    Enter(s);
                }
            }
            finally { entering = false; next = null; }
        }

        // Once a frame (PlayMakerFSM's Update), until an action leaves the state.
        internal void Update()
        {
            FsmState state = ActiveState;
            if (state == null) return;
            int at = entries;
            foreach (FsmStateAction a in state.Actions)
                if (entries == at && a != null && a.Enabled && !a.Finished) a.OnUpdate();
        }

        void Enter(FsmState state)
        {
            ActiveState = state;
            entries++;
            foreach (FsmStateAction a in state.Actions) if (a != null) a.Begin(this, state);
            foreach (FsmStateAction a in state.Actions)
            {
                if (next != null) return;
                if (a != null && a.Enabled) a.OnEnter();
            }
            if (next == null && AllFinished(state)) Event("FINISHED");
        }

        // An action that finishes later, outside OnEnter.
        internal void ActionFinished(FsmState state)
        {
            if (!entering && ActiveState == state && AllFinished(state)) Event("FINISHED");
        }

        static bool AllFinished(FsmState state)
        {
            return state.Actions.All(a => a == null || !a.Enabled || a.Finished);
        }

        // The FSM of an Instantiate'd copy: its own states, actions and variables, as Unity would
        // deserialize them, not started yet. Events and objects outside PlayMaker stay shared.
        internal Fsm CopyFor(PlayMakerFSM owner)
        {
            var copy = (Fsm)Deep(this, new Dictionary<object, object>());
            copy.Owner = owner;
            copy.Started = false;
            copy.ActiveState = null;
            return copy;
        }

        static readonly MethodInfo shallow = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object Deep(object o, Dictionary<object, object> made)
        {
            if (o == null || o is FsmEvent) return o;
            Type t = o.GetType();
            if (!(o is Array) && !typeof(FsmStateAction).IsAssignableFrom(t) && (t.Namespace == null || !t.Namespace.StartsWith("HutongGames.PlayMaker"))) return o;
            object copy;
            if (made.TryGetValue(o, out copy)) return copy;
            made[o] = copy = shallow.Invoke(o, null);
            if (copy is Array a)
                for (int i = 0; i < a.Length; i++) a.SetValue(Deep(a.GetValue(i), made), i);
            else
                for (; t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, Deep(f.GetValue(o), made));
            return copy;
        }
    }
}
