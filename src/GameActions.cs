/*
 * Finds the game's Emote class and Emotes enum by simple name, caches them, and uses them to list
 * emote names, check a name and perform an emote through the static DoEmote. Pictures are found by
 * a reflective search of the radial data's EmoteMappings: BuildEmoteIcons starts
 * ScanForEmoteIcons, which walks dictionaries, sequences and object members up to three levels
 * deep and records every entry holding both an emote and a sprite in a map keyed by lowercase
 * name. Each public method catches its own exceptions and reports failure through its return value
 * or an error string.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RadialHub
{
    /// <summary>
    /// Does the things that need the game itself. Keeping them out of the patches means
    /// the patches stay small and this is the only place that knows how each thing is done.
    ///
    /// Types are looked up by name rather than written into the source, so the same build
    /// should keep working when the game's types change shape.
    /// </summary>
    internal static class GameActions
    {
        /// <summary>
        /// Both stay null until found, and Init repeats the search on every call until they are.
        /// </summary>
        private static Type emoteClass;
        private static Type emotesEnum;

        private static Type FindGameType(string simpleName)
        {
            Type[] types;
            try { types = typeof(Player).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (var t in types)
                if (t != null && t.Name == simpleName) return t;
            return null;
        }

        private static bool Init()
        {
            if (emoteClass == null) emoteClass = FindGameType("Emote");
            if (emotesEnum == null) emotesEnum = FindGameType("Emotes");
            // Emotes must be an enum, since Enum.GetNames and Enum.Parse are used on it later.
            return emoteClass != null && emotesEnum != null && emotesEnum.IsEnum;
        }

        private static string ValidNames()
        {
            // The name Count is left out, as it is in EmoteNames.
            return string.Join(", ", Array.FindAll(Enum.GetNames(emotesEnum), n => n != "Count"));
        }

        /// <summary>True when the icon is one of our own "emote:NAME" markers.</summary>
        public static bool IsEmote(string icon, out string name)
        {
            name = null;
            // The prefix is matched case-insensitively, so "EMOTE: X " gives the name "X", while
            // "emote:" followed by nothing or only spaces returns false.
            if (string.IsNullOrEmpty(icon) || !icon.StartsWith("emote:", StringComparison.OrdinalIgnoreCase))
                return false;
            name = icon.Substring(6).Trim();
            return name.Length > 0;
        }

        private const BindingFlags AnyMember =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // Valheim's named emotes, with the picture each one already has.
        private static Dictionary<string, Sprite> emoteIcons;
        /// <summary>
        /// Starting far in the past means the first build is never held back by the two-second
        /// wait.
        /// </summary>
        private static float emoteScanTime = -100f;

        /// <summary>Every emote name, exactly as the game spells it.</summary>
        public static List<string> EmoteNames()
        {
            var list = new List<string>();
            try
            {
                if (!Init()) return list;
                foreach (string n in Enum.GetNames(emotesEnum))
                    if (n != "Count") list.Add(n);
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>The picture the game uses for an emote, or null if none was found.</summary>
        public static Sprite EmoteIcon(string name)
        {
            // An empty map asks for a rebuild on every call, and BuildEmoteIcons limits that to
            // once every two seconds.
            if (emoteIcons == null || emoteIcons.Count == 0) BuildEmoteIcons();
            Sprite sprite;
            // Keys are lowercase, so the lookup ignores case; a null name becomes an empty string
            // and finds nothing.
            return emoteIcons != null && emoteIcons.TryGetValue((name ?? "").ToLowerInvariant(), out sprite) ? sprite : null;
        }

        /// <summary>Walks the wheel's own emote settings and remembers each emote's picture.</summary>
        private static void BuildEmoteIcons()
        {
            // Looked up again now and then, in case the settings arrive after the first look.
            if (emoteIcons != null && Time.unscaledTime - emoteScanTime < 2f) return;
            // The time is recorded and the map replaced before anything can fail, so a failed or
            // empty scan leaves an empty map and the next attempt waits two seconds.
            emoteScanTime = Time.unscaledTime;
            emoteIcons = new Dictionary<string, Sprite>();
            try
            {
                if (!Init()) return;
                var data = NativeRadial.CurrentData();
                if (data == null) return;
                var names = new HashSet<string>();
                // Lowercase names let EmoteOf match string values against them.
                foreach (string n in EmoteNames()) names.Add(n.ToLowerInvariant());

                ScanForEmoteIcons(Traverse.Create(data).Field("EmoteMappings").GetValue(), 0, names);
                Plugin.Verbose("Emote pictures found: " + emoteIcons.Count);
            }
            catch (Exception e) { Plugin.Verbose("Could not look for the emote pictures: " + e.Message); }
        }

        private static List<object> MemberValues(object o)
        {
            var values = new List<object>();
            var t = o.GetType();
            // Without Static or DeclaredOnly, public inherited members are included and private
            // inherited ones are not; a member that cannot be read is added as null.
            foreach (var f in t.GetFields(AnyMember))
            {
                object v = null;
                try { v = f.GetValue(o); } catch (Exception) { }
                values.Add(v);
            }
            foreach (var p in t.GetProperties(AnyMember))
            {
                if (!p.CanRead || p.GetIndexParameters().Length != 0) continue;
                object v = null;
                try { v = p.GetValue(o, null); } catch (Exception) { }
                values.Add(v);
            }
            return values;
        }

        /// <summary>The object itself when it is a sprite, else the first sprite among its fields and properties.</summary>
        private static Sprite FindSprite(object o)
        {
            if (o == null) return null;
            var direct = o as Sprite;
            if (direct != null) return direct;
            foreach (object v in MemberValues(o)) { direct = v as Sprite; if (direct != null) return direct; }
            return null;
        }

        /// <summary>The emote name an entry stands for: the Emotes enum value, or its name where one is given.</summary>
        private static string EmoteOf(object value, HashSet<string> names)
        {
            if (value == null) return null;
            // Only a value of exactly the Emotes type counts as an enum match, and its lowercase
            // name is returned.
            if (value.GetType() == emotesEnum) return value.ToString().ToLowerInvariant();
            string s = value as string;
            if (s == null) return null;
            s = s.Trim().ToLowerInvariant();
            // The "$emote_" prefix is seven characters long, so "$emote_NAME" becomes "name",
            // which counts only when it is one of the known names.
            if (s.StartsWith("$emote_")) s = s.Substring(7);
            return names.Contains(s) ? s : null;
        }

        /// <summary>For one mapping entry: record the emote and its picture when both are there. True when they were.</summary>
        private static bool TryPair(object item, HashSet<string> names)
        {
            string emote = null;
            Sprite sprite = null;
            foreach (object v in MemberValues(item))
            {
                // Only the first emote and the first sprite among the members are kept; later ones
                // are ignored.
                if (emote == null) emote = EmoteOf(v, names);
                if (sprite == null) sprite = v as Sprite;
            }
            if (emote == null || sprite == null) return false;
            // A later entry for the same emote overwrites the picture recorded earlier.
            emoteIcons[emote] = sprite;
            return true;
        }

        private static void ScanForEmoteIcons(object node, int depth, HashSet<string> names)
        {
            // A node at depth 3 is still scanned but its children are not; strings stop here
            // because they are enumerable characters.
            if (node == null || depth > 3 || node is string) return;

            // Dictionaries are tested before plain enumerables because they are enumerable too; a
            // key naming an emote takes its picture from the value, otherwise the value is
            // searched further.
            var dict = node as System.Collections.IDictionary;
            if (dict != null)
            {
                foreach (System.Collections.DictionaryEntry entry in dict)
                {
                    string emote = EmoteOf(entry.Key, names);
                    var sprite = emote != null ? FindSprite(entry.Value) : null;
                    if (sprite != null) emoteIcons[emote] = sprite;
                    else ScanForEmoteIcons(entry.Value, depth + 1, names);
                }
                return;
            }

            var enumerable = node as System.Collections.IEnumerable;
            if (enumerable != null)
            {
                foreach (object item in enumerable)
                {
                    if (item == null) continue;
                    // An item that is not itself an emote-and-picture pair is searched one level
                    // deeper.
                    if (!TryPair(item, names)) ScanForEmoteIcons(item, depth + 1, names);
                }
                return;
            }

            if (TryPair(node, names)) return;
            // Only collections and non-primitive, non-enum, non-Unity-object values are followed,
            // so the search never wanders into game objects, components or sprites.
            foreach (object v in MemberValues(node))
                if (v is System.Collections.IEnumerable || (v != null && !v.GetType().IsPrimitive && !v.GetType().IsEnum && !(v is UnityEngine.Object)))
                    ScanForEmoteIcons(v, depth + 1, names);
        }

        /// <summary>Checks a name without doing it. Used while the config file is being read.</summary>
        public static bool CheckEmote(string name, out string error)
        {
            error = null;
            try
            {
                if (!Init()) { error = "the game's emote system was not found"; return false; }
                object value;
                // Checking needs only the enum, so the DoEmote method is not looked up here.
                if (!TryParse(name, out value)) { error = "unknown emote '" + name + "'. Valid emotes: " + ValidNames(); return false; }
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        private static bool TryParse(string name, out object value)
        {
            value = null;
            // The parse ignores case and surrounding spaces; a null name throws from Trim, and the
            // caller's catch turns that into the error text.
            try { value = Enum.Parse(emotesEnum, name.Trim(), true); return true; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>Performs an emote through the game's Emote.DoEmote.</summary>
        public static bool TryEmote(string name, out string error)
        {
            error = null;
            try
            {
                if (!Init()) { error = "the game's emote system was not found"; return false; }
                object value;
                if (!TryParse(name, out value))
                {
                    error = "unknown emote '" + name + "'. Valid emotes: " + ValidNames();
                    return false;
                }
                // DoEmote is looked up on every call as a method taking exactly one Emotes
                // parameter, and it is invoked as static with a null target.
                var doEmote = AccessTools.Method(emoteClass, "DoEmote", new[] { emotesEnum });
                if (doEmote == null) { error = "Emote.DoEmote not found"; return false; }
                // An exception thrown inside DoEmote arrives wrapped in a
                // TargetInvocationException, whose message becomes the error.
                doEmote.Invoke(null, new[] { value });
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }
    }
}
