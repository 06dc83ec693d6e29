/*
 * Drives the in-game editor through typed clicks, keys and drags at fixed screen points, then
 * checks the printed screens and the files written under RadialHub. Screens splits the log per
 * "print", Rows and PresetRows turn a screen into the lines of the middle list and of the presets
 * list, and NameBox reads the form's name box. Drag builds a multi-line command that Run writes as
 * separate lines. Each test starts from Editor, which always binds the editor to F9.
 */
using System.Text.RegularExpressions;

namespace RadialHub.Tests;

/// <summary>The in-game editor (RadialEditor) driven through the example with typed input: the window is
/// 1316 x 760 at (302, 160), the middle list's rows are 35 px apart from y 298, the form's name box is at
/// (1366, 271) and its keys box at (1236, 471).</summary>
public class EditorTests
{
    /// <summary>
    /// Six top-level lines with Tools collapsed. Row k starts at y = 298 + 35k, so clicks at y 314,
    /// 349, 384, 419, 454 and 489 hit A, B, C, Tools, D and E.
    /// </summary>
    const string Fixture = "{\"entries\":[{\"label\":\"A\",\"keys\":\"X\"},{\"label\":\"B\",\"keys\":\"Y\"},{\"label\":\"C\",\"keys\":\"Z\"}," +
        "{\"label\":\"Tools\",\"children\":[{\"label\":\"T1\",\"keys\":\"T\"}]},{\"label\":\"D\",\"keys\":\"V\"},{\"label\":\"E\",\"keys\":\"U\"}]}";

    /// <summary>
    /// With no entries text, no entries.json is written, and the plugin starts from whatever it
    /// does without that file.
    /// </summary>
    static Game Editor(string settings = "", string entries = null)
    {
        var game = new Game().Settings("[General]\nEditorKey = F9\n" + settings);
        return entries == null ? game : game.File("RadialHub/entries.json", entries);
    }

    static string[] Screens(string log) => log.Split("=== screen");

    /// <summary>The lines of the middle list (entries or wheels), top down.</summary>
    static string Rows(string screen) =>
        string.Join(",", Regex.Matches(screen, "Draw \"([^\"]*)\" \\((669|697), ").Select(m => (m.Groups[2].Value == "697" ? ">" : "") + m.Groups[1].Value));

    /// <summary>Presses at one point, moves in two steps and lets go: commands on separate lines.</summary>
    static string Drag(int x, int fromY, int toY, int toX = -1) =>
        "move " + x + " " + fromY + "\npress\nmove " + x + " " + (fromY + toY) / 2 + "\nmove " + (toX < 0 ? x : toX) + " " + toY + "\nunpress";

    [Fact]
    public void OpensFromTheEditTileAndEditorKeyCloseAsksAgainWhenUnsavedSaveAndCloseWrites()
    {
        using Game game = Editor();
        // (960, 300) is the native wheel's edit tile at the top. An added shortcut makes Close ask
        // first (screen 2), and Discard closes it (3). A Close with nothing changed closes at once
        // (4). Save and close writes the added group (5). A new preset still needs the discard
        // confirmed (6, 7).
        string[] s = Screens(game.Run(
            "tap F", "move 960 300", "click", "wait 1", "print",
            "clicktext + Add shortcut", "clicktext Close", "print", "clicktext Discard changes?", "print",
            "tap F9", "clicktext Close", "print",
            "tap F9", "clicktext + Add group", "clicktext Save and close", "print",
            "tap F9", "clicktext + New preset", "clicktext Save and close", "print", "clicktext Discard changes?", "print"));
        Assert.Contains("Label \"RadialHub editor\"", s[1]);
        Assert.Contains("Label \"Entries of 'Main'", s[1]);
        Assert.Contains("Button \"Discard changes?\"", s[2]);
        Assert.Contains("Click again to discard them", s[2]);
        Assert.DoesNotContain("RadialHub editor", s[3]);
        Assert.DoesNotContain("RadialHub editor", s[4]);
        Assert.DoesNotContain("RadialHub editor", s[5]);
        // An unsaved preset keeps Save and close open until the discard is confirmed.
        Assert.Contains("Button \"Discard changes?\"", s[6]);
        Assert.DoesNotContain("RadialHub editor", s[7]);
        // Only the group saved by Save and close reaches the file. The discarded shortcut never
        // does.
        Assert.Contains("\"New group\"", game.Read("RadialHub/entries.json"));
        Assert.DoesNotContain("New shortcut", game.Read("RadialHub/entries.json"));
    }

