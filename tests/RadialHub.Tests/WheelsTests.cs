/*
 * Calls the plugin's wheel storage, key parsing and icon loading directly, inside the one plugin
 * start the collection shares. Checks the files they leave under its config folder. Since that
 * start and the Wheels state are shared, each test that writes wheel files deletes them in finally
 * and calls LoadAll again. Png builds a header-only PNG so the icon loader has an image whose size
 * it can read.
 */
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace RadialHub.Tests;

/// <summary>The wheel files and the rules of a wheel's keys and close mode.</summary>
[Collection("plugin")]
public class WheelsTests
{
    readonly PluginStart plugin;
    public WheelsTests(PluginStart plugin) { this.plugin = plugin; }

    [Fact]
    public void WrittenWheelsLoadBackTheSame()
    {
        // Main is the shared loaded instance, changed in place; the finally block deletes its file
        // and reloads.
        Wheel main = Wheels.Main;
        main.entries = new List<Entry>
        {
            new Entry { label = "Map", icon = "res:map.png", keys = "LeftControl + M", early = true,
                link = new EntryLink { mod = "some.mod", section = "Hotkeys", key = "Map" } },
            new Entry { label = "Tools", children = new List<Entry> { new Entry { label = "Axe", keys = "1" } } },
            new Entry { label = "Empty group", children = new List<Entry>() },
        };
        // order 1 places Build after Main in Wheels.All. The entries initializer adds to the list
        // the Wheel already holds.
        var build = new Wheel { name = "Build", icon = "hammer.png", openKey = "LeftAlt + G", groupStyle = true,
            showLastUsed = true, closeMode = CloseMode.HoldOpen, order = 1, entries = { new Entry { label = "Sit", keys = "X" } } };
        try
        {
            // Build is written twice, and the second write leaves a .bak beside its file. Write
            // puts failure text in error, which serves as the assert message.
            Assert.True(Wheels.Write(main, out string error), error);
            Assert.True(Wheels.Write(build, out error), error);
            Assert.True(Wheels.Write(build, out error), error);
            // Write sets path. Main's file is entries.json, and another wheel's is its name plus
            // .json, both in the config RadialHub folder.
            Assert.Equal(Path.Combine(plugin.HubDir, "entries.json"), main.path);
            Assert.Equal(Path.Combine(plugin.HubDir, "Build.json"), build.path);
            Assert.True(File.Exists(build.path + ".bak"));

            Wheels.LoadAll();
            List<Wheel> all = Wheels.All.ToList();
            Assert.Equal(new[] { "Main", "Build" }, all.Select(w => w.name));
            Assert.True(all[0].isMain);
            // Comparing the JSON of the written and the loaded wheels checks every serialized
            // field at once.
            Assert.Equal(JsonConvert.SerializeObject(main), JsonConvert.SerializeObject(all[0]));
            Assert.Equal(JsonConvert.SerializeObject(build), JsonConvert.SerializeObject(all[1]));
            Assert.Equal(build.path, all[1].path);
            // An empty children list still makes a group; an entry with no children list does not.
            Assert.True(all[0].entries[2].IsGroup());
            Assert.False(all[0].entries[0].IsGroup());

            // Once the file is gone, a reload leaves only Main.
            Wheels.DeleteFile(build.path);
            Assert.False(File.Exists(build.path));
            Wheels.LoadAll();
            Assert.Single(Wheels.All);
        }
        finally
        {
            // Deleting both files and reloading puts Wheels back for the other tests in the shared
            // collection.
            Wheels.DeleteFile(Path.Combine(plugin.HubDir, "entries.json"));
            Wheels.DeleteFile(Path.Combine(plugin.HubDir, "Build.json"));
            Wheels.LoadAll();
        }
    }

    [Fact]
    public void UnreadableFilesAreSkippedAndWrongEmotesWarned()
    {
        string broken = Path.Combine(plugin.HubDir, "Broken.json"), emotes = Path.Combine(plugin.HubDir, "Emotes.json");
        // Broken.json is not JSON and is skipped with a log line. Emotes.json still loads, with a
        // warning for its unknown emote name.
        File.WriteAllText(broken, "{ not json");
        File.WriteAllText(emotes, "{ \"order\": 2, \"entries\": [ { \"label\": \"Dance\", \"icon\": \"emote:Dnace\" } ] }");
        try
        {
            Wheels.LoadAll();
            Assert.Equal(new[] { "Main", "Emotes" }, Wheels.All.Select(w => w.name));
            // The logger's handler adds to Log under this same lock.
            lock (plugin.Log)
            {
                Assert.Contains(plugin.Log, l => l.Contains("Broken.json") && l.Contains("skipped"));
                Assert.Contains(plugin.Log, l => l.Contains("unknown emote 'Dnace'"));
            }
        }
        finally
        {
            File.Delete(broken);
            File.Delete(emotes);
            Wheels.LoadAll();
        }
    }

