namespace RadialHub.Tests;

/// <summary>
/// Links to other mods' shortcuts and KeyGate's blocking, with the ExtraSlots and OtherMod stand-ins
/// loaded. OtherMod's Hotkeys/Toggle and ExtraSlots' Hotkeys/Ammo 1 are both LeftAlt + 1, and the game
/// has its hotbar slot 1 on 1, so each of the three shows whether a sent or typed key reached it.
/// </summary>
public class ModLinkTests
{
    const string Toggle = "{\"label\":\"Toggle\",\"keys\":\"LeftAlt + 1\",\"link\":{\"mod\":\"example.othermod\",\"section\":\"Hotkeys\",\"key\":\"Toggle\"}}";
    const string Ammo = "{\"label\":\"Ammo\",\"keys\":\"LeftAlt + 1\",\"link\":{\"mod\":\"shudnal.ExtraSlots\",\"section\":\"Hotkeys\",\"key\":\"Ammo 1\"}}";

    // With the editor tile at the top, the entries' tiles follow clockwise: 1 top right, 2 right, 3 bottom right.
    static readonly string[] Tile = { "", "1130 370", "1200 540", "1130 710" };

    static Game With(string settings, params string[] entries) =>
        new Game().Settings("[General]\nEditorKey = F9\n" + settings)
            .File("RadialHub/entries.json", "{\"entries\":[" + string.Join(",", entries) + "]}");

    static string[] Pick(int tile) => new[] { "tap F", "move " + Tile[tile], "click", "wait 1" };

    static string[] Typed => new[] { "hold LeftAlt", "tap 1", "release LeftAlt", "frames 2" };

    /// <summary>Runs the steps, each after a print: part k holds the screen before step k and what step k printed.</summary>
    static string[] Run(Game game, params string[][] steps) =>
        game.Run(steps.SelectMany(s => s.Prepend("print")).ToArray()).Split("=== screen");

    [Fact]
    public void TheLinkWindowListsEveryModsKeysALinkSendsTheModsCurrentKeysAndGoneLinksFallBack()
    {
        using Game game = With("",
            "{\"label\":\"\",\"keys\":\"\"}",
            "{\"label\":\"Gone\",\"keys\":\"LeftAlt + 3\",\"link\":{\"mod\":\"example.othermod\",\"section\":\"Hotkeys\",\"key\":\"Gone\"}}",
            "{\"label\":\"None\",\"keys\":\"\",\"link\":{\"mod\":\"missing.mod\",\"section\":\"Hotkeys\",\"key\":\"X\"}}");
        string[] log = Run(game,
            new[] { "tap F9", "click 800 314", "clicktext Link to mod shortcut...", "clicktext Shortcuts" },
            new[] { "clicktext OtherMod > Toggle  (Toggles the mod.)   [LeftAlt + Alpha1]", "clicktext Save and close",
                "set Hotkeys/Toggle LeftAlt + Alpha2" },
            Pick(1), new[] { "tap F9", "clicktext Save and close" }, Pick(2), Pick(3));
        Assert.Contains("ExtraSlots > Quickslot 3  (Uses the item in slot Quick3.)   [LeftAlt + C]", log[2]);
        Assert.Contains("RadialHub > OpenKey", log[2]);
        Assert.Contains("[OtherMod] Toggle (Input)", log[3]);
        Assert.DoesNotContain("[ExtraSlots]", log[3]);
        Assert.DoesNotContain("uses hotbar", log[3]);
        // The stored keys followed the setting at the second save; the first save stored LeftAlt + Alpha1.
        Assert.Contains("\"label\": \"Toggle\",\n      \"keys\": \"LeftAlt + Alpha2\"", game.Read("RadialHub/entries.json").ReplaceLineEndings("\n"));
        Assert.Contains("[ExtraSlots] uses Ammo 3", log[5]);
        Assert.Contains("Message TopLeft: RadialHub: Entry 'None' has invalid keys \"\": no keys given", log[6]);
    }