    [Fact]
    public void WheelsTabAddsNamesKeysStylesIconsReordersDeletesAndSearches()
    {
        using Game game = Editor();
        // The name box and keys box are edited after Add wheel. Typing F clashes with Main's key
        // (screen 1) before Record keys sets LeftAlt + G. Drag(800, 385, 335) moves the new third
        // row, the added wheel, above Build. The fourth row's delete button at (1050, 419) needs
        // two clicks (screens 2, 3). The search "bui" leaves only Build (4).
        string[] s = Screens(game.Run(
            "tap F9", "clicktext Wheels", "clicktext + Add wheel",
            "click 1366 271", "tap LeftControl+A", "type Build", "click 1236 471", "type F", "print",
            "clicktext Record keys", "hold LeftAlt", "tap G", "release LeftAlt",
            "clicktext Choose icon...", "clicktext Game item icons", "click 576 331",
            "clicktext Group style", "clicktext Toggle", "clicktext Show",
            "clicktext + Add wheel", Drag(800, 385, 335),
            "clicktext + Add wheel", "click 1050 419", "print", "click 1050 419", "print",
            "click 860 273", "type bui", "print", "clicktext Save"));
        Assert.Contains("Label \"The wheel 'Main' uses the same key.\"", s[1]);
        Assert.Equal("Main   (F),New wheel   (no key),Build   (LeftAlt + G),New wheel (2)   (no key)", Rows(s[2]));
        // After the first click, row 3's delete button shows "?" to ask for confirmation.
        Assert.Contains("Button \"?\" (1036, 403", s[2]);
        // Main's row at y 298 never gets a delete button.
        Assert.DoesNotContain("Button \"x\" (1036, 298", s[2]);
        Assert.Equal("Main   (F),New wheel   (no key),Build   (LeftAlt + G)", Rows(s[3]));
        Assert.Equal("Build   (LeftAlt + G)", Rows(s[4]));
        string build = game.Read("RadialHub/Build.json");
        Assert.Contains("\"openKey\": \"LeftAlt + G\"", build);
        Assert.Contains("\"icon\": \"game:", build);
        Assert.Contains("\"groupStyle\": true", build);
        Assert.Contains("\"closeMode\": 0", build);
        Assert.Contains("\"showLastUsed\": true", build);
        // Order follows the list: Main first, then New wheel as 1 and Build as 2.
        Assert.Contains("\"order\": 2", build);
        Assert.Contains("\"order\": 1", game.Read("RadialHub/New wheel.json"));
        // The wheel deleted before Save never gets a file.
        Assert.False(File.Exists(Path.Combine(game.HubDir, "New wheel (2).json")));

        // Main's tile stays on the ShowLastUsedTile setting; Build, saved with it on, is switched off.
        s = Screens(game.Run("tap F9", "clicktext Wheels", "print", "click 800 368", "clicktext Hide", "clicktext Save"));
        Assert.Contains("MAIN WHEEL", s[1]);
        Assert.DoesNotContain("Last used tile", s[1]);
        Assert.Contains("\"showLastUsed\": false", game.Read("RadialHub/Build.json"));
    }

