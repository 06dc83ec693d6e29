/*
 * Drives the plugin's main wheel inside the game's radial menu with scripted input and checks the
 * printed screens and the game's log lines. Each test builds a Game from optional settings text
 * and an entries.json, then runs a list of steps. Most tests split the output on "=== screen":
 * part 0 holds what came before the first print, and part k what came from the k-th print on. At
 * points the pointer at a tile by its index and the tile count. Timeline reduces a log to the
 * order of prints, closes of the game's wheel and reads of the sent keys, which the timing tests
 * compare as one string.
 */
using System.Globalization;
using static RadialHub.Tests.BuiltInWheelTests;

namespace RadialHub.Tests;

/// <summary>The main wheel inside the game's own radial menu (UseNativeWheel, the default), run on the game stand-in.</summary>
public class NativeWheelTests
{
    // With the edit tile and the default 8 slots: 0 edit, 1 Sit, 2 Jump, 3 Wave, 4 Meat, 5 Tools, 6 Other, 7 Bad.
    const string Entries = "{ \"entries\": [ {\"label\":\"Sit\",\"keys\":\"X\"}, {\"label\":\"Jump\",\"keys\":\"Space\"}, " +
        "{\"label\":\"Wave\",\"icon\":\"emote:Wave\"}, {\"label\":\"Meat\",\"icon\":\"hotbar:2\",\"keys\":\"2\"}, " +
        "{\"label\":\"Tools\",\"children\":[{\"label\":\"Map\",\"keys\":\"M\"},{\"label\":\"Torch\",\"icon\":\"hotbar:4\",\"keys\":\"4\"}]}, " +
        "{\"label\":\"Other\",\"keys\":\"LeftAlt + 1\"}, {\"label\":\"Bad\",\"keys\":\"Nope + 1\"} ] }";

    /// <summary>
    /// The line the other mod logs when it reads LeftAlt + 1 through legacy Input. The Other entry
    /// sends those keys, so this line marks when a send landed.
    /// </summary>
    const string Sent = "[OtherMod] Toggle (Input)";

    /// <summary>
    /// With no settings text, every setting keeps its default. The entries default to the Entries
    /// layout, whose tile indexes the At calls below rely on.
    /// </summary>
    static Game Native(string settings = "", string entries = Entries) =>
        new Game().Settings(settings).File("RadialHub/entries.json", entries);

    /// <summary>Points at tile i of n: tile 0 is at the top, the others follow clockwise.</summary>
    static string At(int i, int n)
    {
        // The angle grows clockwise from the top by one nth of a turn per tile; for At(6, 8), a =
        // 6 * 2π / 8 = 3π/2.
        double a = i * 2 * Math.PI / n;
        // Screen y grows downward, so the cosine is subtracted, putting the point 300 px from
        // (960, 540). At(6, 8) has sin = -1 and cos = 0, giving "move 660 540". {0:0} rounds to
        // whole pixels, and the invariant culture keeps the text independent of the machine's
        // culture.
        return string.Format(CultureInfo.InvariantCulture, "move {0:0} {1:0}", 960 + 300 * Math.Sin(a), 540 - 300 * Math.Cos(a));
    }

    /// <summary>The order of screen prints, closes of the game's wheel and the other mod's reads of the sent keys.</summary>
    static string Timeline(string log) => string.Join(" ", log.Split('\n').Select(l => l.TrimEnd('\r'))
        .Select(l => l.StartsWith("=== screen") ? "screen" : l == "[Game] Radial menu closed" ? "closed" : l == Sent ? "sent" : null)
        .Where(t => t != null));

    [Fact]
    public void OpenKeyShowsTheEditTileTheEntriesAndBlanksUpToSlotsAndEveryEntryPastSlots()
    {
        using Game game = Native(entries: "{\"entries\":[{\"label\":\"A\",\"keys\":\"X\"},{\"label\":\"B\",\"keys\":\"X\"},{\"label\":\"C\",\"keys\":\"X\"}]}");
        // Escape and the half-second wait let the wheel close before the settings change, so the
        // second open shows the new values.
        string[] s = game.Run("tap F", "print", "tap Escape", "wait 0.5",
            "set Appearance/Slots 2", "set General/ShowEditorTile false", "tap F", "print").Split("=== screen");
        Assert.Contains("8 tiles", s[1]);
        Assert.Contains("[0] \"Edit wheel\"", s[1]);
        Assert.Contains("[1] \"A\"", s[1]);
        Assert.Contains("[3] \"C\"", s[1]);
        // The default 8 slots, less the edit tile and entries A, B and C, leave 4 blank tiles.
        Assert.Equal(4, Count(s[1], " blank"));
        // Slots is 2 but there are three entries and no edit tile: every entry past Slots still
        // gets a tile, giving 3, and no blank is added.
        Assert.Contains("3 tiles", s[2]);
        Assert.Contains("[0] \"A\"", s[2]);
        Assert.DoesNotContain("Edit wheel", s[2]);
    }

