/*
 * Supplies item icons from the game's item database: each prefab's first ItemDrop icon. Get
 * returns one sprite by prefab name, and All builds the full list with localized labels, sorted
 * for the picker. Localize finds a type named Localization once and calls its Localize method on
 * the instance it exposes, returning the input text unchanged whenever any step fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RadialHub
{
    // The game's own item icons, looked up by prefab name for the tile editor.
    internal static class GameIcons
    {
        // The game's localization, looked up by name once.
        static bool locSearched;
        /// <summary>
        /// locSearched is set before the search, so the search runs only once, even if it finds
        /// nothing or throws partway.
        /// </summary>
        static Type locType;
        static MethodInfo locMethod;

        static string Localize(string text)
        {
            try
            {
                if (!locSearched)
                {
                    locSearched = true;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Only assemblies whose names begin with "assembly_" are searched.
                        if (!asm.GetName().Name.StartsWith("assembly_")) continue;
                        Type[] types;
                        try { types = asm.GetTypes(); }
                        catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                        foreach (var t in types)
                            if (t != null && t.Name == "Localization") { locType = t; break; }
                        if (locType != null) break;
                    }
                    if (locType != null) locMethod = AccessTools.Method(locType, "Localize", new Type[] { typeof(string) });
                }
                if (locType == null || locMethod == null) return text;
                var tl = Traverse.Create(locType);
                // The instance is tried as a field, then as a property; if neither yields one, the
                // text comes back unchanged.
                var loc = tl.Field("instance").GetValue() ?? tl.Property("instance").GetValue();
                return loc == null ? text : (string)locMethod.Invoke(loc, new object[] { text });
            }
            catch (Exception) { return text; }
        }

        public static Sprite Get(string prefabName)
        {
            try
            {
                var db = ObjectDB.instance;
                // Before the database exists, no icon is found and null is returned.
                if (db == null) return null;
                return FromPrefab(db.GetItemPrefab(prefabName));
            }
            catch (Exception) { return null; }
        }

        static Sprite FromPrefab(GameObject prefab)
        {
            if (prefab == null) return null;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return null;
            var icons = drop.m_itemData.m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            // Only the first icon is used, even when a prefab has several.
            return icons[0];
        }

        // every item prefab with its own icon, for the icon picker, sorted by name
        public class Icon
        {
            public string id;     // prefab name, what the tile stores
            public string label;  // localized name or prefab name, for display and filtering
            public Sprite sprite;
        }

        public static List<Icon> All()
        {
            var result = new List<Icon>();
            try
            {
                var db = ObjectDB.instance;
                if (db == null || db.m_items == null) return result;
                foreach (var prefab in db.m_items)
                {
                    var sprite = FromPrefab(prefab);
                    if (sprite == null) continue;
                    var label = prefab.name;
                    // If reading the shared name throws, the label stays the prefab name; a failed
                    // translation leaves the raw shared name.
                    try { label = Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name); } catch (Exception) { }
                    result.Add(new Icon { id = prefab.name, label = label, sprite = sprite });
                }
                // Labels compare ignoring case; List.Sort is unstable, so equal labels may come
                // out in any order.
                result.Sort((a, b) => string.Compare(a.label, b.label, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not list the game's item icons: " + ex.Message); }
            // If the loop throws, the items gathered so far are returned, unsorted.
            return result;
        }
    }
}