    [Fact]
    public void EntriesAreAddedWhereTheHeadingSaysEditedSelectedMovedDeletedDraggedAndSearched()
    {
        using Game game = Editor(entries: Fixture);
        // With A selected, Add group puts New group right after A and the heading points new lines
        // inside it. Add shortcut then adds Jump there, and the keys "Nope + 1" get a warning
        // under the keys box. The keys are then replaced with Space, and While closing is set,
        // which is saved as "early": true.
        string[] s = Screens(game.Run(
            "tap F9", "click 800 314", "clicktext + Add group", "print",
            "clicktext + Add shortcut", "click 1366 271", "tap LeftControl+A", "type Jump", "click 1236 471", "type Nope + 1", "print",
            "tap LeftControl+A", "type Space", "clicktext While closing",
            "clicktext Choose icon...", "clicktext Game item icons", "click 576 331", "clicktext Save"));
        Assert.Contains("new ones go inside 'New group'", s[1]);
        Assert.Equal("A,[+]  New group   (0),B,C,[+]  Tools   (1),D,E", Rows(s[1]));
        Assert.Contains("new ones go right after 'Jump'", s[2]);
        Assert.StartsWith("A,[-]  New group   (1),>Jump,B,", Rows(s[2]));
        Assert.Contains("Label \"These keys will not work yet: unknown key 'Nope'\"", s[2]);
        Assert.Matches("\"label\": \"Jump\",\\s*\"icon\": \"game:\\w+\",\\s*\"keys\": \"Space\",\\s*\"early\": true", game.Read("RadialHub/entries.json"));

        // Ctrl-click A and C into Tools; Shift-click D to E and delete them; Tools with 3 lines needs two clicks.
        using Game second = Editor(entries: Fixture);
        // The search "t" keeps Tools and T1 (screen 1). After clearing it, A (y 314) and
        // Ctrl-clicked C (y 384) are moved into Tools (2). With Tools expanded, y 489 and 524 are
        // rows 5 and 6, D and E, which are shift-selected (3) and deleted. Tools' delete button on
        // row 1 asks first, then removes it with its three lines (4, 5).
        s = Screens(second.Run(
            "tap F9", "click 860 273", "type t", "print", "tap LeftControl+A", "tap Backspace",
            "click 800 314", "hold LeftControl", "click 800 384", "release LeftControl",
            "clicktext Move selected to another group...", "clicktext Tools", "print",
            "click 800 489", "hold LeftShift", "click 800 524", "release LeftShift", "print",
            "clicktext Delete selected", "clicktext Click again to delete", "click 1050 349", "print", "click 1050 349", "print"));
        Assert.Equal("[-]  Tools   (1),>T1", Rows(s[1]));
        Assert.Equal("B,[-]  Tools   (3),>T1,>A,>C,D,E", Rows(s[2]));
        Assert.Contains("2 LINES SELECTED", s[3]);
        Assert.Equal("B,[-]  Tools   (3),>T1,>A,>C", Rows(s[4]));
        Assert.Contains("Click again to delete the group 'Tools' and its 3 entries.", s[4]);
        Assert.Equal("B", Rows(s[5]));

        // Drops: E before A, D inside Tools, A after C, then T1 onto the empty area (top level, last).
        using Game third = Editor(entries: Fixture);
        // Traced by row: E (row 5) dropped at the top edge of row 0 goes before A. D, now row 5,
        // dropped mid-row on Tools (row 4) goes inside it. A (row 1) dropped low on row 3, C, goes
        // after it. T1, shown at row 5 once Tools opens, dropped at y 700 below the list goes to
        // the top level, last.
        s = Screens(third.Run("tap F9", Drag(800, 490, 302), Drag(800, 490, 455), Drag(800, 350, 430), Drag(800, 490, 700), "print"));
        Assert.Equal("E,B,C,A,[-]  Tools   (1),>D,T1", Rows(s[1]));
    }

    /// <summary>The presets list's top-level lines, top down.</summary>
    static string PresetRows(string screen) =>
        string.Join(",", Regex.Matches(screen, "Draw \"([^\"]*)\" \\(353, ").Select(m => m.Groups[1].Value));

