/*
 * Loads, generates, saves and copies radial-menu presets, and blocks game input while the editor
 * is open. LoadAll reads user presets first, then bundled presets, then generates any missing
 * default presets, and shares one case-insensitive name set across these steps so that the first
 * preset found under a name wins. Generated presets are written into the bundled folder, so the
 * next load reads them from disk. Entries are deep-copied through a JSON round trip whenever they
 * move between presets and groups. A Harmony postfix zeroes the player's input result while the
 * editor is open, and Ui holds the editor's fixed pixel layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RadialHub
{
    [HarmonyPatch]
    internal static class Patch_PlayerControllerInput
    {
        /// <summary>
        /// Looks for every declared TakeInput method on PlayerController that returns bool,
        /// including overloads and both static and instance methods. If the type is missing or
        /// reflection throws, the list is empty.
        /// </summary>
        private static List<MethodBase> Find()
        {
            var list = new List<MethodBase>();
            try {
                var t = AccessTools.TypeByName("PlayerController");
                if (t == null) { return list; }
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)) {
                    if (m.Name == "TakeInput" && m.ReturnType == typeof(bool)) { list.Add(m); }
                }
            } catch (Exception) { }
            return list;
        }
        /// <summary>
        /// Harmony skips this whole patch class when Prepare returns false, so a game build without
        /// a matching method is left unpatched instead of failing.
        /// </summary>
        private static bool Prepare() { return Find().Count > 0; }
        private static IEnumerable<MethodBase> TargetMethods() { return Find(); }
        /// <summary>
        /// The postfix runs after the original method, so the game still runs its own input code,
        /// but callers see false while RadialEditor.IsOpen is set.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (RadialEditor.IsOpen) { __result = false; }
        }
    }

    /// <summary>
    /// On-disk shape of an object-style preset file. The preset's name is not stored here because
    /// it comes from the file name.
    /// </summary>
    [Serializable]
    internal class PresetFile
    {
        public string icon; public string mod; public List<Entry> entries = new List<Entry>();
    }

    /// <summary>
    /// In-memory preset. bundled marks presets read from or written to the bundled folder, which
    /// Delete refuses to remove. unsaved marks presets created by FromGroup until Save succeeds.
    /// path is the backing file and stays null until the preset is read or written.
    /// </summary>
    internal class Preset
    {
        public string name;
        public string icon = "";
        public string mod = "";
        public List<Entry> entries = new List<Entry>();
        public bool bundled;
        public bool unsaved;
        public string path;
    }

    internal static class Presets
    {
        public static string PluginDir
        {
            // Uses the folder of the plugin assembly. If the location is empty or cannot be read,
            // it falls back to the BepInEx plugin folder.
            get { try { var location = typeof(Plugin).Assembly.Location; if (!string.IsNullOrEmpty(location)) { return Path.GetDirectoryName(location); } } catch (Exception) { } return BepInEx.Paths.PluginPath; }
        }
        public static string ResourcesDir { get { return Path.Combine(PluginDir, "resources"); } }
        public static string IconsDir { get { return Path.Combine(ResourcesDir, "icons"); } }
        public static string BundledDir { get { return Path.Combine(ResourcesDir, "presets"); } }
        public static string UserDir { get { return Path.Combine(RadialMenu.Dir, "presets"); } }

        public static void EnsureFolders()
        {
            // Each folder is created separately, so failing to create one only logs a warning and
            // does not stop the others.
            foreach (var d in new[] { IconsDir, BundledDir, UserDir }) {
                try { Directory.CreateDirectory(d); } catch (Exception e) { Plugin.Log.LogWarning("Could not create the folder " + d + ": " + e.Message); }
            }
        }

        public static List<Preset> LoadAll()
        {
            var list = new List<Preset>();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // User presets are read before bundled ones, so a user file named like a bundled one
            // (ignoring case) hides the bundled copy.
            Read(UserDir, false, list, taken);
            Read(BundledDir, true, list, taken);
            // Defaults are generated only for names that no file has claimed yet.
            AddGenerated(list, taken);
            list.Sort((a, b) => Compare(a.name, b.name));
            return list;
        }

        /// <summary>
        /// Sorts Hotbar, Emotes and ExtraSlots first, in that order, and then all other names
        /// alphabetically, ignoring case. For example, "Emotes" against "Apples" gives ranks 1 and
        /// 3, so Emotes comes first even though A sorts before E.
        /// </summary>
        public static int Compare(string a, string b)
        {
            var ra = Rank(a);
            var rb = Rank(b);
            if (ra != rb) { return ra.CompareTo(rb); }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static int Rank(string name)
        {
            if (string.Equals(name, "Hotbar", StringComparison.OrdinalIgnoreCase)) { return 0; }
            if (string.Equals(name, "Emotes", StringComparison.OrdinalIgnoreCase)) { return 1; }
            if (string.Equals(name, "ExtraSlots", StringComparison.OrdinalIgnoreCase)) { return 2; }
            return 3;
        }

        private static void AddGenerated(List<Preset> into, HashSet<string> taken)
        {
            try {
                // The set uses OrdinalIgnoreCase, so a file named "hotbar.json" already blocks the
                // generated Hotbar preset.
                if (!taken.Contains("Hotbar")) {
                    var hb = new Preset { name = "Hotbar", bundled = true };
                    // Eight entries labelled Hotbar 1 to Hotbar 8, each with the digit as its key
                    // and a hotbar icon reference.
                    for (var i = 1; i <= 8; i++) { hb.entries.Add(new Entry { label = "Hotbar " + i, icon = "hotbar:" + i, keys = i.ToString() }); }
                    WriteBundled(hb); taken.Add("Hotbar"); into.Add(hb);
                }
                // Generated only when the ExtraSlots plugin is loaded, because its entries link to
                // that plugin's config.
                if (!taken.Contains("ExtraSlots") && Chainloader.PluginInfos.ContainsKey(GameIcons.ExtraSlotsMod)) {
                    var ex = new Preset { name = "ExtraSlots", mod = GameIcons.ExtraSlotsMod, bundled = true };
                    // Each row holds the label, the icon suffix, the config key name in the
                    // Hotkeys section, and the default key text, in that order.
                    var names = new[] {
                        new[] { "Food 1", "Food1", "Food 1", "LeftAlt + Q" }, new[] { "Food 2", "Food2", "Food 2", "LeftAlt + E" }, new[] { "Food 3", "Food3", "Food 3", "LeftAlt + R" },
                        new[] { "Ammo 1", "Ammo1", "Ammo 1", "LeftAlt + 1" }, new[] { "Ammo 2", "Ammo2", "Ammo 2", "LeftAlt + 2" }, new[] { "Ammo 3", "Ammo3", "Ammo 3", "LeftAlt + 3" },
                        new[] { "Quickslot 1", "Quick1", "Quickslot 1", "LeftAlt + Z" }, new[] { "Quickslot 2", "Quick2", "Quickslot 2", "LeftAlt + X" }, new[] { "Quickslot 3", "Quick3", "Quickslot 3", "LeftAlt + C" }
                    };
                    foreach (var n in names) { ex.entries.Add(new Entry { label = n[0], icon = "extraslot:" + n[1], keys = n[3], link = new EntryLink { mod = GameIcons.ExtraSlotsMod, section = "Hotkeys", key = n[2] } }); }
                    WriteBundled(ex); taken.Add("ExtraSlots"); into.Add(ex);
                }
                // Skipped when no emote names are returned, so no empty Emotes preset is written.
                if (!taken.Contains("Emotes")) {
                    var names = GameActions.EmoteNames();
                    if (names.Count > 0) {
                        var em = new Preset { name = "Emotes", bundled = true };
                        foreach (var n in names) { em.entries.Add(new Entry { label = n, icon = "emote:" + n }); }
                        WriteBundled(em); taken.Add("Emotes"); into.Add(em);
                    }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Overwrites any existing file with the same name. path is set only after the write
        /// succeeds; on failure a warning is logged and the preset is still returned by LoadAll.
        /// </summary>
        private static void WriteBundled(Preset p)
        {
            try {
                Directory.CreateDirectory(BundledDir);
                var path = Path.Combine(BundledDir, SafeFileName(p.name) + ".json");
                var file = new PresetFile { icon = p.icon ?? "", mod = p.mod ?? "", entries = p.entries };
                // Null fields are left out of the JSON to keep the files small.
                var s = new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore };
                File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(file, Newtonsoft.Json.Formatting.Indented, s));
                p.path = path;
            } catch (Exception e) { Plugin.Log.LogWarning("Could not write the preset file for '" + p.name + "': " + e.Message); }
        }

        private static void Read(string dir, bool bundled, List<Preset> into, HashSet<string> taken)
        {
            if (!Directory.Exists(dir)) { return; }
            foreach (var file in Directory.GetFiles(dir, "*.json")) {
                try {
                    var name = Path.GetFileNameWithoutExtension(file);
                    // The name is claimed before parsing, so if a user file cannot be read, the
                    // bundled file with the same name is still skipped.
                    if (!taken.Add(name)) { continue; }
                    var tok = Newtonsoft.Json.Linq.JToken.Parse(File.ReadAllText(file));
                    var p = new Preset { name = name, bundled = bundled, path = file };
                    // Two formats are accepted: a bare array of entries, or an object with icon,
                    // mod and entries. Missing fields become empty strings or an empty list.
                    if (tok.Type == Newtonsoft.Json.Linq.JTokenType.Array) {
                        p.entries = tok.ToObject<List<Entry>>() ?? new List<Entry>();
                    } else {
                        var pf = tok.ToObject<PresetFile>();
                        p.icon = pf.icon ?? "";
                        p.mod = pf.mod ?? "";
                        p.entries = pf.entries ?? new List<Entry>();
                    }
                    into.Add(p);
                } catch (Exception e) { Plugin.Warn("Preset file '" + Path.GetFileName(file) + "' could not be read: " + e.Message, false); }
            }
        }

        /// <summary>
        /// Always writes into the user folder, even for a bundled preset. That turns it into a user
        /// preset that hides the bundled file on the next load. Flags and path change only after a
        /// successful write, and on failure the exception message is returned in error.
        /// </summary>
        public static bool Save(Preset p, out string error)
        {
            error = null;
            try {
                Directory.CreateDirectory(UserDir);
                var path = Path.Combine(UserDir, SafeFileName(p.name) + ".json");
                var file = new PresetFile { icon = p.icon ?? "", mod = p.mod ?? "", entries = p.entries };
                var s = new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore };
                File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(file, Newtonsoft.Json.Formatting.Indented, s));
                p.path = path;
                p.unsaved = false;
                p.bundled = false;
                return true;
            } catch (Exception e) { error = e.Message; return false; }
        }

        /// <summary>
        /// Removes only the backing file of a non-bundled preset; the preset is not removed from
        /// any list. Exceptions from File.Delete reach the caller.
        /// </summary>
        public static void Delete(Preset p)
        {
            if (!p.bundled && !string.IsNullOrEmpty(p.path) && File.Exists(p.path)) { File.Delete(p.path); }
        }

        /// <summary>
        /// Trims the name and replaces each invalid file-name character with an underscore, so "
        /// a/b " becomes "a_b". Names that differ only in such characters map to the same file. A
        /// null or blank name becomes "preset".
        /// </summary>
        public static string SafeFileName(string name)
        {
            name = (name ?? "").Trim();
            foreach (var c in Path.GetInvalidFileNameChars()) { name = name.Replace(c, '_'); }
            return name.Length == 0 ? "preset" : name;
        }

        /// <summary>
        /// Makes a deep copy through a JSON round trip, so edits to the copy never reach the
        /// source. A null list serializes as null and comes back as an empty list.
        /// </summary>
        public static List<Entry> Clone(List<Entry> list)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Entry>>(Newtonsoft.Json.JsonConvert.SerializeObject(list)) ?? new List<Entry>();
        }

        public static Entry CloneEntry(Entry e)
        {
            // A null entry round-trips to null.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Entry>(Newtonsoft.Json.JsonConvert.SerializeObject(e));
        }

        /// <summary>
        /// Wraps a preset as a group entry whose children are a copy of the preset's entries.
        /// </summary>
        public static Entry ToGroup(Preset p)
        {
            return new Entry { label = p.name, icon = p.icon ?? "", children = Clone(p.entries) };
        }

        /// <summary>
        /// Builds an unsaved preset from a group, adding a suffix until the name is unused
        /// (ignoring case). For example, with "Tools" and "Tools (2)" taken, it returns "Tools
        /// (3)". A blank label falls back to "New preset".
        /// </summary>
        public static Preset FromGroup(Entry group, IEnumerable<Preset> existing)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in existing) { taken.Add(p.name); }
            var baseName = SafeFileName(string.IsNullOrWhiteSpace(group.label) ? "New preset" : group.label);
            var name = baseName;
            var n = 2;
            // Only the name given to existing presets is checked here, not the files on disk, so
            // Save can still overwrite a file whose preset is not in the list.
            while (taken.Contains(name)) { name = baseName + " (" + n + ")"; n++; }
            return new Preset { name = name, icon = group.icon ?? "", mod = "", entries = Clone(group.children), unsaved = true };
        }

        public static bool HasMod(Preset p) { return !string.IsNullOrWhiteSpace(p.mod); }

        /// <summary>
        /// Splits on ';' or ',' and drops blank parts, so "a; b,,c" yields a, b and c.
        /// </summary>
        public static IEnumerable<string> ModIdList(string mod)
        {
            foreach (var part in (mod ?? "").Split(new char[] { ';', ',' })) {
                var id = part.Trim();
                if (id.Length > 0) { yield return id; }
            }
        }

        /// <summary>
        /// True only when at least one id is listed and every listed id is a loaded plugin. So
        /// "a;b" with only a loaded is false, and an empty or blank list is also false.
        /// </summary>
        public static bool ModsActive(string mod)
        {
            var any = false;
            foreach (var part in (mod ?? "").Split(new char[] { ';', ',' })) {
                var id = part.Trim();
                if (id.Length == 0) { continue; }
                any = true;
                if (!Chainloader.PluginInfos.ContainsKey(id)) { return false; }
            }
            return any;
        }

        /// <summary>
        /// Pairs each loaded plugin's GUID with its display name, sorted by name ignoring case.
        /// </summary>
        public static List<KeyValuePair<string, string>> LoadedMods()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var p in Chainloader.PluginInfos.Values) {
                list.Add(new KeyValuePair<string, string>(p.Metadata.GUID, p.Metadata.Name));
            }
            list.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase));
            return list;
        }
    }

    /// <summary>
    /// Fixed pixel layout of the editor window: a preset column PresetsW wide on the left, then the
    /// list and form columns to its right.
    /// </summary>
    internal static class Ui
    {
        public const float PresetsW = 316f;
        public const float W = 1316f;
        public const float H = 760f;
        public const float TitleH = 28f;
        public const float ScrollbarW = 18f;
        public const int ButtonRadius = 2;
        public const int InputRadius = 5;
        public const int HelpRadius = 5;
        public const int ThumbRadius = 5;
        public const float RowH = 33f;
        public const float RowStep = 35f;
        public const float RowFirstY = 2f;
        public const float Indent = 28f;
        public const float RowTextGap = 4f;
        public const float RowRightGap = 18f;
        public const float RowDelBodyGap = 6f;
        public const float RowDelW = 28f;

        public static readonly Vector2 TitlePos = new Vector2(12f, 5f);

        public static readonly Rect PresetHeading = new Rect(14f, 36f, 250f, 22f);
        public static readonly Rect PresetHelp = new Rect(272f, 34f, 20f, 20f);
        public static readonly Rect ViewAll = new Rect(14f, 64f, 84f, 28f);
        public static readonly Rect ViewUnsaved = new Rect(102f, 64f, 92f, 28f);
        public static readonly Rect ViewActive = new Rect(198f, 64f, 106f, 28f);
        public static readonly Rect PresetSearch = new Rect(14f, 98f, 290f, 30f);
        public static readonly Rect PresetTree = new Rect(14f, 136f, 290f, 500f);
        public static readonly Rect NewPreset = new Rect(14f, 700f, 140f, 44f);
        public static readonly Rect PresetSave = new Rect(162f, 700f, 142f, 44f);

        /// <summary>
        /// Shifts x by PresetsW, so the rects below are written relative to the area right of the
        /// preset column. For example, ListHeading starts at 14 + 316 = 330. PresetsW is a const,
        /// so it is already set when these static initializers run.
        /// </summary>
        private static Rect Sh(float x, float y, float w, float h) { return new Rect(x + PresetsW, y, w, h); }

        public static readonly Rect ListHeading = Sh(14f, 36f, 440f, 22f);
        public static readonly Rect ListHelp = Sh(462f, 34f, 20f, 20f);
        public static readonly Rect TabEntries = Sh(14f, 64f, 110f, 28f);
        public static readonly Rect TabWheels = Sh(128f, 64f, 110f, 28f);
        public static readonly Rect ListSearch = Sh(14f, 98f, 468f, 30f);
        public static readonly Rect ListView = Sh(14f, 136f, 468f, 500f);
        /// <summary>
        /// AddShortcut and AddWheel start at the same x and y. GroupInfo and KeysLabel, and
        /// MoveButton and CloseLabel, also share positions.
        /// </summary>
        public static readonly Rect AddShortcut = Sh(10f, 700f, 150f, 44f);
        public static readonly Rect AddGroup = Sh(168f, 700f, 130f, 44f);
        public static readonly Rect AddWheel = Sh(10f, 700f, 190f, 44f);

        public static readonly Rect FormHeading = Sh(510f, 36f, 476f, 22f);
        public static readonly Rect NameLabel = Sh(510f, 70f, 60f, 22f);
        public static readonly Rect NameHelp = Sh(556f, 68f, 20f, 20f);
        public static readonly Rect NameBox = Sh(510f, 96f, 476f, 30f);
        public static readonly Rect IconLabel = Sh(510f, 144f, 60f, 22f);
        public static readonly Rect IconHelp = Sh(546f, 142f, 20f, 20f);
        public static readonly Rect IconPreview = Sh(510f, 172f, 72f, 72f);
        public static readonly Rect ChooseIcon = Sh(596f, 172f, 190f, 34f);
        public static readonly Rect ClearIcon = Sh(596f, 212f, 190f, 30f);
        public static readonly Rect GroupInfo = Sh(510f, 270f, 300f, 22f);
        public static readonly Rect KeysLabel = Sh(510f, 270f, 80f, 22f);
        public static readonly Rect KeysHelp = Sh(552f, 268f, 20f, 20f);
        public static readonly Rect KeysBox = Sh(510f, 296f, 216f, 30f);
        public static readonly Rect RecordKeys = Sh(736f, 296f, 250f, 30f);
        public static readonly Rect KeysInfo = Sh(510f, 332f, 476f, 38f);
        public static readonly Rect LinkButton = Sh(510f, 372f, 250f, 30f);
        public static readonly Rect Unlink = Sh(768f, 372f, 130f, 30f);
        public static readonly Rect LinkHelp = Sh(906f, 377f, 20f, 20f);
        public static readonly Rect WhenLabel = Sh(510f, 414f, 200f, 22f);
        public static readonly Rect WhenHelp = Sh(672f, 412f, 20f, 20f);
        public static readonly Rect ModeDefault = Sh(510f, 440f, 156f, 32f);
        public static readonly Rect ModeEarly = Sh(670f, 440f, 150f, 32f);
        public static readonly Rect ModeLate = Sh(824f, 440f, 163f, 32f);
        public static readonly Rect MoveButton = Sh(510f, 484f, 270f, 32f);
        public static readonly Rect CloseLabel = Sh(510f, 484f, 200f, 22f);
        public static readonly Rect CloseHelp = Sh(590f, 482f, 20f, 20f);
        public static readonly Rect Close0 = Sh(510f, 510f, 112f, 32f);
        public static readonly Rect Close1 = Sh(626f, 510f, 112f, 32f);
        public static readonly Rect Close2 = Sh(742f, 510f, 112f, 32f);
        public static readonly Rect Close3 = Sh(858f, 510f, 128f, 32f);
        /// <summary>
        /// The last-used row of a wheel keeps its label and buttons on one line, so WheelNote below
        /// it still has room for two lines.
        /// </summary>
        public static readonly Rect LastUsedLabel = Sh(510f, 555f, 200f, 22f);
        public static readonly Rect LastUsedHelp = Sh(622f, 553f, 20f, 20f);
        public static readonly Rect LastUsedHide = Sh(742f, 550f, 112f, 32f);
        public static readonly Rect LastUsedShow = Sh(858f, 550f, 128f, 32f);
        public static readonly Rect WheelNote = Sh(510f, 588f, 476f, 44f);
        public static readonly Rect MovePanel = Sh(510f, 524f, 476f, 106f);
        public static readonly Rect MovePanelUp = Sh(510f, 296f, 476f, 240f);
        public static readonly Rect DescLabel = Sh(510f, 408f, 200f, 22f);
        public static readonly Rect DescHelp = Sh(596f, 406f, 20f, 20f);
        public static readonly Rect DescBox = Sh(510f, 432f, 476f, 30f);
        public static readonly Rect MultiNote = Sh(510f, 70f, 476f, 330f);
        public static readonly Rect MultiDelete = Sh(510f, 440f, 230f, 32f);
        public static readonly Rect MultiClear = Sh(750f, 440f, 236f, 32f);
        public static readonly Rect SaveHelp = Sh(562f, 724f, 20f, 20f);
        public static readonly Rect Message = Sh(510f, 634f, 476f, 60f);
        public static readonly Rect Save = Sh(590f, 700f, 90f, 44f);
        public static readonly Rect SaveClose = Sh(688f, 700f, 150f, 44f);
        public static readonly Rect CloseBtn = Sh(846f, 700f, 144f, 44f);

        /// <summary>
        /// Returns a copy moved down by dy; Rect is a struct, so the stored layout rect is left
        /// unchanged.
        /// </summary>
        public static Rect Dn(Rect r, float dy) { return new Rect(r.x, r.y + dy, r.width, r.height); }
    }
}
