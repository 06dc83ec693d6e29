// Stand-in for the game's player and HUD side: Player (reading the game's buttons each frame),
// Inventory, ItemDrop and its item data, ObjectDB, Minimap, MessageHud, Hud, Emote/Emotes,
// Localization and the game's Console. Each does a plain version of its job and prints what it does
// with a "[Game] " prefix, so a key that reaches the game is seen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Valheim.UI;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    /// <summary>The last messages shown to the player, oldest first, as "TopLeft: text".</summary>
    public List<string> m_messages = new List<string>();
    public string m_lastEmote = "";
    public float m_lookYaw, m_lookPitch, m_cameraDistance = 4f;
    Inventory m_inventory = new Inventory("Inventory", 8, 4);

    void Awake() => m_localPlayer = this;

    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    void Update()
    {
        // An equipped torch burns down, a point a second, whatever the player is doing.
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                item.m_durability = Mathf.Max(0f, item.m_durability - Time.deltaTime);

        RadialBase radial = Hud.instance != null ? Hud.instance.m_radialMenu : null;
        // The camera follows the mouse unless the game's wheel has the pointer.
        if (radial == null || !radial.Active)
        {
            Vector2 look = ZInput.GetMouseDelta();
            m_lookYaw += look.x;
            m_lookPitch += look.y;
            m_cameraDistance = Mathf.Clamp(m_cameraDistance - ZInput.GetMouseScrollWheel(), 1f, 10f);
        }

        Minimap map = Minimap.instance;
        if (map != null && map.IsOpen())
        {
            if (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("Menu")) map.SetMapMode(Minimap.MapMode.Small);
            return;
        }
        if (!TakeInput()) return;
        for (int i = 0; i < 8; i++)
            if (ZInput.GetButtonDown("Hotbar" + (i + 1))) UseHotbarItem(i);
        if (ZInput.GetButtonDown("Jump")) GameWorld.Say("Player jumps");
        if (ZInput.GetButtonDown("Sit")) GameWorld.Say("Player sits");
        if (ZInput.GetButtonDown("Use")) GameWorld.Say("Player interacts");
        if (ZInput.GetButtonDown("Attack")) GameWorld.Say("Player attacks");
        if (ZInput.GetButtonDown("Inventory")) GameWorld.Say("Player opens the inventory");
        if (ZInput.GetButtonDown("Map") && map != null) map.SetMapMode(Minimap.MapMode.Large);
    }

    /// <summary>False while the game's wheel or the map is open, and for RadialData.SO.InteractionDelay
    /// seconds after the wheel closed, so the click that picked a tile does not also act.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        RadialBase radial = Hud.instance != null ? Hud.instance.m_radialMenu : null;
        if (radial != null)
        {
            if (radial.Active) return false;
            float delay = RadialData.SO != null ? RadialData.SO.InteractionDelay : 0f;
            if (Time.unscaledTime - radial.closedTime < delay) return false;
        }
        return !(Minimap.instance != null && Minimap.instance.IsOpen());
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Uses the item in hotbar slot index (0-based): food is eaten, anything else is equipped or put away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index, 0);
        if (item == null) { GameWorld.Say("Player uses hotbar slot " + (index + 1) + " (empty)"); return; }
        GameWorld.Say("Player uses hotbar slot " + (index + 1) + " (" + Localization.instance.Localize(item.m_shared.m_name) + ")");
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (--item.m_stack <= 0) m_inventory.RemoveItem(item);
        }
        else item.m_equipped = !item.m_equipped;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        string line = type + ": " + msg + (amount > 1 ? " x" + amount : "");
        m_messages.Add(line);
        if (m_messages.Count > 20) m_messages.RemoveAt(0);
        GameWorld.Say("Message " + line);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height) { m_name = name; m_width = width; m_height = height; }

    /// <summary>The item in a grid slot; row 0 is the hotbar. Null for an empty slot.</summary>
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridX == x && i.m_gridY == y);

    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null) return false;
        item.m_gridX = x;
        item.m_gridY = y;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material = 0, Consumable = 1, Weapon = 2, Shield = 3, Torch = 4, Tool = 5, Ammo = 6 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_weight = 1f;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_variant;
        public int m_quality = 1;
        public bool m_equipped;
        public int m_gridX, m_gridY;

        /// <summary>A new item of the same kind; the shared data stays shared, as between a prefab and its items.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability() => MaxDurabilityAt(m_quality);

        float MaxDurabilityAt(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        /// <summary>The text the game shows for an item: its description, then its numbers.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel)
        {
            var sb = new StringBuilder(item.m_shared.m_description);
            if (item.m_shared.m_maxStackSize > 1) sb.Append("\nStack: " + (crafting ? 1 : item.m_stack) + "/" + item.m_shared.m_maxStackSize);
            if (item.m_shared.m_useDurability)
            {
                float max = item.MaxDurabilityAt(qualityLevel);
                sb.Append("\nDurability: " + Mathf.RoundToInt(crafting ? max : item.m_durability) + "/" + Mathf.RoundToInt(max));
            }
            sb.Append("\nQuality: " + qualityLevel);
            sb.Append("\nWeight: " + (item.m_shared.m_weight * item.m_stack).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None = 0, Small = 1, Large = 2 }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public bool IsOpen() => m_mode == MapMode.Large;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        if (mode == m_mode) return;
        bool wasOpen = IsOpen();
        m_mode = mode;
        if (IsOpen() != wasOpen) GameWorld.Say(IsOpen() ? "Map opens" : "Map closes");
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public string m_topLeftText = "", m_centerText = "";

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center) m_centerText = text;
        else m_topLeftText = text;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RadialBase m_radialMenu;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The game's own wheel opens on the "OpenRadial" button (G) when the player can act.</summary>
    void Update()
    {
        if (m_radialMenu == null) return;
        Player player = Player.m_localPlayer;
        m_radialMenu.CanOpen = player != null && !(Minimap.instance != null && Minimap.instance.IsOpen());
        if (!m_radialMenu.Active && player != null && RadialData.SO != null
            && ZInput.GetButtonDown("OpenRadial") && player.TakeInput())
            m_radialMenu.Open(RadialData.SO.OpenConfig, null);
    }
}

public enum Emotes
{
    Wave, Sit, Challenge, Cheer, NoNoNo, ThumbsUp, Point, BlowKiss, Bow, Cower, Cry, Despair, Flex, ComeHere,
    Headbang, Kneel, Laugh, Roar, Shrug, Dance, Relax, Toast, Rest, Count
}

public static class Emote
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoEmote(Emotes emote)
    {
        Player player = Player.m_localPlayer;
        if (player == null || emote == Emotes.Count) return;
        player.m_lastEmote = emote.ToString();
        GameWorld.Say("Player emote: " + emote);
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    public Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>Replaces every known "$token" by its text; unknown tokens and other text stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }

    public void AddWord(string key, string text) => m_words[key] = text;
}

/// <summary>The game's console (global namespace, as the plugin's reflection dump expects).</summary>
public class Console : MonoBehaviour
{
    public static Console instance;
    public List<string> m_lines = new List<string>();
    public bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public bool IsVisible() => m_visible;

    public void Print(string text)
    {
        m_lines.Add(text);
        GameWorld.Say("Console: " + text);
    }
}
