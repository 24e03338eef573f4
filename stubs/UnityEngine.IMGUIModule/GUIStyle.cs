// Stand-in for the host (Unity): GUI styles and contents; sizes come from a fixed width per
// character.
using System.Reflection;

namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIContent
    {
        public GUIContent() { }
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public static GUIContent none { get; } = new GUIContent();
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        // Every property is copied; states and offsets are copied too, not shared.
        public GUIStyle(GUIStyle other)
        {
            foreach (PropertyInfo p in typeof(GUIStyle).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                object v = p.GetValue(other);
                if (v is GUIStyleState s) v = new GUIStyleState { background = s.background, textColor = s.textColor };
                if (v is RectOffset o) v = new RectOffset(o.left, o.right, o.top, o.bottom);
                p.SetValue(this, v);
            }
        }

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }

        public static GUIStyle none { get; } = new GUIStyle();

        /// <summary>Per character: half the font size (13 when 0); per line: 1.25 times it; plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // The style's font and fontStyle play no part here, while Unity measures the glyphs of
            // the style's font.
            float size = fontSize > 0 ? fontSize : 13f;
            string[] lines = (content.text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Mathf.Max(longest, line.Length);
            return new Vector2(longest * size * 0.5f + padding.horizontal, Mathf.Round(lines.Length * size * 1.25f) + padding.vertical);
        }
    }
}
