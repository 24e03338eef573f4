using System.Collections.Generic;
using UnityEngine;

namespace Encore
{
    // The game's own pictures, found among its sprites by name. Nothing is drawn here: a picture
    // that is not found yet gives null, and the menu draws its own stand-in for it.
    internal static class Icons
    {
        // Sprites looked at per frame while a search runs.
        private const int Budget = 400;
        // A name the game did not have is searched for again after this long, since scenes bring
        // their own sprites.
        private const float RetrySec = 10f;

        private static readonly Dictionary<string, Texture2D> found = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, float> missedAt = new Dictionary<string, float>();
        // Asked for and waiting for the next search, and the names the running search looks for.
        private static readonly HashSet<string> wanted = new HashSet<string>();
        private static readonly HashSet<string> searching = new HashSet<string>();
        private static Sprite[] sprites;
        private static int next;

        // Art the files name is looked up under its own name; the menu's parts under a name made
        // from the part.
        internal static string TkKey(string sprite) { return sprite; }
        internal static string ArtKey(string sprite) { return sprite; }
        internal static string CrestKey(string crestName) { return crestName; }
        internal static string ToolKey(string toolName) { return toolName; }
        internal static string GearKey(string part) { return "gear_" + part; }
        internal static string NeedleKey(int level) { return "needle_" + level; }
        internal static string CloakKey(int state) { return "cloak_" + state; }
        internal static string SkillKey(string code) { return "skill_" + code; }
        internal static string BindingKey(int index, bool on) { return "binding_" + index + (on ? "_on" : "_off"); }

        internal static Texture2D Get(string key)
        {
            Texture2D tex;
            // A texture the game has destroyed compares equal to null and is searched for again.
            if (found.TryGetValue(key, out tex) && tex != null) return tex;
            float at;
            if (!searching.Contains(key) && (!missedAt.TryGetValue(key, out at) || Time.unscaledTime - at > RetrySec))
                wanted.Add(key);
            return null;
        }

        /// <summary>
        /// Runs while the open menu asks for icons: goes through at most Budget of the game's
        /// sprites per call, looking for the names asked for since the last search.
        /// </summary>
        internal static void Pump()
        {
            if (sprites == null)
            {
                if (wanted.Count == 0) return;
                searching.UnionWith(wanted);
                wanted.Clear();
                sprites = Resources.FindObjectsOfTypeAll<Sprite>();
                next = 0;
            }
            int end = Mathf.Min(next + Budget, sprites.Length);
            while (next < end && searching.Count > 0)
            {
                // Moved past first, so a sprite that throws is not tried again.
                Sprite sprite = sprites[next++];
                if (sprite == null) continue;
                string name = sprite.name;
                if (!searching.Contains(name)) continue;
                Texture2D tex = Cut(sprite);
                if (tex == null) continue;
                found[name] = tex;
                searching.Remove(name);
            }
            if (next < sprites.Length && searching.Count > 0) return;
            foreach (string name in searching) missedAt[name] = Time.unscaledTime;
            searching.Clear();
            sprites = null;
        }

        // A sprite that fills its texture is used as it is. A packed one is copied out of its
        // sheet, which only a readable sheet allows; otherwise it gives null.
        private static Texture2D Cut(Sprite sprite)
        {
            Texture2D sheet = sprite.texture;
            if (sheet == null) return null;
            Rect r = sprite.textureRect;
            int w = Mathf.RoundToInt(r.width);
            int h = Mathf.RoundToInt(r.height);
            if (w == sheet.width && h == sheet.height) return sheet;
            if (!sheet.isReadable || w <= 0 || h <= 0) return null;
            var tex = new Texture2D(w, h);
            tex.wrapMode = TextureWrapMode.Clamp;
            // Kept when the game unloads unused assets on a scene change.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels(sheet.GetPixels(Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), w, h));
            tex.Apply();
            return tex;
        }
    }
}
