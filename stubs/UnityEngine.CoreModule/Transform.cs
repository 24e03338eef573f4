// Stand-in for the host (Unity): parent, children and a world position.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform up;

        /// <summary>
        /// A plain stored value: moving a parent leaves its children where they are, unlike Unity,
        /// where children follow.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent { get => up; set => SetParent(value); }
        public Transform root => up == null ? this : up.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform p)
        {
            if (p == null && up != null) gameObject.OwnScene = up.gameObject.scene;
            if (up != null) up.Children.Remove(this);
            up = p;
            if (p != null) p.Children.Add(this);
        }

        // A path of child names separated by '/'.
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.Children.Find(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }
}