    // The keys go SendDelayFrames frames after the close: picked with the wheel shut at once
    // (InstantClose), they are read 4 frames later with 3 delay frames.
    [Fact]
    public void PickedKeysGoAfterTheCloseAndItsDelayFramesAndInstantCloseSkipsTheAnimation()
    {
        using Game game = Native("[General]\nWaitForPlayerInput = false\nSendDelayFrames = 3\n");
        // At(6, 8) hovers Other. The first pick closes with the animation. After InstantClose is
        // set, the second pick closes before its print, and its keys land between the third and
        // fourth prints.
        string log = game.Run("tap F", At(6, 8), "click", "print", "wait 0.5", "set General/InstantClose true",
            "tap F", At(6, 8), "click", "print", "frames 2", "print", "frames 2", "print");
        string[] s = log.Split("=== screen");
        Assert.Contains("Radial menu: closing", s[1]);
        Assert.Contains("Radial menu: closed", s[2]);
        // Token by token: the first print, the animated close and its send, then the instant
        // close, the print right after it, the print two frames on, the send and the last print.
        Assert.Equal("screen closed sent closed screen screen sent screen", Timeline(log));
    }

    [Fact]
    public void EarlyEntriesAndSendDuringCloseAnimationSendWhileClosingAfterSendDelaySeconds()
    {
        using Game game = Native("[General]\nSendDelaySeconds = 0.1\n", "{\"entries\":[{\"label\":\"Early\",\"keys\":\"LeftAlt + 1\",\"early\":true}," +
            "{\"label\":\"Plain\",\"keys\":\"LeftAlt + 1\"},{\"label\":\"Late\",\"keys\":\"LeftAlt + 1\",\"early\":false}]}");
        // Tiles 1, 2 and 3 are Early, Plain and Late. The print three frames after Early's click
        // comes before Early's send. Each later pick gets a full second to send and close.
        string log = game.Run("tap F", At(1, 8), "click", "frames 3", "print", "wait 1",
            "set General/SendDuringCloseAnimation true", "tap F", At(2, 8), "click", "wait 1", "tap F", At(3, 8), "click", "wait 1");
        // Early waits 0.1 s (after the print), then goes before the close; so does Plain with the
        // setting on; Late keeps to the close.
        Assert.Equal("screen sent closed sent closed closed sent", Timeline(log));
    }

    // The game ignores input for InteractionDelay after its wheel closes, and while the map is open.
    [Fact]
    public void WaitForPlayerInputHoldsTheKeysUntilThePlayerActsForThreeSecondsAtMost()
    {
        using Game game = Native();
        // The first Sit is picked with the wait on and the second with it off. The last pick,
        // Other, comes after tap M opens the map. The print at 2.5 s falls before the three-second
        // limit, and the one-second wait after it goes past it.
        string log = game.Run("tap F", At(1, 8), "click", "wait 1",
            "set General/WaitForPlayerInput false", "tap F", At(1, 8), "click", "wait 1",
            "set General/WaitForPlayerInput true", "tap M", "tap F", At(6, 8), "click", "wait 2.5", "print", "wait 1");
        // Only one of the two Sit picks makes the player sit during the whole run.
        Assert.Equal(1, Count(log, "[Game] Player sits"));
        string[] s = log.Split("=== screen");
        // Nothing is sent before the print at 2.5 s; the send shows up in the part after it, once
        // the three-second limit has passed.
        Assert.DoesNotContain(Sent, s[0]);
        Assert.Contains(Sent, s[1]);
    }

