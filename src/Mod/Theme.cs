using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Encore
{
    // The look of the window, the status line and the toasts: styles, textures, colours, and the
    // scale from window units to screen pixels. Every drawn shape comes from PaintCore.
    internal static class Theme
    {
        // The window is laid out for a 1920×1080 screen, where one unit is one pixel.
        private const float RefW = 1920f;
        private const float RefH = 1080f;
        // Corner radius of the box textures, in texture pixels; they are nine-sliced, so it does
        // not grow with the scale.
        private const int Radius = 5;

        internal static readonly Color Bone = new Color(0.91f, 0.87f, 0.78f);
        private static readonly Color Ink = new Color(0.96f, 0.94f, 0.9f);
        private static readonly Color Dim = new Color(0.62f, 0.6f, 0.56f);
        private static readonly Color Dark = new Color(0.07f, 0.06f, 0.07f);
        private static readonly Color Red = new Color(0.93f, 0.36f, 0.3f);
        private static readonly Color White = new Color(1f, 1f, 1f);

        internal static bool UseGameFont;
        /// <summary>
        /// Changes whenever the styles, the font or the scale change, so cached text widths are
        /// measured again.
        /// </summary>
        internal static int Version;
        internal static GUISkin Skin;

        internal static GUIStyle Hud, Toast, Pill, Window, Panel, Title, Subtitle, Heading;
        internal static GUIStyle Ghost, GhostSmall, GhostBig, Tab, TabActive, Danger, Primary;
        internal static GUIStyle Row, RowSelected, IconButton, Field;
        internal static GUIStyle EntryText, EntryTextDim, Small, SmallCenter, SmallRight, Number;
        internal static GUIStyle PresetText, PresetTextSecond, BossText, BossTextSecond;
        internal static GUIStyle StartText, CloseText, KeyHint, KeyHintDim;
        internal static GUIStyle PaneName, PaneTitle, PaneText, TileNumber;

        internal static Texture2D Plain, Zebra, Shade, Accent, Corner, Taper, TaperV, OrnamentLine, OrnamentDiamond;
        internal static Texture2D SoftDisc, IconCross, IconUp, IconDown, IconPlus;

        private static GUIStyle chipAttuned, chipAscended, chipRadiant;
        private static Texture2D track, thumb;

        // Styles are made once; a rebuild only gives them the font and the sizes for the scale.
        private struct Sized
        {
            internal GUIStyle Style;
            internal float Size;
            internal float Pad;
        }
        private static readonly List<Sized> sized = new List<Sized>();

        private static bool built;
        private static float scale = 1f;
        private static Font font;

        private static readonly Dictionary<int, Texture2D> rings = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<string, string> caps = new Dictionary<string, string>();
        private static readonly string[] digits = new string[10000];

        internal static int Px(float units)
        {
            return Mathf.RoundToInt(units * scale);
        }

        /// <summary>
        /// Called inside OnGUI, where GUI.skin can be read. Builds on first use, after Invalidate,
        /// and when the screen size changes the scale.
        /// </summary>
        internal static void Ensure()
        {
            float now = Mathf.Min(Screen.width / RefW, Screen.height / RefH);
            if (built && now == scale) return;
            scale = now;
            if (Skin == null) Make();
            font = UseGameFont ? GameFont() : null;
            foreach (Sized s in sized)
            {
                s.Style.font = font;
                s.Style.fontSize = Px(s.Size);
                int pad = Px(s.Pad);
                s.Style.padding = new RectOffset(pad, pad, 0, 0);
            }
            Skin.font = font;
            Skin.verticalScrollbar.fixedWidth = Px(8f);
            Skin.verticalScrollbar.margin = new RectOffset(Px(6f), 0, 0, 0);
            Skin.verticalScrollbarThumb.fixedWidth = Px(8f);
            built = true;
            Version++;
        }

        // The next Ensure builds again, e.g. with or without the game's font.
        internal static void Invalidate()
        {
            built = false;
        }

        // The first dynamic font that is not the standard skin's; null keeps the standard one.
        private static Font GameFont()
        {
            Font standard = GUI.skin.font;
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f != standard && f.dynamic) return f;
            return null;
        }

        internal static string Caps(string text)
        {
            string upper;
            if (!caps.TryGetValue(text, out upper))
            {
                // Texts with numbers in them, such as the speed, would grow the cache without end.
                if (caps.Count > 512) caps.Clear();
                upper = text.ToUpperInvariant();
                caps[text] = upper;
            }
            return upper;
        }

        internal static string Digits(int value)
        {
            if (value < 0 || value >= digits.Length) return value.ToString(CultureInfo.InvariantCulture);
            string text = digits[value];
            if (text == null) digits[value] = text = value.ToString(CultureInfo.InvariantCulture);
            return text;
        }

        internal static GUIStyle Chip(string difficulty)
        {
            if (difficulty == Tokens.Radiant) return chipRadiant;
            return difficulty == Tokens.Ascended ? chipAscended : chipAttuned;
        }

        // A white ring drawn at its size in pixels, so it stays sharp; tinted by GUI.color.
        internal static Texture2D RingOf(int size)
        {
            Texture2D ring;
            if (rings.TryGetValue(size, out ring)) return ring;
            int n = Mathf.Max(size, 4);
            ring = Upload(n, n, PaintCore.Ring(n, Mathf.Max(1.5f, n / 64f), Of(White, 1f)));
            rings[size] = ring;
            return ring;
        }

        private static void Make()
        {
            Rgba white = Of(White, 1f);
            Plain = Flat(White, 1f);
            Zebra = Flat(White, 0.035f);
            Shade = Flat(Color.black, 0.6f);
            Accent = Flat(Bone, 1f);
            Corner = Upload(128, 128, PaintCore.Fleur(128, white));
            Taper = Upload(256, 1, PaintCore.Taper(256, white, 1f));
            TaperV = Upload(1, 256, PaintCore.Taper(256, white, 1f));
            // Full at the left end; the menu mirrors it for the line left of the tabs.
            OrnamentLine = Upload(256, 1, PaintCore.FadingLine(256, Of(Bone, 0.75f), 1.6f));
            OrnamentDiamond = Upload(36, 36, PaintCore.Diamond(36, 15f, 6f, 1f, Of(Bone, 1f)));
            SoftDisc = Upload(64, 64, PaintCore.Disc(64, white, 1.5f));
            IconCross = Upload(32, 32, PaintCore.Lines(32, PaintCore.Cross(9f), 1.4f, white));
            IconUp = Upload(32, 32, PaintCore.Lines(32, PaintCore.ArrowUp(9f), 1.4f, white));
            IconDown = Upload(32, 32, PaintCore.Lines(32, PaintCore.ArrowDown(9f), 1.4f, white));
            IconPlus = Upload(32, 32, PaintCore.Lines(32, PaintCore.Plus(9f), 1.4f, white));
            track = Flat(White, 0.04f);
            thumb = Box(Bone, 0.45f, Bone, 0f);

            Hud = Text(18f, Bone, TextAnchor.MiddleCenter, false);
            Toast = Text(18f, Ink, TextAnchor.MiddleCenter, true);
            Pill = Plate(Box(Dark, 0.85f, Bone, 0.35f));
            Window = Plate(Box(new Color(0.045f, 0.04f, 0.05f), 0.96f, Bone, 0.3f));
            Panel = Plate(Box(White, 0.025f, Bone, 0.12f));
            Title = Text(46f, Bone, TextAnchor.MiddleCenter, true);
            Subtitle = Text(17f, Dim, TextAnchor.MiddleCenter, false);
            Heading = Text(17f, Bone, TextAnchor.MiddleCenter, true);

            Texture2D ghost = Box(White, 0.04f, Bone, 0.4f), ghostHover = Box(White, 0.09f, Bone, 0.8f);
            Texture2D ghostDown = Box(Bone, 0.2f, Bone, 1f);
            Ghost = Button(15f, Bone, ghost, ghostHover, ghostDown);
            GhostSmall = Button(13f, Bone, ghost, ghostHover, ghostDown);
            GhostBig = Button(19f, Bone, ghost, ghostHover, ghostDown);
            Texture2D tabHover = Box(White, 0.06f, Bone, 0.5f), tabOn = Box(Bone, 0.16f, Bone, 0.9f);
            Tab = Button(15f, Dim, Box(White, 0.02f, Bone, 0.2f), tabHover, tabOn);
            TabActive = Button(15f, Ink, tabOn, tabOn, tabOn);
            Danger = Button(15f, Red, Box(Red, 0.14f, Red, 0.7f), Box(Red, 0.26f, Red, 1f), Box(Red, 0.36f, Red, 1f));
            Texture2D primaryHover = Box(Ink, 1f, Ink, 1f);
            Primary = Button(20f, Dark, Box(Bone, 0.88f, Bone, 1f), primaryHover, primaryHover);
            Texture2D rowOn = Box(White, 0.1f, Bone, 0.2f);
            Row = Button(0f, Ink, null, Box(White, 0.06f, White, 0f), rowOn);
            RowSelected = Button(0f, Ink, rowOn, rowOn, rowOn);
            IconButton = Button(0f, Ink, null, Box(White, 0.1f, White, 0f), Box(White, 0.16f, White, 0f));
            Texture2D fieldOn = Box(Color.black, 0.45f, Bone, 0.85f);
            Field = Button(17f, Ink, Box(Color.black, 0.45f, Bone, 0.3f), fieldOn, fieldOn);
            Field.alignment = TextAnchor.MiddleLeft;
            Field.fontStyle = FontStyle.Normal;
            Field.focused.background = fieldOn;

            EntryText = Text(17f, Ink, TextAnchor.MiddleLeft, false);
            EntryTextDim = Text(15f, Dim, TextAnchor.MiddleLeft, false);
            Small = Text(14f, Dim, TextAnchor.MiddleLeft, false);
            SmallCenter = Text(14f, Dim, TextAnchor.MiddleCenter, false);
            SmallCenter.wordWrap = true;
            SmallRight = Text(14f, Dim, TextAnchor.MiddleRight, false);
            Number = Text(16f, Dim, TextAnchor.MiddleRight, false);
            PresetText = Text(17f, Ink, TextAnchor.MiddleLeft, true);
            PresetTextSecond = Text(17f, Bone, TextAnchor.MiddleLeft, false);
            BossText = Text(16f, Ink, TextAnchor.MiddleLeft, false);
            BossTextSecond = Text(16f, Bone, TextAnchor.MiddleLeft, false);
            // The start pair sits on the light Primary button, the close pair on a ghost one.
            StartText = Text(20f, Dark, TextAnchor.MiddleLeft, true);
            KeyHint = Text(14f, new Color(Dark.r, Dark.g, Dark.b, 0.65f), TextAnchor.MiddleLeft, false);
            CloseText = Text(20f, Bone, TextAnchor.MiddleLeft, true);
            KeyHintDim = Text(14f, Dim, TextAnchor.MiddleLeft, false);
            PaneName = Text(30f, Bone, TextAnchor.MiddleLeft, true);
            PaneTitle = Text(24f, Ink, TextAnchor.MiddleCenter, true);
            PaneText = Text(16f, Bone, TextAnchor.UpperLeft, false);
            PaneText.wordWrap = true;
            TileNumber = Text(20f, Ink, TextAnchor.MiddleCenter, true);

            chipAttuned = ChipOf(new Color(0.75f, 0.78f, 0.85f));
            chipAscended = ChipOf(new Color(0.96f, 0.8f, 0.3f));
            chipRadiant = ChipOf(new Color(0.98f, 0.55f, 0.85f));

            // A copy of the standard skin keeps every style the scroll views look up by name;
            // only the vertical bar is restyled, on copies of its styles (which keep their names).
            Skin = Object.Instantiate(GUI.skin);
            Skin.hideFlags = HideFlags.HideAndDontSave;
            Skin.verticalScrollbar = new GUIStyle(GUI.skin.verticalScrollbar);
            Skin.verticalScrollbarThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb);
            Skin.verticalScrollbar.normal.background = track;
            Skin.verticalScrollbar.border = new RectOffset(0, 0, 0, 0);
            Skin.verticalScrollbarThumb.normal.background = thumb;
            Skin.verticalScrollbarThumb.border = new RectOffset(Radius + 2, Radius + 2, Radius + 2, Radius + 2);
        }

        private static GUIStyle ChipOf(Color color)
        {
            return Button(13f, color, Box(color, 0.14f, color, 0.75f), Box(color, 0.28f, color, 1f), Box(color, 0.4f, color, 1f));
        }

        private static GUIStyle Text(float size, Color color, TextAnchor anchor, bool bold)
        {
            var style = new GUIStyle();
            style.alignment = anchor;
            style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            style.clipping = TextClipping.Clip;
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            sized.Add(new Sized { Style = style, Size = size });
            return style;
        }

        private static GUIStyle Button(float size, Color color, Texture2D normal, Texture2D hover, Texture2D down)
        {
            GUIStyle style = Text(size, color, TextAnchor.MiddleCenter, true);
            // Registered again with a padding, so the text keeps clear of the edges.
            sized[sized.Count - 1] = new Sized { Style = style, Size = size, Pad = 10f };
            style.normal.background = normal;
            style.hover.background = hover;
            style.active.background = down;
            int edge = Radius + 2;
            style.border = new RectOffset(edge, edge, edge, edge);
            return style;
        }

        private static GUIStyle Plate(Texture2D background)
        {
            return Button(0f, Ink, background, background, background);
        }

        private static Texture2D Box(Color fill, float fillAlpha, Color border, float borderAlpha)
        {
            int n = PaintCore.RoundedSize(Radius);
            return Upload(n, n, PaintCore.Rounded(Radius, Of(fill, fillAlpha), Of(border, borderAlpha), 1));
        }

        private static Texture2D Flat(Color color, float alpha)
        {
            return Upload(1, 1, new[] { PaintCore.ToByte(color.r), PaintCore.ToByte(color.g), PaintCore.ToByte(color.b), PaintCore.ToByte(alpha) });
        }

        private static Rgba Of(Color color, float alpha)
        {
            return new Rgba(color.r, color.g, color.b, alpha);
        }

        /// <summary>
        /// PaintCore writes rows top to bottom and a texture starts at its bottom row, so the rows
        /// are flipped on the way in.
        /// </summary>
        private static Texture2D Upload(int w, int h, byte[] px)
        {
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int at = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(px[at], px[at + 1], px[at + 2], px[at + 3]);
                }
            }
            var tex = new Texture2D(w, h);
            tex.wrapMode = TextureWrapMode.Clamp;
            // Kept when the game unloads unused assets on a scene change.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }
    }
}
