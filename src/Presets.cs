using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RadialHub
{
    /// <summary>What a preset file looks like on disk: the optional group image and the tiles.</summary>
    [Serializable]
    class PresetFile
    {
        public string icon;   // optional tile image (file name), shown when the preset is placed in a wheel
        public string mod;    // optional mod GUIDs (';' separated); the preset is hidden while none of them is installed
        public List<Entry> entries = new List<Entry>();
    }

    /// <summary>A group of entries that can be placed in the wheel like any other tile.</summary>
    class Preset
    {
        public string name;          // = file name without extension; shown in the sidebar and used as the group label
        public string icon = "";     // optional image shown on the group tile
        public string mod = "";      // optional mod GUIDs; empty = always available
        public List<Entry> entries = new List<Entry>();
        public bool bundled;         // shipped with the mod, can not be deleted
        public bool unsaved;         // copied from the wheel but not saved to a file yet
        public string path;          // full path of the file (null for unsaved copies)
    }

    /// <summary>
    /// Reusable entry groups ("presets" / "profiles").
    /// Some ship with the mod; the user can copy groups of the wheel into new presets from the editor.
    /// Every preset is a plain JSON file, so they can be copied between PCs.
    ///   resources/presets/*.json next to the plugin   bundled with the mod (read only)
    ///   presets/*.json in the mod's config folder      the user's own copies (win on name conflicts)
    /// </summary>
    static class Presets
    {
        /// <summary>
        /// Folder of the plugin DLL. Falls back to BepInEx's plugin folder when the assembly has no
        /// file location.
        /// </summary>
        public static string PluginDir
        {
            get
            {
                try
                {
                    string asm = typeof(Plugin).Assembly.Location;
                    if (!string.IsNullOrEmpty(asm)) return Path.GetDirectoryName(asm);
                }
                catch (Exception) { }
                return Paths.PluginPath;
            }
        }
        public static string ResourcesDir { get { return Path.Combine(PluginDir, "resources"); } }   // assets we ship
        public static string IconsDir { get { return Path.Combine(ResourcesDir, "icons"); } }          // bundled tile icons
        public static string BundledDir { get { return Path.Combine(ResourcesDir, "presets"); } }
        public static string UserDir { get { return Path.Combine(RadialMenu.Dir, "presets"); } }

        public static void EnsureFolders()
        {
            // A folder that cannot be created is only logged, so the others are still tried.
            foreach (string dir in new[] { IconsDir, BundledDir, UserDir })
            {
                try { Directory.CreateDirectory(dir); } catch (Exception e) { Plugin.Log.LogWarning("Could not create the folder " + dir + ": " + e.Message); }
            }
        }

        /// <summary>Every preset, bundled ones plus the user's own (the user's copy wins when a name is taken).</summary>
        public static List<Preset> LoadAll()
        {
            var list = new List<Preset>();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The user folder is read first so its names claim 'taken' before the bundled files. A
            // user file then hides a bundled one of the same name, ignoring case.
            Read(UserDir, false, list, taken);
            Read(BundledDir, true, list, taken);
            // Final order is by name, ignoring case, wherever the file came from.
            list.Sort(delegate (Preset a, Preset b) { return String.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase); });
            return list;
        }

        static void Read(string dir, bool bundled, List<Preset> into, HashSet<string> taken)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    if (!taken.Add(name)) continue;   // a user copy with the same name already won
                    JToken root = JToken.Parse(File.ReadAllText(file));
                    var p = new Preset { name = name, bundled = bundled, path = file };
                    // Two formats are accepted: a bare array of entries, or an object with icon,
                    // mod and entries.
                    if (root.Type == JTokenType.Array)
                    {
                        p.entries = root.ToObject<List<Entry>>() ?? new List<Entry>();
                    }
                    else
                    {
                        var pf = root.ToObject<PresetFile>();
                        p.icon = pf.icon ?? "";
                        p.mod = pf.mod ?? "";
                        p.entries = pf.entries ?? new List<Entry>();
                    }
                    into.Add(p);
                }
                catch (Exception e)
                {
                    // A broken file is skipped with a warning and the other presets still load.
                    Plugin.Warn("Preset file '" + Path.GetFileName(file) + "' could not be read: " + e.Message);
                }
            }
        }

        public static bool Save(Preset p, out string error)
        {
            error = null;
            try
            {
                Directory.CreateDirectory(UserDir);
                // Always saves into the user folder, so saving a bundled preset makes a user copy
                // that then wins by name. That is why bundled is cleared below.
                string file = Path.Combine(UserDir, SafeFileName(p.name) + ".json");
                var pf = new PresetFile { icon = p.icon ?? "", mod = p.mod ?? "", entries = p.entries };
                File.WriteAllText(file, JsonConvert.SerializeObject(pf, Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                p.path = file;
                p.unsaved = false;
                p.bundled = false;
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        public static void Delete(Preset p)
        {
            // Does nothing for bundled presets, for unsaved copies without a path, or when the
            // file is already gone.
            if (p.bundled || string.IsNullOrEmpty(p.path) || !File.Exists(p.path)) return;
            File.Delete(p.path);
        }

        public static string SafeFileName(string name)
        {
            name = (name ?? "").Trim();
            // Each character invalid in file names becomes '_'. A blank or null name becomes
            // "preset".
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Length > 0 ? name : "preset";
        }

        public static List<Entry> Clone(List<Entry> list)
        {
            // A JSON round trip gives a deep copy that shares nothing with the source. A null list
            // serializes to "null" and comes back as an empty list.
            return JsonConvert.DeserializeObject<List<Entry>>(JsonConvert.SerializeObject(list)) ?? new List<Entry>();
        }

        public static Entry CloneEntry(Entry e) { return JsonConvert.DeserializeObject<Entry>(JsonConvert.SerializeObject(e)); }

        /// <summary>A group tile holding a copy of the preset.</summary>
        public static Entry ToGroup(Preset p) { return new Entry { label = p.name, icon = p.icon ?? "", children = Clone(p.entries) }; }

        /// <summary>Turn a group entry tree into an unsaved preset with a free name.</summary>
        public static Preset FromGroup(Entry group, IEnumerable<Preset> existing)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Preset p in existing) taken.Add(p.name);
            // A blank label falls back to "New preset".
            string baseName = SafeFileName(string.IsNullOrWhiteSpace(group.label) ? "New preset" : group.label);
            string name = baseName;
            // Picks a free name, ignoring case: if "Tools" is taken this gives "Tools (2)", then
            // "Tools (3)".
            for (int i = 2; taken.Contains(name); i++) name = baseName + " (" + i + ")";
            return new Preset { name = name, icon = group.icon ?? "", entries = Clone(group.children), unsaved = true };
        }

        public static bool HasMod(Preset p) { return !string.IsNullOrWhiteSpace(p.mod); }

        public static IEnumerable<string> ModIdList(string mod)
        {
            if (string.IsNullOrWhiteSpace(mod)) yield break;
            // Both ';' and ',' separate ids, and blanks are dropped, so "a; b,,c" gives a, b and
            // c.
            foreach (string g in mod.Split(new[] { ';', ',' }))
            {
                string id = g.Trim();
                if (id.Length > 0) yield return id;
            }
        }

        /// <summary>True when the preset has required mods and ALL of them are installed (and enabled).</summary>
        public static bool ModsActive(string mod)
        {
            // An empty list returns false; HasMod tells that case apart from missing mods.
            bool any = false;
            foreach (string id in ModIdList(mod))
            {
                any = true;
                // Matched by GUID against the plugins BepInEx loaded.
                if (!Chainloader.PluginInfos.ContainsKey(id)) return false;
            }
            return any;
        }

        /// <summary>Every loaded mod (GUID + name) for the editor's picker.</summary>
        public static List<KeyValuePair<string, string>> LoadedMods()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                list.Add(new KeyValuePair<string, string>(info.Metadata.GUID, info.Metadata.Name));
            // Sorted by display name, ignoring case.
            list.Sort(delegate (KeyValuePair<string, string> a, KeyValuePair<string, string> b) { return String.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase); });
            return list;
        }
    }
}