    [Fact]
    public void PresetsAreFilteredCreatedNamedSavedRenamedDeletedAndDraggedBothWays()
    {
        using Game game = Editor(entries: Fixture);
        string presets = Path.Combine(game.HubDir, "presets");
        // y 384 selects the built-in Hotbar, which is read-only with a disabled name box. A new
        // preset is named Mine and shown alone under the Unsaved filter (screen 2). It is linked
        // to OtherMod and saved (3), then renamed to Mine2 by typing 2 and saved again.
        string[] s = Screens(game.Run(
            "tap F9", "click 450 384", "print",
            "clicktext + New preset", "click 1366 271", "tap LeftControl+A", "type Mine", "clicktext Unsaved", "print", "clicktext All",
            "clicktext Pick installed mod...", "clicktext OtherMod  (example.othermod)", "clicktext Save presets (1)", "print",
            "wait 0.5", "click 1366 271", "type 2", "clicktext Save presets (1)"));
        // Saving under the new name leaves only Mine2.json, with no Mine.json beside it.
        Assert.Equal(new[] { "Mine2.json" }, Directory.GetFiles(presets).Select(Path.GetFileName));
        Assert.Contains("\"example.othermod\"", game.Read("RadialHub/presets/Mine2.json"));
        // The second run's screens skip its element 0, so they continue at 4. Active mods shows
        // ExtraSlots and Mine2, tied to the installed OtherMod (4). Two clicks on row 1's delete
        // button remove Mine2 (5), and searching "emo" under All leaves Emotes (6).
        s = s.Concat(Screens(game.Run("tap F9", "clicktext Active mods", "print",
            "click 556 349", "click 556 349", "print", "clicktext All", "click 460 273", "type emo", "print")).Skip(1)).ToArray();
        Assert.Contains("PRESET   (built-in preset: read-only)", s[1]);
        Assert.Matches("Draw \"Hotbar\" \\(1128, 256, 4000, 30\\)[^\\n]* disabled", s[1]);
        Assert.Equal("[+]  Emotes   (23),[+]  ExtraSlots   (9),[-]  Hotbar   (8)", PresetRows(s[1]));
        Assert.Equal("* [+]  Mine   (0)", PresetRows(s[2]));
        Assert.Contains("Saved 1 preset(s)", s[3]);
        Assert.Equal("[+]  ExtraSlots   (9),[+]  Mine2   (0)", PresetRows(s[4]));
        Assert.Equal("[+]  ExtraSlots   (9)", PresetRows(s[5]));
        Assert.Equal("[+]  Emotes   (23)", PresetRows(s[6]));
        Assert.Empty(Directory.GetFiles(presets));

        // A preset dragged onto the entries and onto a wheel is copied; a group dropped on the presets list becomes one.
        using Game second = Editor(entries: Fixture);
        // Emotes (preset row 0) dropped below the entries at (800, 700) is appended as a copy.
        // Tools (entry row 3) dropped on the presets list becomes an unsaved preset, marked "*".
        // Hotbar (preset row 2) dropped on wheel row 1, the new wheel, copies its entries into
        // that wheel's file.
        s = Screens(second.Run("tap F9", Drag(450, 314, 700, 800), Drag(800, 419, 600, 450), "print",
            "clicktext Wheels", "clicktext + Add wheel", Drag(450, 384, 349, 800), "clicktext Save"));
        Assert.Equal("A,B,C,[+]  Tools   (1),D,E,[+]  Emotes   (23)", Rows(s[1]));
        Assert.Equal("[+]  Emotes   (23),[+]  ExtraSlots   (9),[+]  Hotbar   (8),* [+]  Tools   (1)", PresetRows(s[1]));
        Assert.Contains("\"label\": \"Hotbar 8\"", second.Read("RadialHub/New wheel.json"));
    }

    [Fact]
    public void LinkWindowListsTheModsKeySettingsLinksCopiesTheKeysAndRemovesTheLink()
    {
        using Game game = Editor(entries: Fixture);
        // A is linked to RadialHub's own EditorKey, which lists its key settings (screen 1) and
        // copies in the current key, F9 (2). Removing the link keeps F9 as plain keys and brings
        // the link button back (3). B is linked to OtherMod's Toggle and saved with a link object
        // beside the copied keys.
        string[] s = Screens(game.Run(
            "tap F9", "click 800 314", "clicktext Link to mod shortcut...", "clicktext RadialHub  (pellaza.radialhub)", "print",
            "clicktext EditorKey", "print", "clicktext Remove link", "print",
            "click 800 349", "clicktext Link to mod shortcut...", "clicktext OtherMod  (example.othermod)", "clicktext Toggle", "clicktext Save"));
        Assert.Contains("Button \"DumpUiKey ", s[1]);
        Assert.Contains("Button \"EditorKey ", s[1]);
        Assert.Contains("Button \"OpenKey ", s[1]);
        Assert.Contains("Label \"Linked to RadialHub > EditorKey.  Its key now: F9.", s[2]);
        Assert.Contains("Draw \"F9\" (1128, 456", s[2]);
        Assert.Contains("Label \"Keys understood: F9\"", s[3]);
        Assert.Contains("Button \"Link to mod shortcut...\"", s[3]);
        string saved = game.Read("RadialHub/entries.json");
        Assert.Matches("\"label\": \"A\",\\s*\"keys\": \"F9\"\\s*}", saved);
        Assert.Matches("\"label\": \"B\",\\s*\"keys\": \"LeftAlt \\+ Alpha1\",\\s*\"link\": {[^}]*example.othermod", saved);
    }

    /// <summary>A PNG header of a 4 x 4 image: all the stand-in's image loader reads.</summary>
    static readonly byte[] Png = Convert.FromHexString("89504e470d0a1a0a0000000d4948445200000004000000040806000000a9f19e7e0000000049454e44ae426082");

