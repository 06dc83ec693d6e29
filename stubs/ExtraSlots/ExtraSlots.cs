// Stand-in for the ExtraSlots mod: extra food, ammo and quick slots with a hotkey each, and the API
// other mods use to read a slot. Each hotkey use prints "[ExtraSlots] uses <setting>", so a key
// that reaches this mod is seen.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "ExtraSlots", "1.0.0")]
    public class ExtraSlotsPlugin : BaseUnityPlugin
    {
        // Setting key in [Hotkeys], the slot it uses and its default main key (LeftAlt is the modifier).
        static readonly (string key, string slot, KeyCode main)[] Hotkeys =
        {
            ("Food 1", "Food1", KeyCode.Q), ("Food 2", "Food2", KeyCode.E), ("Food 3", "Food3", KeyCode.R),
            ("Ammo 1", "Ammo1", KeyCode.Alpha1), ("Ammo 2", "Ammo2", KeyCode.Alpha2), ("Ammo 3", "Ammo3", KeyCode.Alpha3),
            ("Quickslot 1", "Quick1", KeyCode.Z), ("Quickslot 2", "Quick2", KeyCode.X), ("Quickslot 3", "Quick3", KeyCode.C),
        };

        readonly List<(string key, ConfigEntry<KeyboardShortcut> entry)> shortcuts = new List<(string, ConfigEntry<KeyboardShortcut>)>();

        void Awake()
        {
            foreach (var (key, slot, main) in Hotkeys)
                shortcuts.Add((key, Config.Bind("Hotkeys", key, new KeyboardShortcut(main, KeyCode.LeftAlt),
                    "Uses the item in slot " + slot + ".")));
        }

        void Update()
        {
            foreach (var (key, entry) in shortcuts)
            {
                // Read here with Input itself (not KeyboardShortcut.IsDown), so the reads come from this mod's Update.
                KeyboardShortcut shortcut = entry.Value;
                bool down = shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey);
                foreach (KeyCode modifier in shortcut.Modifiers) down = down && Input.GetKey(modifier);
                // System.Console: the game's assembly has a Console class of its own.
                if (down) System.Console.WriteLine("[ExtraSlots] uses " + key);
            }
        }
    }

    /// <summary>One extra slot. Item is null while the slot is empty; an inactive slot is not unlocked yet.</summary>
    public class Slot
    {
        public string ID { get; }
        public bool IsActive { get; set; } = true;
        public ItemDrop.ItemData Item { get; set; }

        public Slot(string id) { ID = id; }
    }

    public static class API
    {
        static readonly Dictionary<string, Slot> slots = MakeSlots();

        /// <summary>The slot with that id (Food1-3, Ammo1-3, Quick1-3), or null for any other id.</summary>
        public static Slot FindSlot(string id) => id != null && slots.TryGetValue(id, out Slot slot) ? slot : null;

        static Dictionary<string, Slot> MakeSlots()
        {
            var all = new Dictionary<string, Slot>();
            foreach (string kind in new[] { "Food", "Ammo", "Quick" })
                for (int i = 1; i <= 3; i++) all[kind + i] = new Slot(kind + i);
            // Items named as the game names them, so its words translate them.
            all["Food1"].Item = MakeItem("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 50, 10, new Color(0.6f, 0.25f, 0.15f));
            all["Ammo1"].Item = MakeItem("Arrow", ItemDrop.ItemData.ItemType.Ammo, 100, 42, new Color(0.7f, 0.55f, 0.3f));
            all["Quick1"].Item = MakeItem("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 1, new Color(0.5f, 0.5f, 0.5f));
            // A slot that is not unlocked yet still holds its item, which must not be shown.
            all["Quick3"].Item = MakeItem("Wood", ItemDrop.ItemData.ItemType.Material, 50, 5, new Color(0.55f, 0.4f, 0.2f));
            all["Quick3"].IsActive = false;
            return all;
        }

        static ItemDrop.ItemData MakeItem(string name, ItemDrop.ItemData.ItemType type, int maxStack, int stack, Color color)
        {
            // A plain 32x32 icon of one colour, named after the item so a tile shows which item it has.
            var texture = new Texture2D(32, 32);
            var pixels = new Color[32 * 32];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            texture.SetPixels(pixels);
            texture.Apply();
            Sprite icon = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            icon.name = name;
            var item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            item.m_shared.m_description = item.m_shared.m_name + "_desc";
            item.m_shared.m_itemType = type;
            item.m_shared.m_maxStackSize = maxStack;
            item.m_shared.m_icons = new[] { icon };
            return item;
        }
    }
}
