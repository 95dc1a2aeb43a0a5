// Stand-in for BepInEx's KeyboardShortcut (plain replacement; the loader cannot be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration {
    public struct KeyboardShortcut {
        public static readonly KeyboardShortcut Empty = new();
        public static readonly IEnumerable<KeyCode> AllKeyCodes = (KeyCode[])Enum.GetValues(typeof(KeyCode));
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) =>
            _keys = new[] { mainKey }.Concat(modifiers).ToArray();

        public KeyCode MainKey => _keys is { Length: > 0 } ? _keys[0] : KeyCode.None;

        // The cfg form: main key first, then the modifiers, joined by " + ".
        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", _keys);

        /// <summary>
        /// Text with a name that is not a KeyCode makes this method throw, unlike BepInEx, which
        /// logs the error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text) {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