    [Fact]
    public void OpenKeysComeFromTheSettingForMainAndFromTheTextForOthers()
    {
        // Main's open key comes from the General/OpenKey setting, F by default, not from its
        // openKey text.
        Assert.Equal(KeyCode.F, Wheels.Main.MainKey);
        Assert.Empty(Wheels.Main.Modifiers);
        // The last part is the main key; the parts before it are modifiers, kept in the written
        // order.
        var w = new Wheel { openKey = "LeftAlt + LeftShift + G" };
        Assert.Equal(KeyCode.G, w.MainKey);
        Assert.Equal(new[] { KeyCode.LeftAlt, KeyCode.LeftShift }, w.Modifiers);
        // An unknown part, or no text at all, gives KeyCode.None.
        Assert.Equal(KeyCode.None, new Wheel { openKey = "LeftAlt + Nope" }.MainKey);
        Assert.Equal(KeyCode.None, new Wheel().MainKey);
    }

    [Fact]
    public void CloseModeIsTheWheelsOwnElseTheSettingAndAlwaysTheSettingForMain()
    {
        // The expectations below rest on the shared setting being Toggle here.
        Assert.Equal(CloseMode.Toggle, Plugin.WheelCloseMode.Value);
        // A wheel's own closeMode wins, and a wheel without one falls back to the setting. The
        // main wheel and a null wheel always use the setting.
        Assert.Equal(CloseMode.HoldOpen, Wheels.EffectiveClose(new Wheel { closeMode = CloseMode.HoldOpen }));
        Assert.Equal(CloseMode.Toggle, Wheels.EffectiveClose(new Wheel()));
        Assert.Equal(CloseMode.Toggle, Wheels.EffectiveClose(new Wheel { isMain = true, closeMode = CloseMode.HoldOpen }));
        Assert.Equal(CloseMode.Toggle, Wheels.EffectiveClose(null));
    }

    [Fact]
    public void KeyTextsCompareAfterNormalizing()
    {
        // Normalize maps aliases such as ctrl and alt to key names and puts modifiers in one
        // order. The main key must stay last, so G + LeftControl differs. Text naming no key does
        // not match G, and null normalizes like empty text.
        Assert.Equal(Wheels.Normalize("LeftControl + G"), Wheels.Normalize("ctrl+g"));
        Assert.Equal(Wheels.Normalize("LeftAlt + LeftControl + G"), Wheels.Normalize("ctrl + alt + G"));
        Assert.NotEqual(Wheels.Normalize("LeftControl + G"), Wheels.Normalize("G + LeftControl"));
        Assert.NotEqual(Wheels.Normalize("G"), Wheels.Normalize("nonsense"));
        Assert.Equal(Wheels.Normalize(""), Wheels.Normalize(null));
        // KeyTextOf writes the modifiers, then the main key, joined by " + "; a shortcut on None
        // gives empty text.
        Assert.Equal("LeftControl + G", Wheels.KeyTextOf(new KeyboardShortcut(KeyCode.G, KeyCode.LeftControl)));
        Assert.Equal("", Wheels.KeyTextOf(new KeyboardShortcut(KeyCode.None)));
        Assert.True(Wheels.IsReservedName("entries"));
        Assert.True(Wheels.IsReservedName("main"));
        Assert.False(Wheels.IsReservedName("Build"));
    }

    [Fact]
    public void IconsLoadFromTheIconsFolderAndStayCachedUntilCleared()
    {
        // Icons are read from the icons folder in the config RadialHub folder; broken.png holds
        // bytes that form no image.
        string dir = Path.Combine(plugin.HubDir, "icons");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "test.png"), Png(24, 16));
        File.WriteAllBytes(Path.Combine(dir, "broken.png"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 });
        RadialMenu menu = RadialMenu.Instance;
        Sprite sprite = menu.LoadIcon("test.png");
        Assert.NotNull(sprite);
        // The texture takes its size, 24 by 16, from the PNG header.
        Assert.Equal((24, 16), (sprite.texture.width, sprite.texture.height));
        // A second load returns the cached sprite, and after ClearIconCache the file is read again
        // into a new one. An unreadable file, an empty name and a null name give null.
        Assert.Same(sprite, menu.LoadIcon("test.png"));
        menu.ClearIconCache();
        Assert.NotSame(sprite, menu.LoadIcon("test.png"));
        Assert.Null(menu.LoadIcon("broken.png"));
        Assert.Null(menu.LoadIcon(""));
        Assert.Null(menu.LoadIcon(null));
    }

    /// <summary>A PNG's signature and header chunk, which is what an image's size is read from.</summary>
    static byte[] Png(int width, int height)
    {
        // Eight signature bytes, then the IHDR chunk: its length, 13, as a four-byte big-endian
        // number, then its type.
        var b = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' };
        // PNG stores width and height big-endian. Reverse flips the little-endian bytes
        // BitConverter gives on little-endian machines.
        b.AddRange(BitConverter.GetBytes(width).Reverse());
        b.AddRange(BitConverter.GetBytes(height).Reverse());
        // Bit depth 8, colour type 6, then compression, filter and interlace 0. Four zero bytes
        // follow where the chunk's CRC goes, and no image data comes after.
        b.AddRange(new byte[] { 8, 6, 0, 0, 0, 0, 0, 0, 0 });
        return b.ToArray();
    }
}
