// Stand-in for the host (Unity): objects with ids and names; a destroyed object equals null.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        private static int lastId;
        private int id;
        private string ownName = "";
        internal bool destroyed;

        public Object() { id = ++lastId; Live.Add(this); }

        public HideFlags hideFlags { get; set; }

        // A component shares the name of its GameObject.
        public string name
        {
            get { return this is Component c && c.gameObject != null ? c.gameObject.name : ownName; }
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else ownName = value; }
        }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool Gone(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            Live.Add(copy);
            return copy;
        }

        internal void Kill()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.OwnScene = SceneManager.Kept;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        // A GameObject is copied with its children and components (fields copied member by
        // member); the copy is named "<name>(Clone)" and its components get Awake.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                Object copy = original.Copy();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject made = go.CloneTree(parent);
            made.name = go.name + "(Clone)";
            made.AwakeTree();
            if (original is GameObject) return (T)(Object)made;
            return (T)(Object)made.GetComponent(original.GetType());
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        // Scene objects only (GameObjects and their components). Every object is active here (none
        // is ever set inactive), so findObjectsInactive changes nothing.
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Live.OfType<T>().Where(o => (o as GameObject ?? (o as Component)?.gameObject) != null).ToArray();
    }
}