    [Fact]
    public void KeysSentForALinkedModReachThatModAndNotTheOtherThroughInputZInputAndTheInputSystem()
    {
        using Game game = With("", Toggle, Ammo);
        string[] log = Run(game, Pick(1), Pick(2));
        foreach (string way in new[] { "Input", "ZInput", "Input System" })
        {
            Assert.Contains("[OtherMod] Toggle (" + way + ")", log[1]);
            Assert.DoesNotContain("[OtherMod] Toggle (" + way + ")", log[2]);
        }
        Assert.DoesNotContain("[ExtraSlots]", log[1]);
        Assert.Contains("[ExtraSlots] uses Ammo 1", log[2]);
    }

    [Fact]
    public void GameButtonsOnKeysSentForAModDoNotFireWhileUnlinkedEntriesReachTheGame()
    {
        using Game game = With("", Toggle, "{\"label\":\"Slot\",\"keys\":\"1\"}");
        string[] log = Run(game, Pick(1), Pick(2));
        Assert.Contains("[OtherMod] Toggle (Input)", log[1]);
        Assert.DoesNotContain("uses hotbar", log[1]);
        Assert.Contains("[Game] Player uses hotbar slot 1 (Sword)", log[2]);
    }

    [Fact]
    public void TheLinkedModsShortcutTypedOnTheKeyboardReachesTheOtherModAndTheGameButNotThatMod()
    {
        using Game game = With("", Toggle);
        string log = game.Run(Typed);
        Assert.DoesNotContain("[OtherMod]", log);
        Assert.Contains("[ExtraSlots] uses Ammo 1", log);
        Assert.Contains("[Game] Player uses hotbar slot 1 (Sword)", log);
    }

    // The preset is dropped from the presets list onto the empty entries list and lands as a group.
    [Fact]
    public void TheGeneratedExtraSlotsPresetShowsTheSlotsItemsAndSendsItsKeysToExtraSlots()
    {
        using Game game = With("");
        string[] log = Run(game,
            new[] { "tap F9" },
            new[] { "move 444 350", "press", "move 460 360", "move 850 500", "unpress", "clicktext Save and close",
                "tap F", "move " + Tile[1], "click", "frames 2", "move 1200 540" },
            new[] { "click", "wait 1" });
        Assert.Contains("ExtraSlots   (9)", log[2]);
        Assert.Contains("[0] \"Cooked meat\" sub \"10 / 50\"", log[3]);
        Assert.Contains("> [3] \"Arrows\" sub \"42 / 100\"", log[3]);
        Assert.Contains("icon Arrow, amount \"42 / 100\"", log[3]);
        // Quick3 holds an item but is not unlocked yet.
        Assert.Contains("[8] \"Quickslot 3 (empty)\"", log[3]);
        Assert.Contains("[ExtraSlots] uses Ammo 1", log[3]);
        Assert.DoesNotContain("[OtherMod]", log[3]);
        Assert.DoesNotContain("uses hotbar", log[3]);
    }

    [Fact]
    public void EachBlockingSettingOffLetsItsKeysThrough()
    {
        using Game game = With("", Toggle);
        string[] log = Run(game,
            new[] { "set Compatibility/BlockOtherModsOnWheelUse false" }.Concat(Pick(1)).ToArray(),
            new[] { "set Compatibility/BlockOtherModsOnWheelUse true", "set Compatibility/BlockGameOnWheelUse false" }.Concat(Pick(1)).ToArray(),
            new[] { "set Compatibility/BlockGameOnWheelUse true", "set Compatibility/BlockLinkedModsOnKeyboard false" }.Concat(Typed).ToArray());
        Assert.Contains("[ExtraSlots] uses Ammo 1", log[1]);
        Assert.DoesNotContain("uses hotbar", log[1]);
        Assert.Contains("[Game] Player uses hotbar slot 1", log[2]);
        Assert.DoesNotContain("[ExtraSlots]", log[2]);
        foreach (string way in new[] { "Input", "ZInput", "Input System" })
            Assert.Contains("[OtherMod] Toggle (" + way + ")", log[3]);
    }
}
