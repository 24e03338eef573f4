// Stand-in for the host (Unity): the host presses and releases keys. Not part of Unity's API.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    public static class Keys
    {
        private static readonly HashSet<KeyCode> tapped = new HashSet<KeyCode>();

        static Keys() { Loop.FrameEnded += EndFrame; }

        /// <summary>Holds the key; the next frame sees it go down.</summary>
        public static void Press(KeyCode key)
        {
            if (Input.Held.Add(key)) Input.Down.Add(key);
        }

        /// <summary>Lets the key go.</summary>
        public static void Release(KeyCode key) => Input.Held.Remove(key);

        /// <summary>Presses the key for the next frame only (released as that frame ends).</summary>
        public static void Tap(KeyCode key)
        {
            Press(key);
            tapped.Add(key);
        }

        /// <summary>The keys that go down in the coming (or current) frame.</summary>
        public static KeyCode[] Pressed => Input.Down.ToArray();

        private static void EndFrame()
        {
            Input.Down.Clear();
            foreach (KeyCode k in tapped) Release(k);
            tapped.Clear();
        }
    }
}