    [Fact]
    public void ToggleStaysOpenUntilTheKeyAgainAndTheGamesReleaseToUseUsesTheHoveredTile()
    {
        using Game game = Native();
        // A tap opens the wheel, and it stays open through 30 frames until the next tap closes it.
        string log = game.Run("tap F", "frames 30", "print", "tap F", "wait 0.5", "print",
            // A hold past the game's HoldCloseDelay without its setting closes and uses nothing.
            "hold F", At(1, 8), "wait 0.5", "release F", "wait 1",
            "radialdata EnableReleaseToUseMode true", "hold F", "frames 3", "release F", "print",
            "tap F", "wait 0.5", "hold F", "wait 0.5", "release F", "wait 1");
        string[] s = log.Split("=== screen");
        Assert.Contains("Radial menu: open", s[1]);
        Assert.Contains("Radial menu: closed", s[2]);
        // Part 3 starts at the print after a three-frame hold with the game's release-to-use on,
        // and that short hold leaves the wheel open. The later half-second hold, still over Sit
        // from At(1, 8), uses Sit on release, which is the run's only sit.
        Assert.Contains("Radial menu: open", s[3]);
        Assert.Equal(1, Count(log, "[Game] Player sits"));
        Assert.Contains("[Game] Player sits", s[3]);
    }

    [Fact]
    public void AWheelsOwnReleaseToUseUsesTheHoveredTileOnReleaseAndClosesOverNothing()
    {
        using Game game = Native().File("RadialHub/Build.json",
            "{\"openKey\":\"V\",\"closeMode\":1,\"entries\":[{\"label\":\"Jump\",\"keys\":\"Space\"},{\"label\":\"Sit\",\"keys\":\"X\"}]}");
        // The first hold is released with the pointer at the centre, 960 540, over no tile, and
        // the wheel closes. The second is released over At(2, 8), which is Sit in this wheel, so
        // Jump is never used.
        string log = game.Run("hold V", "move 960 540", "release V", "wait 1", "print", "hold V", At(2, 8), "release V", "wait 1");
        Assert.Contains("Radial menu: closed", log.Split("=== screen")[1]);
        Assert.Equal(1, Count(log, "[Game] Player sits"));
        Assert.DoesNotContain("Player jumps", log);
    }

    [Fact]
    public void HoldOpenHoldsAClickedEntrysKeysUntilTheClickIsLetGoAndReleasingTheKeyUsesTheHoveredTile()
    {
        using Game game = Native("[General]\nCloseMode = HoldOpen\n");
        // The mouse button goes down over Other and stays down for 10 frames, so the keys are sent
        // but not released before the first print. Letting the button go releases them while the
        // wheel stays open. Releasing F over Sit then uses it.
        string[] s = game.Run("hold F", At(6, 8), "press", "frames 10", "print", "unpress", "frames 3", "print",
            At(1, 8), "release F", "wait 1", "print").Split("=== screen");
        Assert.Contains(Sent, s[0]);
        Assert.DoesNotContain("Toggle released", s[0]);
        Assert.Contains("Radial menu: open", s[1]);
        Assert.Contains("[OtherMod] Toggle released (Input)", s[1]);
        Assert.Contains("Radial menu: open", s[2]);
        Assert.Contains("[Game] Player sits", s[2]);
    }

    [Fact]
    public void GroupTileOpensItsEntriesWithABackTileTheNextOpenStartsAtTheTopAndGroupStyleShowsOnlyEntries()
    {
        using Game game = Native().File("RadialHub/Build.json",
            "{\"openKey\":\"V\",\"groupStyle\":true,\"entries\":[{\"label\":\"Jump\",\"keys\":\"Space\"},{\"label\":\"Sit\",\"keys\":\"X\"}]}");
        // At(5, 8) clicks Tools; inside the group there are 3 tiles, so At(2, 3) reaches Back.
        // Opening Tools again, then Escape and a fresh open, shows the main wheel's 8 tiles rather
        // than the group. V then opens the Build wheel, where groupStyle gives 3 tiles for its two
        // entries, Sit at index 2, and no blanks.
        string[] s = game.Run("tap F", At(5, 8), "click", "print", At(2, 3), "click", "print", At(5, 8), "click",
            "tap Escape", "wait 0.5", "tap F", "print", "tap Escape", "wait 0.5", "tap V", "print").Split("=== screen");
        Assert.Contains("3 tiles, back configs 1", s[1]);
        Assert.Contains("[0] \"Map\"", s[1]);
        Assert.Contains("[2] \"Back\"", s[1]);
        Assert.Contains("8 tiles, back configs 0", s[2]);
        Assert.Contains("8 tiles, back configs 0", s[3]);
        Assert.Contains("3 tiles", s[4]);
        Assert.Contains("[2] \"Sit\"", s[4]);
        Assert.DoesNotContain(" blank", s[4]);
    }

