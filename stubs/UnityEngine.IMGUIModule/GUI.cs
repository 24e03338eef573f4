// Stand-in for the host (Unity): immediate-mode GUI. Controls answer the current event and,
// during Repaint, record what they draw (StandIn.Gui.Drawn).
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class GUI
    {
        private static GUISkin current;
        private static string nextName;
        private static string focusName = "";
        private static readonly Stack<(Vector2, Rect)> views = new Stack<(Vector2, Rect)>();
        // Screen offset of the open scroll views, and the screen area they leave visible.
        internal static Vector2 Offset;
        internal static Rect Clip;
        internal static int LastId;

        public static GUISkin skin { get => current ?? (current = Gui.DefaultSkin); set => current = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        // What each OnGUI call starts from.
        internal static void Reset()
        {
            current = null;
            color = Color.white;
            enabled = true;
            nextName = null;
            views.Clear();
            Offset = Vector2.zero;
            Clip = new Rect(0f, 0f, Screen.width, Screen.height);
        }

        internal static void NewPass() => LastId = 0;

        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 ? focusName : "";

        private static string TakeName()
        {
            string name = nextName;
            nextName = null;
            return name;
        }

        // The current mouse event falls on the rectangle and inside the open scroll views.
        private static bool Hit(Rect position)
        {
            Event e = Event.current;
            return e != null && Clip.Contains(e.ScreenMouse) && position.Contains(e.mousePosition);
        }

        /// <summary>
        /// The style is ignored and only the kind, rectangle and text are recorded, while Unity
        /// lays the text out with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Gui.Record("label", position, text, null);
        public static void Box(Rect position, string text) => Box(position, text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Gui.Record("box", position, text, null);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Gui.Record("box", position, content.text, null);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content.text, style);

        // Pressed on MouseDown (left button) and true on the MouseUp that follows over it.
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int id = ++LastId;
            Gui.Record("button", position, text, TakeName());
            Event e = Event.current;
            if (e == null) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && enabled && Hit(position))
            {
                GUIUtility.hotControl = id;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return Hit(position);
            }
            return false;
        }

        // A click focuses the field (a click elsewhere drops its focus); typed characters are
        // added up to maxLength, Backspace removes the last one.
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            // There is no caret, selection or arrow keys, so text only changes at its end, unlike
            // Unity's field, which edits at the cursor.
            int id = ++LastId;
            string name = TakeName() ?? "";
            text = text ?? "";
            Event e = Event.current;
            if (GUIUtility.keyboardControl == id) focusName = name;
            if (e != null && e.type == EventType.MouseDown)
            {
                if (enabled && Hit(position))
                {
                    GUIUtility.keyboardControl = id;
                    focusName = name;
                    e.Use();
                }
                else if (GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
            }
            else if (e != null && e.type == EventType.KeyDown && enabled && GUIUtility.keyboardControl == id)
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character >= ' ')
                {
                    if (maxLength < 0 || text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            Gui.Record("field", position, text, name);
            return text;
        }

        /// <summary>
        /// Unlike Unity, which draws the texture into the rectangle, this draws and records
        /// nothing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        // Content inside is placed at position minus scrollPosition and clipped to position; the
        // scroll position comes back kept within the content.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            // No scrollbars are drawn and the scroll wheel and scrollbar styles are ignored, where
            // Unity draws bars and scrolls on wheel events.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            views.Push((Offset, Clip));
            var screen = new Rect(position.x + Offset.x, position.y + Offset.y, position.width, position.height);
            Clip = Gui.Intersect(Clip, screen);
            Offset = new Vector2(screen.x - scrollPosition.x, screen.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (views.Count > 0) (Offset, Clip) = views.Pop();
        }
    }
}
