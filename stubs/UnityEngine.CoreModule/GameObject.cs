// Stand-in for the host (Unity): a GameObject holds its components and sits in a scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        // The scene of a root object; children take their root's.
        internal Scene OwnScene;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            OwnScene = SceneManager.GetActiveScene();
            transform = new Transform();
            Attach(transform);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public Scene scene => transform.root.gameObject.OwnScene;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // The component's constructor runs, then Awake (and OnEnable) at once.
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            Wake(c);
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        private static void Wake(Component c)
        {
            if (!(c is Behaviour b) || b.Awoken) return;
            b.Awoken = true;
            b.Send("Awake");
            if (b.enabled) b.Send("OnEnable");
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        // Every object is active here (none is ever set inactive), so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().SelectMany(g => g.components.OfType<T>()).ToArray();

        // This object and all below it, parents first.
        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                foreach (GameObject g in child.gameObject.Tree()) yield return g;
        }

        internal void AwakeTree()
        {
            foreach (GameObject g in Tree().ToArray())
                foreach (Component c in g.components.ToArray()) Wake(c);
        }

        internal GameObject CloneTree(Transform parent)
        {
            Transform[] kids = transform.Children.ToArray();
            var made = new GameObject(name);
            made.transform.position = transform.position;
            made.transform.SetParent(parent);
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                // Fields are copied member by member, so a field that refers to another object of
                // the original tree still points there in the copy, unlike Unity, which points it
                // at the matching cloned object.
                var copy = (Component)c.Copy();
                if (copy is Behaviour b) b.Awoken = b.Started = false;
                if (copy is MonoBehaviour mb) mb.Routines = new List<Coroutine>();
                made.Attach(copy);
            }
            foreach (Transform child in kids) child.gameObject.CloneTree(made.transform);
            return made;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b && b.Awoken) c.Send("OnDestroy");
                c.Kill();
            }
            transform.SetParent(null);
            Kill();
        }
    }
}