    [Fact]
    public void EmoteEntryPlaysTheEmote()
    {
        using Game game = Native();
        // At(3, 8) hovers Wave. The print before the click shows its tile with the emote icon, and
        // the click plays the emote.
        string log = game.Run("tap F", At(3, 8), "print", "click", "wait 1", "print");
        Assert.Contains("[3] \"Wave\" sub \"\" icon emote_wave", log);
        Assert.Contains("[Game] Player emote: Wave", log);
        Assert.Contains("Last emote: Wave", log);
    }

    // An equipped torch burns down a point a second: the tile follows it while the wheel is open.
    [Fact]
    public void HotbarTilesShowTheSlotsItemAmountAndDurabilityScaledAndFollowChanges()
    {
        using Game game = Native("[Appearance]\nPreset = RadialHub\nHotbarIconScale = 2\n", "{\"entries\":[{\"label\":\"Torch\",\"icon\":\"hotbar:4\"}," +
            "{\"label\":\"Slot 3\",\"icon\":\"hotbar:3\"},{\"label\":\"Meat\",\"icon\":\"hotbar:2\"}]}");
        // Tapping 4 equips the torch in hotbar slot 4 before the wheel opens. The three-second
        // wait lets its durability drop from 0.49 to 0.43 on the still-open wheel.
        string[] s = game.Run("tap 4", "wait 0.5", "tap F", "print", "wait 3", "print").Split("=== screen");
        // Hotbar tiles hide their own icon and draw the item instead, scaled by HotbarIconScale 2.
        // An empty slot gets "(empty)" after its label, and Meat takes the item's name and stack
        // amount.
        Assert.Contains("[1] \"Torch\" sub \"\" icon hidden", s[1]);
        Assert.Contains("item RadialHubItem x2.00: icon Torch, amount \"\", durability 0.49", s[1]);
        Assert.Contains("[2] \"Slot 3 (empty)\"", s[1]);
        Assert.Contains("item RadialHubItem: hidden", s[1]);
        Assert.Contains("[3] \"Cooked meat\" sub \"20 / 50\"", s[1]);
        Assert.Contains("icon CookedMeat, amount \"20 / 50\", durability hidden", s[1]);
        Assert.Contains("icon Torch, amount \"\", durability 0.43", s[2]);
    }

    [Fact]
    public void LastUsedTileFollowsShowLastUsedTileOnMainAndShowLastUsedElsewhereAndRepeatsTheEntry()
    {
        using Game game = Native("[Appearance]\nShowLastUsedTile = true\n").File("RadialHub/Build.json",
            "{\"openKey\":\"V\",\"entries\":[{\"label\":\"Jump\",\"keys\":\"Space\"}]}");
        // With ShowLastUsedTile on, the eight default slots plus the last-used tile make 9, hence
        // At(i, 9). The first open shows tile 8 blank. After Sit is picked, tile 8 reads "Last
        // used: Sit", and clicking it sits again, for 2 sits. Build sets no showLastUsed and gets
        // no such tile.
        string log = game.Run("tap F", "print", "tap Escape", "wait 0.5", "tap F", At(1, 9), "click", "wait 1",
            "tap F", "print", At(8, 9), "click", "wait 1", "tap V", "print");
        string[] s = log.Split("=== screen");
        Assert.Contains("[8] \"\" sub \"\" icon hidden", s[1]);
        Assert.Contains("[8] \"Last used: Sit\"", s[2]);
        Assert.Equal(2, Count(log, "[Game] Player sits"));
        Assert.DoesNotContain("Last used", s[3]);
    }

    [Fact]
    public void InfoWindowDescribesTheHoveredTileItsModAndKeys()
    {
        using Game game = Native(entries: "{\"entries\":[{\"label\":\"Toggle\",\"description\":\"Turns the other mod on or off.\"," +
            "\"keys\":\"LeftAlt + 1\",\"link\":{\"mod\":\"example.othermod\",\"section\":\"Hotkeys\",\"key\":\"Toggle\"}}]}");
        // At(1, 8) hovers the linked Toggle entry and At(0, 8) the edit tile. The info window
        // shows the description, the linked mod's name and the keys in normalized form, Alpha1 for
        // 1. Turning ShowInfoWindow off removes the window from the next open.
        string[] s = game.Run("tap F", At(1, 8), "print", At(0, 8), "print", "tap Escape", "wait 0.5",
            "set Appearance/ShowInfoWindow false", "tap F", "print").Split("=== screen");
        Assert.Contains("tooltip (height 80.00): \"Toggle\" / \"Turns the other mod on or off. |  | Mod: <color=orange>OtherMod</color> | "
            + "Keys: <color=orange>LeftAlt + Alpha1</color>\"", s[1]);
        Assert.Contains("\"Edit wheel\" / \"Opens the RadialHub editor for the wheel 'Main'.\"", s[2]);
        Assert.DoesNotContain("Info window", s[3]);
    }

