// Stand-in for the host (Unity): the host's side of the GUI. Not part of Unity's API.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    public static class Gui
    {
        /// <summary>One label, box, button or field drawn, with its visible screen rectangle.</summary>
        public sealed class Item
        {
            public string Kind, Text, Name;
            public Rect Rect;
            public bool Enabled;
            public override string ToString() => Kind + " \"" + Text + "\"" + (string.IsNullOrEmpty(Name) ? "" : " [" + Name + "]")
                + (Enabled ? "" : " (disabled)") + " at " + Rect.x + "," + Rect.y + " " + Rect.width + "x" + Rect.height;
        }

        private static readonly List<Event> queued = new List<Event>();
        private static List<Item> building;

        static Gui() { Loop.Gui += Pass; }

        internal static GUISkin DefaultSkin = ScriptableObject.CreateInstance<GUISkin>();

        /// <summary>What the last frame's Repaint drew, in drawing order.</summary>
        public static IReadOnlyList<Item> Drawn { get; private set; } = new List<Item>();

        /// <summary>Where the mouse is (screen pixels, y down). Clicks move it.</summary>
        public static Vector2 Mouse { get; set; } = new Vector2(-1f, -1f);

        /// <summary>Queues a click (MouseDown then MouseUp) at a point for the next frame.</summary>
        public static void Click(Vector2 point, int button = 0)
        {
            Mouse = point;
            queued.Add(new Event { type = EventType.MouseDown, button = button, ScreenMouse = point });
            queued.Add(new Event { type = EventType.MouseUp, button = button, ScreenMouse = point });
        }

        /// <summary>
        /// Queues a click on the middle of the control the last frame drew last with this text (or
        /// control name): buttons and fields first, then labels and boxes; exact case first.
        /// Returns the item clicked, or null when none matches.
        /// </summary>
        public static Item Click(string text, int button = 0)
        {
            Item hit = null;
            foreach (bool anyKind in new[] { false, true })
                foreach (StringComparison cmp in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
                    hit = hit ?? Drawn.LastOrDefault(i => (anyKind || i.Kind == "button" || i.Kind == "field")
                        && (string.Equals(i.Text, text, cmp) || string.Equals(i.Name, text, cmp)));
            if (hit != null) Click(hit.Rect.center, button);
            return hit;
        }

        /// <summary>Queues one KeyDown per character for the next frame (taken by the focused field).</summary>
        public static void Type(string text)
        {
            foreach (char c in text) queued.Add(new Event { type = EventType.KeyDown, character = c, ScreenMouse = Mouse });
        }

        internal static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }

        internal static void Record(string kind, Rect position, string text, string name)
        {
            if (building == null) return;
            var screen = Intersect(GUI.Clip, new Rect(position.x + GUI.Offset.x, position.y + GUI.Offset.y, position.width, position.height));
            if (screen.width > 0f && screen.height > 0f)
                building.Add(new Item { Kind = kind, Text = text ?? "", Name = name, Rect = screen, Enabled = GUI.enabled });
        }

        // The frame's GUI: a KeyDown for each key going down, then the queued events, each as
        // one pass (after a Layout pass for behaviours that use GUILayout), then Repaint.
        private static void Pass()
        {
            var events = Keys.Pressed.Select(k => new Event { type = EventType.KeyDown, keyCode = k, ScreenMouse = Mouse }).ToList();
            events.AddRange(queued);
            queued.Clear();
            foreach (Event e in events)
            {
                Send(new Event { type = EventType.Layout, ScreenMouse = e.ScreenMouse }, true);
                Send(e, false);
            }
            Send(new Event { type = EventType.Layout, ScreenMouse = Mouse }, true);
            building = new List<Item>();
            Send(new Event { type = EventType.Repaint, ScreenMouse = Mouse }, false);
            Drawn = building;
            building = null;
        }

        private static void Send(Event e, bool layoutOnly)
        {
            e.shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            Event.current = e;
            GUI.NewPass();
            foreach (MonoBehaviour b in Loop.Running())
            {
                if (layoutOnly && !b.useGUILayout) continue;
                GUI.Reset();
                Loop.Send(b, "OnGUI");
            }
            Event.current = null;
        }
    }
}
