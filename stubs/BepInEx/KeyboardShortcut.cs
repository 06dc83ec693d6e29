// Stand-in for BepInEx.Configuration.KeyboardShortcut: a main key plus modifier keys, read with Unity's legacy Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A key combination such as LeftAlt + F: F is the main key, LeftAlt a modifier. The text form lists the
    /// modifiers first and the main key last, joined by " + "; "None" means no key.
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Without a main key there is no shortcut at all; repeated modifiers and the main key itself are dropped.
            this.modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>True while the main key and every modifier are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        /// <summary>True in the frame the main key goes up while every modifier is held.</summary>
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        bool ModifiersHeld() => Modifiers.All(k => Input.GetKey(k));

        public string Serialize() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()));

        /// <summary>Reads "LeftAlt + F"; empty text, "None" and text with an unknown key name give Empty.</summary>
        public static KeyboardShortcut Deserialize(string str) => TryParse(str, out KeyboardShortcut k) ? k : Empty;

        internal static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            shortcut = Empty;
            if (string.IsNullOrWhiteSpace(text)) return true;
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                string name = part.Trim();
                // Key names only: a bare number would parse as a raw KeyCode value.
                if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-') return false;
                if (!Enum.TryParse(name, true, out KeyCode key)) return false;
                keys.Add(key);
            }
            if (keys.Count == 1 && keys[0] == KeyCode.None) return true;
            KeyCode main = keys[keys.Count - 1];
            keys.RemoveAt(keys.Count - 1);
            shortcut = new KeyboardShortcut(main, keys.ToArray());
            return true;
        }

        public override string ToString() => Serialize();

        // Modifier order does not matter: LeftAlt + LeftShift + F equals LeftShift + LeftAlt + F.
        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && new HashSet<KeyCode>(Modifiers).SetEquals(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey * 397, (h, k) => h ^ (int)k);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