    [Fact]
    public void WheelScaleIsRestoredAfterTheCloseAndCustomColorTintsTilesWithItsAlpha()
    {
        using Game game = Native("[Appearance]\nPreset = Default\nWheelScale = 1.5\nIconScale = 2\nUseCustomColor = true\nWheelColor = 3366CC80\n");
        // WheelColor 3366CC80 reads as RGBA hex: 0x33, 0x66 and 0xCC over 255 give 0.20, 0.40 and
        // 0.80, and 0x80 gives about 0.50, the hovered tile's alpha. Unselected tiles show half of
        // that, 0.25. IconScale 2 shows as x2.00, and WheelScale 1.5 applies only while the wheel
        // is open.
        string[] s = game.Run("tap F", At(1, 8), "print", "tap Escape", "wait 0.5", "print").Split("=== screen");
        Assert.Contains("scale 1.50", s[1]);
        Assert.Contains("[2] \"Jump\" sub \"\" icon unnamed 64x64 x2.00 bg alpha 0.25 rgb(0.20, 0.40, 0.80) Unselected", s[1]);
        // The hovered tile takes the warmer shade of the colour.
        Assert.Contains("[1] \"Sit\" sub \"\" icon unnamed 64x64 x2.00 bg alpha 0.50 rgb(0.56, 0.54, 0.52) Activated", s[1]);
        Assert.Contains("Radial menu: closed, scale 1.00", s[2]);
    }

    [Fact]
    public void EditTileOpensTheEditorOnceTheWheelHasClosed()
    {
        using Game game = Native();
        // At(0, 8) is the edit tile. The editor is absent while the wheel is still closing and
        // appears once the half-second wait has let it close.
        string[] s = game.Run("tap F", At(0, 8), "click", "print", "wait 0.5", "print").Split("=== screen");
        Assert.Contains("Radial menu: closing", s[1]);
        Assert.DoesNotContain("Label \"RadialHub editor\"", s[1]);
        Assert.Contains("Label \"RadialHub editor\"", s[2]);
    }

    // Sent twice, so a combination left half pressed in the Input System would miss the second time.
    [Fact]
    public void SentCombinationsReachLegacyInputAndInputSystemReadersWhole()
    {
        using Game game = Native();
        // Other is picked twice, and each pick must reach the legacy reader, the Input System
        // reader and the game's hotbar slot 1 once.
        string log = game.Run("tap F", At(6, 8), "click", "wait 1", "tap F", At(6, 8), "click", "wait 1");
        Assert.Equal(2, Count(log, Sent + "\n"));
        Assert.Equal(2, Count(log, "[OtherMod] Toggle (Input System)"));
        Assert.Equal(2, Count(log, "[Game] Player uses hotbar slot 1 (Sword)"));
    }

    [Fact]
    public void UnparsableKeysWarnAndSendNothingAndWithoutPlayerOrHudTheBuiltInWheelOpens()
    {
        using Game game = Native();
        // At(7, 8) picks Bad, whose key text fails to parse, so a warning shows and no keys go
        // out. Destroying the player, and later the Hud, makes the next open fall back to the
        // built-in wheel, with a log line naming the cause.
        string log = game.Run("tap F", At(7, 8), "click", "wait 1", "destroy Player", "tap F", "print", "tap Escape",
            "destroy Hud", "tap F", "print");
        Assert.Contains("[Game] Message TopLeft: RadialHub: Entry 'Bad' has invalid keys \"Nope + 1\": unknown key 'Nope'", log);
        Assert.DoesNotContain("uses hotbar", log);
        string[] s = log.Split("=== screen");
        Assert.Contains("localPlayer=False. Falling back to the built-in wheel.", s[0]);
        Assert.Contains("Label \"Sit\"", s[1]);
        Assert.Contains("Radial menu: closed", s[1]);
        Assert.Contains("Native wheel: Hud.m_radialMenu is null", s[1]);
        Assert.Contains("Label \"Sit\"", s[2]);
    }
}
