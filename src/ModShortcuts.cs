using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace RadialHub
{
    /// <summary>A key shortcut setting found in a mod's config.</summary>
    class ModShortcut
    {
        public string modId, modName, section, key, description;
        public bool isMouse;
        public List<KeyCode> keys = new List<KeyCode>();

        public string Current => keys.Count == 0 ? "not set" : ModShortcuts.Join(keys);

        /// <summary>What the shortcut does, taken from the setting's own description. A mod can put several
        /// lines in its description; only the first line fits here.</summary>
        public string Action
        {
            get
            {
                string first = (description ?? "").Trim();
                int line = first.IndexOf('\n');
                // The second Trim drops the '\r' of a "\r\n" ending: "Toggle menu\r\nMore" gives
                // "Toggle menu".
                if (line >= 0) first = first.Substring(0, line).Trim();
                // An empty description falls back to the section name.
                return first.Length > 0 ? first : section;
            }
        }
    }

    static class ModShortcuts
    {
        /// <summary>Joins key codes with " + ".</summary>
        public static string Join(List<KeyCode> keys)
        {
            return string.Join(" + ", keys.ConvertAll(k => k.ToString()).ToArray());
        }

        /// <summary>True if any of the keys is a mouse button.</summary>
        public static bool HasMouse(List<KeyCode> keys)
        {
            foreach (KeyCode k in keys)
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) return true;
            return false;
        }

        /// <summary>Reads the keys of a setting that holds a shortcut or a single key. Returns false for any
        /// other kind of setting.</summary>
        private static bool TryGetKeys(ConfigEntryBase entry, out List<KeyCode> keys)
        {
            keys = null;
            Type type = entry.SettingType;
            if (type == typeof(KeyboardShortcut))
            {
                var shortcut = (KeyboardShortcut)entry.BoxedValue;
                keys = new List<KeyCode>();
                if (shortcut.MainKey != KeyCode.None)
                {
                    // Modifiers go before the main key, so the joined text reads like "LeftControl
                    // + LeftShift + F" (Join in this order). A shortcut whose main key is None
                    // yields an empty list even if it has modifiers, and that counts as "not set".
                    keys.AddRange(shortcut.Modifiers);
                    keys.Add(shortcut.MainKey);
                }
                return true;
            }
            if (type == typeof(KeyCode))
            {
                var single = (KeyCode)entry.BoxedValue;
                keys = new List<KeyCode>();
                if (single != KeyCode.None) keys.Add(single);
                return true;
            }
            return false;
        }

        /// <summary>Every key shortcut setting in the config of every loaded mod. Always reads the current
        /// state.</summary>
        public static List<ModShortcut> ReadAll()
        {
            var all = new List<ModShortcut>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // Each mod is read on its own, so one mod whose config throws does not hide the
                // shortcuts of the others.
                try
                {
                    BaseUnityPlugin plugin = info.Instance;
                    if (plugin == null) continue;
                    ConfigFile config = plugin.Config;
                    foreach (ConfigDefinition def in config.Keys)
                    {
                        ConfigEntryBase entry = config[def];
                        if (TryGetKeys(entry, out List<KeyCode> keys))
                            all.Add(new ModShortcut
                            {
                                modId = info.Metadata.GUID,
                                modName = info.Metadata.Name,
                                section = def.Section,
                                key = def.Key,
                                description = entry.Description != null ? entry.Description.Description : "",
                                keys = keys,
                                isMouse = HasMouse(keys),
                            });
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Verbose("Could not read the settings of a mod: " + ex.Message);
                }
            }
            // Ordered by mod name, then by setting key, ignoring case.
            all.Sort((a, b) =>
            {
                int c = string.Compare(a.modName, b.modName, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.key, b.key, StringComparison.OrdinalIgnoreCase);
            });
            return all;
        }

        /// <summary>Reads the current keys of the mod setting a hub entry is linked to. Returns false if the
        /// link no longer matches anything.</summary>
        public static bool TryRead(EntryLink link, out List<KeyCode> keys, out string modName)
        {
            keys = null;
            modName = null;
            if (link == null || string.IsNullOrEmpty(link.mod)) return false;
            // PluginInfos is keyed by GUID, the same value ReadAll stores as modId.
            if (!Chainloader.PluginInfos.TryGetValue(link.mod, out PluginInfo info)) return false;
            // The name is set before the config is read, so LinkInfo can still show it when the
            // setting is missing.
            modName = info.Metadata.Name;
            try
            {
                BaseUnityPlugin plugin = info.Instance;
                if (plugin == null) return false;
                ConfigFile config = plugin.Config;
                foreach (ConfigDefinition def in config.Keys)
                    if (def.Section == link.section && def.Key == link.key)
                        return TryGetKeys(config[def], out keys);
            }
            catch (Exception)
            {
                // A mod whose settings cannot be read counts as not found.
            }
            return false;
        }

        /// <summary>The keys an entry uses. A linked mod shortcut uses its current keys when it has a usable
        /// non-mouse binding; otherwise the entry falls back to its own keys.</summary>
        public static bool ResolveKeys(Entry e, out List<KeyCode> keys, out string error)
        {
            // A linked binding is used only when it has at least one key and no mouse button. An
            // unset, mouse-only or unreadable link drops through to the entry's own keys.
            if (e.link != null && TryRead(e.link, out List<KeyCode> linkedKeys, out _)
                && linkedKeys.Count > 0 && !HasMouse(linkedKeys))
            {
                keys = linkedKeys;
                error = null;
                return true;
            }
            return KeyParser.TryParse(e.keys, out keys, out error);
        }

        /// <summary>The text shown in the Keys column for a linked entry. For a mod shortcut this is the keys
        /// the mod currently has assigned, so the column always matches the mod. Cached briefly so the menu
        /// does not scan the mods every frame.</summary>
        public static string DisplayFor(Entry e)
        {
            if (e.link == null) return "";
            // The fallback keys are part of the key because the "link not found" text shows them.
            // Editing them must not serve the old text for up to a second.
            string cacheKey = e.link.mod + "|" + e.link.section + "|" + e.link.key + "|" + e.keys;
            float now = Time.unscaledTime;
            // Unscaled time keeps the cache expiring while the game is paused or slowed. A change
            // made in the mod shows within about one second.
            if (cache.TryGetValue(cacheKey, out Cached hit) && now - hit.time < 1f) return hit.text;

            string text;
            if (TryRead(e.link, out List<KeyCode> nowKeys, out _))
            {
                if (nowKeys.Count == 0)
                    text = "not set";
                else
                    text = Join(nowKeys) + (HasMouse(nowKeys) ? " - mouse, not supported" : "");
            }
            else if (string.IsNullOrWhiteSpace(e.keys))
            {
                text = "link not found";
            }
            else
            {
                text = e.keys + " - link not found";
            }
            cache[cacheKey] = new Cached { text = text, time = now };
            return text;
        }

        public static string LinkInfo(Entry e)
        {
            if (TryRead(e.link, out List<KeyCode> now, out string modName))
            {
                string own = string.IsNullOrWhiteSpace(e.keys) ? "none" : e.keys;
                return "Linked to " + modName + " > " + e.link.key + ".  Its key now: "
                    + (now.Count == 0 ? "not set" : Join(now))
                    + ".  Fallback keys: " + own + ".";
            }
            string setting = string.IsNullOrWhiteSpace(e.keys) ? "none" : e.keys;
            // The name is null when the mod is not loaded, so the GUID is shown instead.
            return "Linked to " + (modName ?? e.link.mod) + " > " + e.link.key
                + ", but that setting was not found. Using the fallback keys: " + setting + ".";
        }

        /// <summary>Refresh each linked entry's own keys from its mod, so the file always holds a readable
        /// copy of the shortcut.</summary>
        public static void RefreshFallbacks(List<Entry> list)
        {
            foreach (Entry e in list)
            {
                // A group is never resolved itself; only its children are refreshed, at any depth.
                if (e.IsGroup()) RefreshFallbacks(e.children);
                else if (e.link != null && TryRead(e.link, out List<KeyCode> now, out _) && now.Count > 0 && !HasMouse(now))
                {
                    // Only a usable binding overwrites the stored keys, so an unset, mouse or
                    // broken link keeps the last good copy.
                    e.keys = Join(now);
                }
            }
        }

        private static readonly Dictionary<string, Cached> cache = new Dictionary<string, Cached>();
        private class Cached { public string text; public float time; }
    }
}
