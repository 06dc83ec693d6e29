// Stand-in for a running game world (host API for the example and the tests): builds what the game
// has once a world is loaded - the input wrapper, the HUD canvas with its radial menu and info window,
// the radial data with its tile templates, the item database, a local player with items in the
// hotbar, the map, the console and a UI event system - and prints the screen as text.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.UI;

public static class GameWorld
{
    /// <summary>Every line the game printed since the world was created, oldest first, without the prefix.</summary>
    public static readonly List<string> Printed = new List<string>();
    static readonly List<UnityEngine.Object> roots = new List<UnityEngine.Object>();

    /// <summary>Prints a game event as "[Game] text".</summary>
    public static void Say(string text)
    {
        Printed.Add(text);
        System.Console.WriteLine("[Game] " + text);
    }

    /// <summary>Builds a fresh world (destroying one built before) and returns its local player.
    /// Hotbar: 1 Sword (150/200), 2 Cooked meat 20/50, 3 empty, 4 Torch (25/50), 5 Wood 35/50,
    /// 6 empty, 7 Arrows 80/100, 8 Hammer (100/100).</summary>
    public static Player Create()
    {
        Destroy();
        Printed.Clear();
        ZInput.Initialize();
        Localization.instance = new Localization();
        AddWords();

        GameObject prefabs = Root("Prefabs");
        prefabs.SetActive(false);
        ObjectDB db = Root("ObjectDB").AddComponent<ObjectDB>();
        var items = new[]
        {
            Item(prefabs, "Sword", ItemDrop.ItemData.ItemType.Weapon, 1, 200f, 1.5f),
            Item(prefabs, "CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 50, 0f, 0.1f),
            Item(prefabs, "Torch", ItemDrop.ItemData.ItemType.Torch, 1, 50f, 1f),
            Item(prefabs, "Wood", ItemDrop.ItemData.ItemType.Material, 50, 0f, 2f),
            Item(prefabs, "Arrow", ItemDrop.ItemData.ItemType.Ammo, 100, 0f, 0.1f),
            Item(prefabs, "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 100f, 2f),
            Item(prefabs, "Shield", ItemDrop.ItemData.ItemType.Shield, 1, 150f, 4f),
        };
        db.m_items.AddRange(items.Select(i => i.gameObject));

        RadialData data = BuildRadialData(prefabs);
        GameObject init = Root("RadialDataInitializer");
        init.SetActive(false);
        init.AddComponent<RadialDataInitializer>()._dataObject = data;
        init.SetActive(true);

        BuildHud();
        Root("Minimap").AddComponent<Minimap>();
        Root("Console").AddComponent<Console>();
        GameObject events = Root("EventSystem");
        events.AddComponent<EventSystem>();
        events.AddComponent<StandaloneInputModule>();

        Player player = Root("Player").AddComponent<Player>();
        Inventory inv = player.GetInventory();
        inv.AddItem(Stack(db, "Sword", 1, 150f), 0, 0);
        inv.AddItem(Stack(db, "CookedMeat", 20, 0f), 1, 0);
        inv.AddItem(Stack(db, "Torch", 1, 25f), 3, 0);
        inv.AddItem(Stack(db, "Wood", 35, 0f), 4, 0);
        inv.AddItem(Stack(db, "Arrow", 80, 0f), 6, 0);
        inv.AddItem(Stack(db, "Hammer", 1, 100f), 7, 0);
        inv.AddItem(Stack(db, "Shield", 1, 150f), 0, 1);
        return player;
    }

    /// <summary>Destroys the world's objects; the game's statics go back to null.</summary>
    public static void Destroy()
    {
        foreach (UnityEngine.Object o in roots) if (o != null) UnityEngine.Object.Destroy(o);
        roots.Clear();
        RadialData.SO = null;
        ZInput.instance = null;
    }

    /// <summary>The screen as text: the game's wheel (see RadialBase.Describe), the map and the last messages.</summary>
    public static string ScreenText()
    {
        var lines = RadialBase.Describe();
        lines.Add("Map: " + (Minimap.instance != null && Minimap.instance.IsOpen() ? "open" : "closed"));
        lines.Add("Cursor: " + (UnityEngine.Cursor.visible ? "shown" : "hidden") + ", " + UnityEngine.Cursor.lockState);
        EventSystem events = EventSystem.current;
        lines.Add("UI input: " + (events != null && events.GetComponents<BaseInputModule>().Any(m => m.enabled) ? "on" : "off"));
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Camera: distance {0:0.##}, look {1:0.##} {2:0.##}", p.m_cameraDistance, p.m_lookYaw, p.m_lookPitch));
            if (p.m_lastEmote != "") lines.Add("Last emote: " + p.m_lastEmote);
            foreach (string m in p.m_messages.Skip(Math.Max(0, p.m_messages.Count - 5))) lines.Add("Message " + m);
        }
        return string.Join("\n", lines);
    }

    static GameObject Root(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        roots.Add(go);
        return go;
    }

    static GameObject Child(GameObject parent, string name, float width = 100f, float height = 100f)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
        return go;
    }

    static Sprite Icon(string name, Color color)
    {
        var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++) tex.SetPixel(x, y, color);
        tex.Apply();
        Sprite s = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        return s;
    }

