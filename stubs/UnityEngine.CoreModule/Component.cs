// Stand-in for the host (Unity): components, behaviours and their message calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        // Calls a parameterless Unity message (Awake, Start, Update, ...) if the class has one.
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return false;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(message + " of " + GetType().Name + ": " + e.InnerException); }
            return true;
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (Awoken) Send(value ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>
        /// Only the component's own flag counts, unlike Unity, which also needs its GameObject
        /// active in the hierarchy.
        /// </summary>
        public bool isActiveAndEnabled => on && gameObject != null;
        internal bool Awoken, Started;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        internal List<Coroutine> Routines = new List<Coroutine>();

        // Runs the routine up to its first yield now; the host loop resumes it after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            Routines.Add(c);
            c.Step();
            return c;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitFor;
        private int yieldedAt = -1;
        internal bool Done;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        // Advances when what it waits for is over: null waits a frame, a nested IEnumerator or
        // Coroutine its end.
        internal void Step()
        {
            if (yieldedAt == Time.frameCount) return;
            if (waitFor is Coroutine inner && !inner.Done) return;
            waitFor = null;
            while (!Done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                // Any other yielded value, a WaitForSeconds among them, resumes on the next frame
                // here, unlike Unity, which waits out its time.
                waitFor = y;
                yieldedAt = Time.frameCount;
                return;
            }
            Done = true;
        }
    }

    public class YieldInstruction { }
}
