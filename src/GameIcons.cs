/*
 * Resolves icon keys to the game's items and to how those items are shown. A key is a hotbar
 * reference, an ExtraSlots reference, or otherwise a prefab name. IsHotbar and IsExtraSlot parse
 * the first two kinds, and ItemOf routes them to HotbarItem or ExtraSlotItem, while Get and All
 * read prefab sprites from ObjectDB. Reflection targets are searched on first use and cached in
 * static fields, and a search that finds nothing is not repeated: these are the ExtraSlots
 * FindSlot method, the Localization type with its Localize method, and the item GetTooltip
 * overload. Every lookup swallows exceptions and returns null, the input text or an empty list, so
 * callers must handle missing results.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RadialHub
{
    // Looks up icons of the game's own items, so a slice can use the icon of an item
    // it launches. Sprites come from the game's item prefabs.
    internal static class GameIcons
    {
        /// <summary>
        /// Plugin GUID looked up in BepInEx's Chainloader.PluginInfos to find the loaded ExtraSlots
        /// plugin instance.
        /// </summary>
        public const string ExtraSlotsMod = "shudnal.ExtraSlots";

        // Icon key for a hotbar slot ("hotbar:1".."hotbar:8"). The trailing
        // number is the 1-based slot.
        public static bool IsHotbar(string id, out int slot)
        {
            slot = 0;
            if (string.IsNullOrEmpty(id) || !id.StartsWith("hotbar:", StringComparison.OrdinalIgnoreCase))
                return false;
            // "hotbar:" is 7 characters, so Substring(7) leaves the number: "hotbar: 3 " trims to
            // 3 and passes, while "hotbar:9" parses but fails the 1..8 range check.
            return int.TryParse(id.Substring(7).Trim(), out slot) && slot >= 1 && slot <= 8;
        }

        // Resolves "hotbar:<n>" to the item currently in that hotbar slot.
        public static ItemDrop.ItemData HotbarItem(int slot)
        {
            // Anything thrown while the player or inventory is unavailable becomes null, which
            // callers read as "no item".
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null) return null;
                Inventory inv = player.GetInventory();
                // The 1-based slot becomes the 0-based first argument with 0 as the second, so
                // slot 1 reads GetItemAt(0, 0) and slot 8 reads GetItemAt(7, 0).
                return inv == null ? null : inv.GetItemAt(slot - 1, 0);
            }
            catch (Exception) { return null; }
        }

        // Icon key for an ExtraSlots slot ("extraslot:<slot id>").
        public static bool IsExtraSlot(string id, out string slotId)
        {
            slotId = null;
            if (string.IsNullOrEmpty(id) || !id.StartsWith("extraslot:", StringComparison.OrdinalIgnoreCase))
                return false;
            // "extraslot:" is 10 characters, and the trimmed remainder is the slot id, so a key
            // like "extraslot: " with nothing after it returns false.
            slotId = id.Substring(10).Trim();
            return slotId.Length > 0;
        }

        /// <summary>
        /// Cached FindSlot(string) of the ExtraSlots API, or null when it was not found;
        /// extraSearched makes the search run only once.
        /// </summary>
        private static System.Reflection.MethodInfo extraFindSlot;
        private static bool extraSearched;

        // ExtraSlots has no hard reference here, so it is called through the
        // API type of its loaded assembly. Returns null when it is not installed
        // or the slot does not exist.
        private static object FindExtraSlot(string slotId)
        {
            if (!extraSearched)
            {
                // Set before searching, so a failing or throwing lookup is not retried on every
                // call.
                extraSearched = true;
                try
                {
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ExtraSlotsMod, out BepInEx.PluginInfo info) && info.Instance != null)
                    {
                        // The API type is fetched by name from the assembly that holds the plugin
                        // instance, since nothing here references ExtraSlots at compile time.
                        Type apiType = info.Instance.GetType().Assembly.GetType("ExtraSlots.API");
                        if (apiType != null) extraFindSlot = apiType.GetMethod("FindSlot", new[] { typeof(string) });
                    }
                }
                catch (Exception) { }
            }
            if (extraFindSlot == null) return null;
            // Invoked as a static method with a null target; anything it throws propagates to
            // ExtraSlotItem, which catches it.
            return extraFindSlot.Invoke(null, new object[] { slotId });
        }

        public static ItemDrop.ItemData ExtraSlotItem(string slotId)
        {
            try
            {
                object slot = FindExtraSlot(slotId);
                if (slot == null) return null;
                Type t = slot.GetType();
                System.Reflection.PropertyInfo isActiveProp = t.GetProperty("IsActive");
                // If the slot object exposes IsActive and it is false, the slot counts as empty; a
                // slot type without IsActive counts as active.
                if (isActiveProp != null && !(bool)isActiveProp.GetValue(slot, null)) return null;
                System.Reflection.PropertyInfo itemProp = t.GetProperty("Item");
                // The Item value is cast with as, so a missing property or a value of another type
                // yields null.
                return itemProp == null ? null : itemProp.GetValue(slot, null) as ItemDrop.ItemData;
            }
            catch (Exception) { return null; }
        }

        // True for any icon key that points at a slot of the player's inventory
        // rather than at an item prefab (resolved through ItemOf).
        public static bool IsItemSource(string icon)
        {
            int slot; string slotId;
            // Only the key format is checked here; the slot may still be empty, in which case
            // ItemOf returns null.
            return IsHotbar(icon, out slot) || IsExtraSlot(icon, out slotId);
        }

        public static ItemDrop.ItemData ItemOf(string icon)
        {
            int slot;
            if (IsHotbar(icon, out slot)) return HotbarItem(slot);
            string slotId;
            if (IsExtraSlot(icon, out slotId)) return ExtraSlotItem(slotId);
            // Prefab-name keys return null here; their sprites come from Get instead.
            return null;
        }

        // Human-readable description of the source, for panels and the editor.
        public static string SourceLabel(string icon)
        {
            int slot;
            if (IsHotbar(icon, out slot)) return "Hotbar slot " + slot;
            string slotId;
            if (IsExtraSlot(icon, out slotId)) return "ExtraSlots " + slotId;
            // Any other key, such as a prefab name, is shown unchanged.
            return icon;
        }

        // Icon of the item's current variant.
        public static Sprite ItemIcon(ItemDrop.ItemData item)
        {
            Sprite[] icons = item.m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            // The variant is clamped into the array bounds, so a variant past the last icon uses
            // the last icon and a negative one uses the first; item itself is not null-checked.
            return icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)];
        }

        public static string ItemName(ItemDrop.ItemData item)
        {
            return Localize(item.m_shared.m_name);
        }

        public static string StackText(ItemDrop.ItemData item)
        {
            // Items with a max stack of 1 or less get an empty string; otherwise 12 of a max 50
            // gives "12 / 50".
            if (item.m_shared.m_maxStackSize <= 1) return "";
            return item.m_stack + " / " + item.m_shared.m_maxStackSize;
        }

        // Tooltip of an actual item instance (built by the game's own code),
        // not of the shared prefab data.
        private static System.Reflection.MethodInfo tooltipOwn;
        /// <summary>
        /// Fallback static GetTooltip whose first parameter is the item data, searched only when no
        /// parameterless instance GetTooltip exists.
        /// </summary>
        private static System.Reflection.MethodInfo tooltipStatic;
        private static bool tooltipSearched;

        // UI strings are authored in English and translated here. The
        // Localization type is found by name among the assembly_* loaded game
        // assemblies.
        private static bool locSearched;
        private static Type locType;
        private static System.Reflection.MethodInfo locMethod;

        internal static string Localize(string text)
        {
            try
            {
                if (!locSearched)
                {
                    locSearched = true;
                    foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Only assemblies whose name begins with "assembly_" are scanned, and the
                        // first type named Localization found wins.
                        if (!asm.GetName().Name.StartsWith("assembly_")) continue;
                        Type[] types;
                        try { types = asm.GetTypes(); }
                        catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                        foreach (Type t in types)
                        {
                            if (t != null && t.Name == "Localization") { locType = t; break; }
                        }
                        if (locType != null) break;
                    }
                    if (locType != null)
                        locMethod = AccessTools.Method(locType, "Localize", new[] { typeof(string) });
                }
                if (locType == null || locMethod == null) return text;
                Traverse tr = Traverse.Create(locType);
                // The instance is read from a static field named "instance" first, then from a
                // static property of that name; with neither set, the text comes back
                // untranslated.
                object loc = tr.Field("instance").GetValue() ?? tr.Property("instance").GetValue();
                if (loc == null) return text;
                // Any failure here also returns the input text unchanged.
                return (string)locMethod.Invoke(loc, new object[] { text });
            }
            catch (Exception) { return text; }
        }

        public static string ItemTooltip(ItemDrop.ItemData item)
        {
            try
            {
                if (!tooltipSearched)
                {
                    tooltipSearched = true;
                    Type t = typeof(ItemDrop.ItemData);
                    // The preferred form is a parameterless instance GetTooltip, public or not.
                    tooltipOwn = t.GetMethod("GetTooltip",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                    if (tooltipOwn == null)
                    {
                        foreach (System.Reflection.MethodInfo m in t.GetMethods(System.Reflection.BindingFlags.Static
                            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                        {
                            if (m.Name != "GetTooltip") continue;
                            System.Reflection.ParameterInfo[] ps = m.GetParameters();
                            // Otherwise the first static GetTooltip with at least three parameters
                            // whose first parameter is ItemData is used.
                            if (ps.Length >= 3 && ps[0].ParameterType == t) { tooltipStatic = m; break; }
                        }
                    }
                }
                if (tooltipOwn != null) return Localize((string)tooltipOwn.Invoke(item, null));
                if (tooltipStatic != null)
                {
                    System.Reflection.ParameterInfo[] ps = tooltipStatic.GetParameters();
                    // Arguments match the found overload: the item, its quality, false, then
                    // defaults for any further parameters (a zeroed struct for value types, null
                    // for the rest).
                    object[] args = new object[ps.Length];
                    args[0] = item;
                    args[1] = item.m_quality;
                    args[2] = false;
                    for (int i = 3; i < ps.Length; i++)
                        args[i] = ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                    // The built tooltip is passed through Localize like the other item strings.
                    return Localize((string)tooltipStatic.Invoke(null, args));
                }
            }
            catch (Exception) { }
            // Reached when neither overload exists or the call throws: the shared description,
            // localized.
            return Localize(item.m_shared.m_description);
        }

        public static Sprite Get(string prefabName)
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null) return null;
                // Unknown prefab names, prefabs without ItemDrop and prefabs without icons all
                // yield null through FromPrefab.
                return FromPrefab(db.GetItemPrefab(prefabName));
            }
            catch (Exception) { return null; }
        }

        private static Sprite FromPrefab(GameObject prefab)
        {
            if (prefab == null) return null;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return null;
            Sprite[] icons = drop.m_itemData.m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            // Always the first icon, unlike ItemIcon, which follows the item's variant.
            return icons[0];
        }

        /// <summary>
        /// Browser entry; id is the prefab name, which Get accepts back to resolve the sprite.
        /// </summary>
        public class Icon
        {
            public string id;      // prefab name
            public string label;   // item name for the browser
            public Sprite sprite;
        }

        // All items of the game, named and resolved. Used by the icon browser.
        public static List<Icon> All()
        {
            List<Icon> result = new List<Icon>();
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null || db.m_items == null) return result;
                foreach (GameObject prefab in db.m_items)
                {
                    Sprite sprite = FromPrefab(prefab);
                    // Prefabs without an ItemDrop or without an icon are left out of the list.
                    if (sprite == null) continue;
                    string label = prefab.name;
                    // The prefab name stays as the label when the item's name cannot be read or
                    // localized.
                    try { label = Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name); }
                    catch (Exception) { }
                    result.Add(new Icon { id = prefab.name, label = label, sprite = sprite });
                }
                // Sorted by displayed label, ignoring case.
                result.Sort((a, b) => string.Compare(a.label, b.label, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                // The list is returned even after a failure, holding whatever was collected,
                // unsorted if the failure came before the sort.
                Plugin.Log.LogWarning("Could not list the game's item icons: " + e.Message);
            }
            return result;
        }
    }
}