    static void AddWords()
    {
        Localization loc = Localization.instance;
        foreach (var (key, text) in new[]
        {
            ("item_sword", "Sword"), ("item_sword_desc", "A plain iron blade."),
            ("item_cookedmeat", "Cooked meat"), ("item_cookedmeat_desc", "Warm and filling."),
            ("item_torch", "Torch"), ("item_torch_desc", "Lights the way; it burns down as you carry it."),
            ("item_wood", "Wood"), ("item_wood_desc", "Logs for building."),
            ("item_arrow", "Arrows"), ("item_arrow_desc", "Flint-tipped arrows."),
            ("item_hammer", "Hammer"), ("item_hammer_desc", "Builds and repairs."),
            ("item_shield", "Shield"), ("item_shield_desc", "Blocks blows."),
        }) loc.AddWord(key, text);
    }

    static ItemDrop Item(GameObject parent, string name, ItemDrop.ItemData.ItemType type, int maxStack, float maxDurability, float weight)
    {
        GameObject go = Child(parent, name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        string token = "$item_" + name.ToLowerInvariant();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_description = token + "_desc";
        shared.m_icons = new[] { Icon(name, new Color(0.6f, 0.5f, 0.3f)) };
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_useDurability = maxDurability > 0f;
        shared.m_maxDurability = maxDurability;
        shared.m_weight = weight;
        drop.m_itemData.m_durability = maxDurability;
        return drop;
    }

    static ItemDrop.ItemData Stack(ObjectDB db, string name, int stack, float durability)
    {
        ItemDrop.ItemData item = db.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_durability = durability;
        return item;
    }

    /// <summary>
    /// Unity's Shader class has no public constructor and gets shaders through Shader.Find or from
    /// assets; here the tile shader is built directly from its name and a list of its property
    /// names and types.
    /// </summary>
    static readonly Shader TileShader = new Shader("Custom/RadialTile",
        ("_Color", UnityEngine.Rendering.ShaderPropertyType.Color),
        ("_HighlightColor", UnityEngine.Rendering.ShaderPropertyType.Color),
        ("_SelectedColor", UnityEngine.Rendering.ShaderPropertyType.Color),
        ("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture));

    /// <summary>A tile template: a T on an object with a "Background" and an "Icon" image.</summary>
    static T Tile<T>(GameObject parent, string name) where T : RadialMenuElement
    {
        GameObject go = Child(parent, name, 90f, 90f);
        Image background = Child(go, "Background", 90f, 90f).AddComponent<Image>();
        Image icon = Child(go, "Icon", 56f, 56f).AddComponent<Image>();
        var material = new Material(TileShader) { name = "RadialTile" };
        material.SetColor("_Color", new Color(0.12f, 0.12f, 0.12f, 1f));
        material.SetColor("_HighlightColor", new Color(0.85f, 0.65f, 0.3f, 1f));
        material.SetColor("_SelectedColor", new Color(1f, 1f, 1f, 1f));
        T tile = go.AddComponent<T>();
        tile.m_background = background;
        tile.m_icon = icon;
        tile.m_backgroundMaterial = material;
        background.material = material;
        return tile;
    }

    static RadialData BuildRadialData(GameObject prefabs)
    {
        var data = ScriptableObject.CreateInstance<RadialData>();
        data.name = "RadialData";
        roots.Add(data);
        foreach (Emotes e in Enum.GetValues(typeof(Emotes)))
            if (e != Emotes.Count)
                data.EmoteMappings.Add(new RadialData.EmoteMapping { Emote = e, Sprite = Icon("emote_" + e.ToString().ToLowerInvariant(), new Color(0.9f, 0.8f, 0.5f)) });
        data.BackIcon = Icon("radial_back", Color.white);
        data.EmoteElement = Tile<RadialMenuElement>(prefabs, "EmoteElement");
        data.GroupElement = Tile<RadialGroupElement>(prefabs, "GroupElement");

        RadialItemElement itemTile = Tile<RadialItemElement>(prefabs, "ItemElement");
        GameObject item = Child(itemTile.gameObject, "Item", 80f, 80f);
        itemTile.m_itemIcon = Child(item, "icon", 56f, 56f).AddComponent<Image>();
        itemTile.m_amount = Child(item, "amount", 80f, 20f).AddComponent<Text>();
        GameObject durability = Child(item, "durability", 60f, 6f);
        itemTile.m_durability = durability.AddComponent<GuiBar>();
        itemTile.m_durability.m_bar = (RectTransform)Child(durability, "bar", 60f, 6f).transform;
        data.ItemElement = itemTile;

        data.MainGroupConfig = ScriptableObject.CreateInstance<ValheimRadialConfig>();
        data.MainGroupConfig.name = "MainGroupConfig";
        data.MainGroupConfig.m_title = "More emotes";
        data.MainGroupConfig.m_emotes.AddRange(new[] { Emotes.Point, Emotes.Bow, Emotes.Laugh, Emotes.Dance, Emotes.Shrug, Emotes.Flex });
        data.OpenConfig = ScriptableObject.CreateInstance<ValheimRadialConfig>();
        data.OpenConfig.name = "OpenConfig";
        data.OpenConfig.m_title = "Emotes";
        data.OpenConfig.m_emotes.AddRange(new[] { Emotes.Wave, Emotes.Sit, Emotes.Cheer, Emotes.ThumbsUp });
        data.OpenConfig.m_group = data.MainGroupConfig;
        roots.Add(data.MainGroupConfig);
        roots.Add(data.OpenConfig);
        return data;
    }

    static void BuildHud()
    {
        GameObject hudObject = Root("Hud");
        hudObject.AddComponent<Canvas>();
        Hud hud = hudObject.AddComponent<Hud>();
        hudObject.AddComponent<MessageHud>();

        GameObject radialObject = Child(hudObject, "RadialMenu", 500f, 500f);
        RadialBase radial = radialObject.AddComponent<RadialBase>();
        radial.m_elementRoot = (RectTransform)Child(radialObject, "Elements", 500f, 500f).transform;
        radial.m_elementRoot.gameObject.SetActive(false);
        radial.m_centerText = Child(radialObject, "Center", 160f, 40f).AddComponent<Text>();

        GameObject infoObject = Child(radialObject, "InventoryInfo", 320f, 500f);
        infoObject.SetActive(false);
        RadialInventoryInfo info = infoObject.AddComponent<RadialInventoryInfo>();
        info.m_statsText = Child(infoObject, "Stats", 300f, 30f).AddComponent<Text>();
        GameObject tooltip = Child(infoObject, "Tooltip", 300f, 80f);
        tooltip.SetActive(false);
        info.m_itemTooltip = (RectTransform)tooltip.transform;
        info.m_itemTitleText = Child(tooltip, "Title", 280f, 30f).AddComponent<Text>();
        info.m_itemTitleText.fontSize = 18;
        info.m_itemTooltipText = Child(tooltip, "Text", 280f, 60f).AddComponent<Text>();
        hud.m_radialMenu = radial;
    }
}
