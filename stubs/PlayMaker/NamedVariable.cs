// Stand-in for the host: PlayMaker's FSM variables, shared by reference between an FSM and its actions.
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public abstract class NamedVariable
    {
        public string Name { get; set; }
    }

    public class FsmInt : NamedVariable { public int Value { get; set; } }

    public class FsmFloat : NamedVariable { public float Value { get; set; } }

    public class FsmBool : NamedVariable { public bool Value { get; set; } }

    public class FsmString : NamedVariable { public string Value { get; set; } }

    public class FsmGameObject : NamedVariable { public GameObject Value { get; set; } }

    // An action's target object: GameObject's value, or the FSM's own object when that is empty.
    public class FsmOwnerDefault
    {
        public FsmGameObject GameObject { get; set; }
    }

    public class FsmEventTarget
    {
        public FsmOwnerDefault gameObject;
    }
}
