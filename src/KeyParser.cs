/*
 * Turns key text such as "ctrl+shift+F" into a list of KeyCodes: it splits on '+', trims each
 * part, maps aliases, turns a single digit into its Alpha key, and parses the rest
 * case-insensitively. The first bad part stops parsing with a message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RadialHub
{
    internal static class KeyParser
    {
        static readonly Dictionary<string, string> Alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ctrl", "LeftControl" }, { "control", "LeftControl" }, { "lctrl", "LeftControl" }, { "rctrl", "RightControl" },
            { "alt", "LeftAlt" }, { "lalt", "LeftAlt" }, { "ralt", "RightAlt" },
            { "shift", "LeftShift" }, { "lshift", "LeftShift" }, { "rshift", "RightShift" },
            { "esc", "Escape" }, { "enter", "Return" }, { "del", "Delete" }, { "ins", "Insert" },
            { "pgup", "PageUp" }, { "pgdn", "PageDown" }, { "pgdown", "PageDown" },
        };

        public static bool TryParse(string text, out List<KeyCode> keys, out string error)
        {
            keys = new List<KeyCode>();
            error = null;
            if (string.IsNullOrWhiteSpace(text)) { error = "no keys given"; return false; }

            // "ctrl++a" yields an empty middle part and fails.
            foreach (var token in text.Split('+'))
            {
                var s = token.Trim();
                if (s.Length == 0) { error = "empty part (check the '+' signs)"; return false; }
                if (Alias.TryGetValue(s, out var a)) s = a;
                else if (s.Length == 1 && char.IsDigit(s[0])) s = "Alpha" + s;
                // Longer digit strings get no prefix, and Enum.TryParse reads them as numeric
                // values.
                if (!Enum.TryParse(s, true, out KeyCode kc) || kc == KeyCode.None) { error = "unknown key '" + token.Trim() + "'"; return false; }
                keys.Add(kc);
            }
            return true;
        }
    }
}
