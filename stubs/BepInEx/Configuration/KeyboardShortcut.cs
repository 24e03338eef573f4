// Stand-in for the host (BepInEx 5): a main key with modifier keys, read from Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        // Every key that can spoil a shortcut by being held (mouse buttons aside).
        private static readonly KeyCode[] anyKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(k => k != KeyCode.None && !k.ToString().StartsWith("Mouse", StringComparison.Ordinal)).ToArray();
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        // The main key went down this frame, every modifier is held, and no other key is held.
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            KeyCode main = MainKey;
            KeyCode[] mods = Modifiers.ToArray();
            return mods.All(Input.GetKey) && anyKeys.All(k => k == main || mods.Contains(k) || !Input.GetKey(k));
        }

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()).ToArray());

        // "Main + Mod + Mod"; text that does not parse gives Empty.
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = str.Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException) { return Empty; }
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut o && o.MainKey == MainKey && o.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => (int)MainKey;

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()).ToArray());
    }
}
