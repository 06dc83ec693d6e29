/*
 * The data of the wheels and their files. An Entry is one tile: a shortcut, an emote or a group of
 * further entries, optionally linked to another mod's key setting. A Wheel is a named list of
 * entries with its own open key. Wheels reads and writes them in RadialMenu.Dir: the main wheel in
 * entries.json, every other wheel in <name>.json, the previous version of a file kept as .bak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RadialHub
{
    /// <summary>
    /// How a wheel closes. The editor's buttons stand on this order (button i is value i - 1), and
    /// the wheel files store the number.
    /// </summary>
    public enum CloseMode
    {
        Toggle = 0,
        ReleaseToUse = 1,
        HoldOpen = 2
    }

    /// <summary>
    /// One tile of a wheel. Entries are compared by reference (the editor keys sets and
    /// dictionaries by them), so Equals is not overridden; copies are made by a JSON round trip.
    /// </summary>
    public class Entry
    {
        public string label;
        public string icon;
        public string keys;
        public string description;
        /// <summary>A group's entries; null for a shortcut. An empty list is still a group.</summary>
        public List<Entry> children;
        /// <summary>The other mod's key setting whose keys are sent; null when not linked.</summary>
        public EntryLink link;
        /// <summary>Send while the wheel closes (true), after it closed (false), or as SendDuringCloseAnimation says (null).</summary>
        public bool? early;

        // A method rather than a property, so it stays out of the JSON.
        public bool IsGroup() { return children != null; }
    }

    /// <summary>A key setting of another mod: its plugin GUID and the setting's section and key.</summary>
    public class EntryLink
    {
        public string mod;
        public string section;
        public string key;
    }

    public class Wheel
    {
        public string name = "";
        public string icon = "";
        public string openKey = "";
        public bool groupStyle;
        public bool showLastUsed;
        /// <summary>null: as the main wheel (the CloseMode setting).</summary>
        public CloseMode? closeMode;
        public int order;
        public List<Entry> entries = new List<Entry>();

        // Both follow from the file the wheel was read from, so they are not stored in it.
        [JsonIgnore] public bool isMain;
        [JsonIgnore] public string path = "";

        /// <summary>
        /// The main wheel opens on the OpenKey setting; the others on their openKey text, whose last
        /// key is the main key and the ones before it modifiers. None when unset or unparsable.
        /// </summary>
        [JsonIgnore]
        public KeyCode MainKey
        {
            get
            {
                if (isMain) return Plugin.OpenKey != null ? Plugin.OpenKey.Value.MainKey : KeyCode.None;
                List<KeyCode> keys = ParsedOpenKey();
                return keys.Count > 0 ? keys[keys.Count - 1] : KeyCode.None;
            }
        }

        [JsonIgnore]
        public IEnumerable<KeyCode> Modifiers
        {
            get
            {
                if (isMain) return Plugin.OpenKey != null ? Plugin.OpenKey.Value.Modifiers : new KeyCode[0];
                List<KeyCode> keys = ParsedOpenKey();
                return keys.Take(Math.Max(0, keys.Count - 1)).ToList();
            }
        }

        List<KeyCode> ParsedOpenKey()
        {
            List<KeyCode> keys;
            string error;
            return KeyParser.TryParse(openKey, out keys, out error) ? keys : new List<KeyCode>();
        }
    }

    public static class Wheels
    {
        const string MainFile = "entries.json";
        static readonly List<Wheel> all = new List<Wheel> { new Wheel { name = "Main", isMain = true } };

        /// <summary>The main wheel first, then the others by order. Never empty.</summary>
        public static IEnumerable<Wheel> All { get { return all; } }
        public static Wheel Main { get { return all[0]; } }

        /// <summary>Reads every wheel file again; a file that can't be read is logged and skipped.</summary>
        public static void LoadAll()
        {
            var list = new List<Wheel>();
            Wheel main = null;
            try
            {
                Directory.CreateDirectory(RadialMenu.Dir);
                string mainPath = Path.Combine(RadialMenu.Dir, MainFile);
                if (File.Exists(mainPath)) main = Read(mainPath);
                foreach (string file in Directory.GetFiles(RadialMenu.Dir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    if (string.Equals(Path.GetFileName(file), MainFile, StringComparison.OrdinalIgnoreCase)) continue;
                    Wheel w = Read(file);
                    if (w != null) list.Add(w);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Could not read the wheels in " + RadialMenu.Dir + ": " + e.Message); }
            // Without entries.json the main wheel starts empty, and Save writes it.
            if (main == null) main = new Wheel { path = Path.Combine(RadialMenu.Dir, MainFile) };
            main.isMain = true;
            main.name = "Main";
            main.order = 0;
            all.Clear();
            all.Add(main);
            all.AddRange(list.OrderBy(w => w.order));
            foreach (Wheel w in all) CheckEmotes(w.name, w.entries);
            Plugin.Verbose("Wheels loaded: " + string.Join(", ", all.Select(w => w.name + " (" + w.entries.Count + ")")));
        }

        static Wheel Read(string file)
        {
            try
            {
                JToken tok = JToken.Parse(File.ReadAllText(file));
                // A file that holds only a list of entries is read as a wheel with those entries.
                Wheel w = tok.Type == JTokenType.Array
                    ? new Wheel { entries = tok.ToObject<List<Entry>>() }
                    : tok.ToObject<Wheel>();
                if (w.entries == null) w.entries = new List<Entry>();
                if (string.IsNullOrEmpty(w.name)) w.name = Path.GetFileNameWithoutExtension(file);
                w.path = file;
                return w;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not read the wheel file " + file + ", skipped: " + e.Message);
                return null;
            }
        }

        static void CheckEmotes(string wheelName, List<Entry> entries)
        {
            foreach (Entry e in entries)
            {
                if (e.IsGroup()) { CheckEmotes(wheelName, e.children); continue; }
                string name, error;
                if (GameActions.IsEmote(e.icon, out name) && !GameActions.CheckEmote(name, out error))
                    Plugin.Warn("Wheel '" + wheelName + "', entry '" + (e.label ?? "") + "': " + error);
            }
        }

        /// <summary>
        /// Writes the wheel to its file (entries.json for the main wheel, else name.json), keeps the
        /// previous file as .bak and sets path. False with a message when it fails.
        /// </summary>
        public static bool Write(Wheel w, out string error)
        {
            error = null;
            try
            {
                Directory.CreateDirectory(RadialMenu.Dir);
                string file = Path.Combine(RadialMenu.Dir, w.isMain ? MainFile : w.name + ".json");
                string json = JsonConvert.SerializeObject(w, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                if (File.Exists(file)) File.Copy(file, file + ".bak", true);
                File.WriteAllText(file, json);
                w.path = file;
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        public static void DeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not delete " + path + ": " + e.Message); }
        }

        /// <summary>
        /// One text for the same keys however they were typed ("ctrl+g" and "LeftControl + G"), so
        /// wheels can be compared. Text that does not parse stays apart from every valid key.
        /// </summary>
        public static string Normalize(string keys)
        {
            List<KeyCode> parsed;
            string error;
            if (!KeyParser.TryParse(keys, out parsed, out error)) return "invalid:" + (keys ?? "").Trim().ToLowerInvariant();
            // The modifiers are sorted, so their order does not matter; the main key stays last.
            KeyCode main = parsed[parsed.Count - 1];
            parsed.RemoveAt(parsed.Count - 1);
            parsed.Sort();
            parsed.Add(main);
            return ModShortcuts.Join(parsed);
        }

        /// <summary>The shortcut as KeyParser text, modifiers first: "LeftControl + G"; "" for none.</summary>
        public static string KeyTextOf(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None) return "";
            var keys = new List<KeyCode>(k.Modifiers);
            keys.Add(k.MainKey);
            return ModShortcuts.Join(keys);
        }

        /// <summary>The wheel's own close mode, else the CloseMode setting; the main wheel always the setting.</summary>
        public static CloseMode EffectiveClose(Wheel w)
        {
            if (w != null && !w.isMain && w.closeMode.HasValue) return w.closeMode.Value;
            return Plugin.WheelCloseMode != null ? Plugin.WheelCloseMode.Value : CloseMode.Toggle;
        }

        /// <summary>Names another wheel can't take, since its file would be the main wheel's.</summary>
        public static bool IsReservedName(string name)
        {
            string n = (name ?? "").Trim();
            return string.Equals(n, "Main", StringComparison.OrdinalIgnoreCase) || string.Equals(n, "entries", StringComparison.OrdinalIgnoreCase);
        }
    }
}