    // The picker's first icon covers (576, 360), its search box at (1212, 259).
    [Fact]
    public void IconPickerListsTheFolderThePresetIconsAndGameItemsSearchesRescansAndSetsTheIcon()
    {
        using Game game = Editor(entries: Fixture);
        // Only the .png and the upper-case .JPG count as icons: the .txt is left out, giving "My
        // icons (2)".
        Directory.CreateDirectory(Path.Combine(game.HubDir, "icons"));
        File.WriteAllBytes(Path.Combine(game.HubDir, "icons", "star.png"), Png);
        File.WriteAllBytes(Path.Combine(game.HubDir, "icons", "moon.JPG"), new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0, 17, 8, 0, 4, 0, 4, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
        File.WriteAllText(Path.Combine(game.HubDir, "icons", "notes.txt"), "");
        // The plugin's own resources folder supplies the one "Preset icons" entry, saved with the
        // "res:" prefix.
        string res = Path.Combine(game.Dir, "BepInEx", "plugins", "RadialHub", "resources", "icons");
        Directory.CreateDirectory(res);
        File.WriteAllBytes(Path.Combine(res, "gear.png"), Png);
        // A gets the first match for "sta" (screen 2), saved as star.png. B gets gear.png from
        // Preset icons after a rescan (3). C searches the game item icons (seven listed, 4) for
        // "arr" and gets game:Arrow.
        string[] s = Screens(game.Run(
            "tap F9", "click 800 314", "clicktext Choose icon...", "print", "click 1212 259", "type sta", "print", "click 576 360",
            "click 800 349", "clicktext Choose icon...", "clicktext Preset icons", "clicktext Rescan folder", "print", "click 576 360",
            "click 800 384", "clicktext Choose icon...", "clicktext Game item icons", "print", "click 1212 259", "type arr", "click 576 360",
            "clicktext Save"));
        Assert.Contains("Toolbar \"My icons (2)\"", s[1]);
        Assert.Contains("Toolbar \"Preset icons (1)\"", s[1]);
        Assert.Contains("2 icon(s)", s[1]);
        Assert.Contains("1 icon(s)", s[2]);
        Assert.Contains("1 icon(s)", s[3]);
        Assert.Contains("7 icon(s)", s[4]);
        string saved = game.Read("RadialHub/entries.json");
        Assert.Contains("\"icon\": \"star.png\"", saved);
        Assert.Contains("\"icon\": \"res:gear.png\"", saved);
        Assert.Contains("\"icon\": \"game:Arrow\"", saved);

        using Game bare = Editor(entries: Fixture);
        // With no icons folder present, just opening the picker creates it.
        bare.Run("tap F9", "click 800 314", "clicktext Choose icon...");
        Assert.True(Directory.Exists(Path.Combine(bare.HubDir, "icons")));
    }

    /// <summary>The text the form's name box shows.</summary>
    static string NameBox(string screen) => Regex.Match(screen, "Draw \"([^\"]*)\" \\(1128, 256, 4000").Groups[1].Value;

    // "type" sends each letter both as a key event and in Input.inputString, as Unity does; each must count once.
    [Fact]
    public void TextFieldsEditWithCaretSelectionKeysAndClipboardEndOnEnterAndKeepTheirLimit()
    {
        using Game game = Editor(entries: Fixture);
        // The click leaves the caret after "A", so "bc" gives "Abc". "x" at Home gives "xAbc", and
        // Backspace at End gives "xAb". Delete at Home gives "Ab". Shift+Right selects "A", which
        // is copied and pasted at End: "AbA". Cut all and paste twice gives "AbAAbA", and Return
        // ends editing, so "zz" is not typed. Double-click then "Hello" replaces everything, as
        // does a drag across the box then "W". 52 letters are cut to the first 40.
        string[] s = Screens(game.Run(
            "tap F9", "click 800 314", "wait 0.5", "click 1366 271", "type bc", "tap Home", "type x", "tap End", "tap Backspace",
            "tap Home", "tap Delete", "hold LeftShift", "tap RightArrow", "release LeftShift", "tap LeftControl+C", "tap End", "tap LeftControl+V", "print",
            "tap LeftControl+A", "tap LeftControl+X", "tap LeftControl+V", "tap LeftControl+V", "tap Return", "type zz", "print",
            "wait 0.5", "dblclick 1366 271", "type Hello", "print", Drag(1129, 271, 271, 1590), "type W", "print",
            "tap LeftControl+A", "type abcdefghijklmnopqrstuvwxyzabcdefghijklmnopqrstuvwxyz", "print"));
        Assert.Equal("AbA", NameBox(s[1]));
        Assert.Equal("AbAAbA", NameBox(s[2]));
        Assert.Equal("Hello", NameBox(s[3]));
        Assert.Equal("W", NameBox(s[4]));
        Assert.Equal("abcdefghijklmnopqrstuvwxyzabcdefghijklmn", NameBox(s[5]));
    }

    [Fact]
    public void SaveWritesTheWheelsKeepsBackupsSetsOpenKeyRemovesOldFilesReloadsAndStopsOnAFailedWrite()
    {
        using Game game = Editor(entries: Fixture)
            .File("RadialHub/Build.json", "{\"openKey\":\"G\",\"entries\":[{\"label\":\"Jump\",\"keys\":\"Space\"}]}")
            .File("RadialHub/Old.json", "{\"openKey\":\"H\",\"entries\":[]}");
        // With Main selected, its keys become K. Row 1 (Build) is renamed Tools2, and row 2 (Old)
        // is deleted with two clicks. A new wheel gets J, and after Save and close, J opens it at
        // once.
        string[] s = Screens(game.Run(
            "tap F9", "clicktext Wheels", "click 1236 471", "tap LeftControl+A", "type K",
            "click 800 349", "wait 0.5", "click 1366 271", "tap LeftControl+A", "type Tools2", "click 1050 384", "click 1050 384",
            "clicktext + Add wheel", "click 1236 471", "type J", "clicktext Save and close", "tap J", "print"));
        // Build.json and Old.json are gone, and entries.json.bak is a backup of the entries file
        // before it was rewritten.
        Assert.Equal(new[] { "New wheel.json", "Tools2.json", "entries.json", "entries.json.bak" },
            Directory.GetFiles(game.HubDir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // Main's open key is stored in the General/OpenKey setting.
        Assert.Equal("K", game.Values()["General/OpenKey"]);
        Assert.Contains("\"label\": \"Jump\"", game.Read("RadialHub/Tools2.json"));
        Assert.Contains("\"openKey\": \"J\"", game.Read("RadialHub/New wheel.json"));
        // J opens the new, empty wheel at once: its first page has only the edit tile.
        Assert.Contains("Radial menu: open", s[1]);
        Assert.Contains("[1] \"\" sub", s[1]);

        // A folder in the way of Bad.json: the error shows and Old.json, deleted in the editor, stays.
        using Game failing = Editor().File("RadialHub/Old.json", "{\"openKey\":\"H\",\"entries\":[]}");
        // A folder named Bad.json makes writing that wheel fail. The save stops with an error
        // before Old.json, deleted in the editor, is removed.
        Directory.CreateDirectory(Path.Combine(failing.HubDir, "Bad.json"));
        s = Screens(failing.Run("tap F9", "clicktext Wheels", "click 1050 349", "click 1050 349",
            "clicktext + Add wheel", "click 1366 271", "tap LeftControl+A", "type Bad", "clicktext Save", "print"));
        Assert.Contains("Label \"Could not save 'Bad': ", s[1]);
        Assert.True(File.Exists(Path.Combine(failing.HubDir, "Old.json")));
    }

    [Fact]
    public void HelpTooltipsTheStatusBoxAndItsCloseAndWindowScaleTakenAtOnce()
    {
        using Game game = Editor();
        // (584, 204) hovers a help mark and shows its tooltip (screen 1). Add wheel puts "Wheel
        // created." in the status box (2), and (1588, 810) closes that box (3). The WindowScale
        // and TitleTextColor changes show on the next screen without reopening (4).
        string[] s = Screens(game.Run("tap F9", "move 584 204", "print", "clicktext Wheels", "clicktext + Add wheel", "print",
            "click 1588 810", "print", "set Editor/WindowScale 0.5", "set Editor/TitleTextColor FF0000FF", "print"));
        Assert.Contains("Label \"Ready-made groups for popular mods.", s[1]);
        Assert.DoesNotContain("Ready-made groups", s[2]);
        Assert.Contains("Label \"Wheel created.", s[2]);
        Assert.DoesNotContain("Wheel created.", s[3]);
        Assert.Contains("Window \"\" (302, 160, 1316, 760)", s[3]);
        // 921.2 x 532 is 0.7 times 1316 x 760, not the 0.5 that was set.
        Assert.Matches("Window \"\" \\([\\d.]+, [\\d.]+, 921.2, 532\\)", s[4]);
        Assert.Matches("Label \"RadialHub editor[^\"]*\" [^\\n]* text=\\(1, 0.78, 0.25\\)", s[3]);
        Assert.Matches("Label \"RadialHub editor[^\"]*\" [^\\n]* text=\\(1, 0, 0\\)", s[4]);
    }

    // The game stand-in prints the map, the cursor and its camera (distance from the wheel, look from the mouse).
    [Fact]
    public void WhileOpenTheGameGetsNoKeysMapWheelOrLookAndTheCursorIsFree()
    {
        using Game game = Editor();
        // Before F9, M opens the map, LeftAlt + 1 toggles OtherMod, and the mouse and scroll move
        // the camera (screens 1, 2). With the editor open, X, M, 2, LeftAlt + 1, the mouse and
        // scroll reach nothing, and the cursor is free (3). A press over the editor dragged to (5,
        // 5) keeps UI input off until release (4, 5). Escape does not close the editor (6).
        string log = game.Run("tap M", "print", "tap M", "hold LeftAlt", "tap 1", "release LeftAlt", "moveby 30 0", "scroll 1", "print",
            "tap F9", "tap X", "tap M", "tap 2", "hold LeftAlt", "tap 1", "release LeftAlt", "move 900 500", "scroll 2", "moveby 30 0",
            "print", "move 960 200", "press", "move 5 5", "print", "unpress", "print", "tap Escape", "print");
        string[] s = Screens(log);
        Assert.Contains("Map: open", s[1]);
        Assert.Contains("Camera: distance 3, look 3 0", s[2]);
        Assert.Contains("Cursor: shown, None", s[3]);
        Assert.Contains("UI input: on", s[2]);
        Assert.Contains("UI input: off", s[3]);
        Assert.Contains("Map: closed", s[3]);
        Assert.Contains("Camera: distance 3, look 3 0", s[3]);
        // A press that starts over the editor keeps the game's UI out until it is let go, wherever it is dragged.
        Assert.Contains("UI input: off", s[4]);
        Assert.Contains("UI input: on", s[5]);
        Assert.Contains("RadialHub editor", s[6]);
        Assert.DoesNotContain("Player sits", log);
        Assert.DoesNotContain("hotbar slot 2", log);
        Assert.Equal(1, BuiltInWheelTests.Count(log, "[OtherMod] Toggle (Input)"));
        // Only the wheel turned before the editor opened reaches the mod, by the axis and by the Input System.
        Assert.Equal(1, BuiltInWheelTests.Count(log, "[OtherMod] scroll: axis 0.1, Input System 1"));
        Assert.Equal(1, BuiltInWheelTests.Count(log, "[OtherMod] scroll"));
    }

    [Fact]
    public void AnEmptyWheelNameKeysThatDoNotParseAndATakenPresetNameGetTheirAnswer()
    {
        using Game game = Editor();
        // The name is emptied and the keys set to Nope (screen 1). Save still writes the wheel as
        // "New wheel" and flags its key (2). A preset named Hotbar, taken by the built-in one, is
        // saved as "Hotbar (2)" (3).
        string[] s = Screens(game.Run("tap F9", "clicktext Wheels", "clicktext + Add wheel", "click 1366 271", "tap LeftControl+A",
            "tap Backspace", "click 1236 471", "type Nope", "print", "clicktext Save", "print",
            "clicktext + New preset", "wait 0.5", "click 1366 271", "tap LeftControl+A", "type Hotbar", "clicktext Save presets (1)", "print"));
        Assert.Contains("Label \"This key will not work yet: unknown key 'Nope'\"", s[1]);
        Assert.Contains("1 wheel(s) have an open key problem.", s[2]);
        Assert.Contains("Draw \"New wheel   (Nope)\"", s[2]);
        Assert.Contains("Draw \"[+]  Hotbar (2)   (0)\"", s[3]);
        Assert.True(File.Exists(Path.Combine(game.HubDir, "New wheel.json")));
        Assert.True(File.Exists(Path.Combine(game.HubDir, "presets", "Hotbar (2).json")));
    }
}
