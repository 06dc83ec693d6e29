/*
 * Tests the plugin's own wheel (UseNativeWheel off) by writing settings and entries.json into a
 * fresh Game folder, running typed commands through the example program and checking the printed
 * log. Tests split the log on "=== screen", so element 0 is the output before the first "print"
 * and element n is the screen of the n-th print. Counts of a message, such as how often the player
 * sits, come from Count.
 */
namespace RadialHub.Tests;

/// <summary>RadialMenu's frame work and the built-in wheel (UseNativeWheel off), from typed input.</summary>
public class BuiltInWheelTests
{
    /// <summary>
    /// Three top-level tiles: Sit sends X, Tools is a group holding Jump, and Bad has keys that
    /// don't parse. At 120 degrees each, Sit is at the top, Tools at the lower right and Bad at the
    /// lower left.
    /// </summary>
    const string Entries = "{ \"entries\": [ {\"label\":\"Sit\",\"keys\":\"X\"}, " +
        "{\"label\":\"Tools\",\"children\":[{\"label\":\"Jump\",\"keys\":\"Space\"}]}, {\"label\":\"Bad\",\"keys\":\"Nope + 1\"} ] }";

    /// <summary>
    /// The caller's settings are appended after the Appearance section, so they must begin with
    /// their own "[Section]" line.
    /// </summary>
    static Game BuiltIn(string settings = "") =>
        new Game().Settings("[Appearance]\nUseNativeWheel = false\n" + settings).File("RadialHub/entries.json", Entries);

    // The pointer moves by the mouse times Sensitivity: 400 pixels reach the rim. Tile 0 is at
    // the top, the others follow clockwise.
    [Fact]
    public void PickingSendsTheKeysGroupsOpenAndGoBackTheDeadzoneAndEscapePickNothing()
    {
        using Game game = BuiltIn();
        // Straight up picks Sit. (400, 200) lands on Tools and opens it (screen 1 shows Jump and
        // Back). The next click goes back rather than sending Jump, since screen 2 shows Sit
        // again. The two 2-pixel moves cancel out, leaving the pointer in the deadzone, so that
        // click picks nothing. Escape then closes the wheel, and screen 3 has no labels.
        string log = game.Run(
            "tap F", "moveby 0 -400", "click", "frames 3",
            "tap F", "moveby 400 200", "click", "print", "moveby -400 -400", "click", "print",
            "moveby 0 -2", "moveby 0 2", "click", "tap Escape", "frames 3", "print");
        Assert.Equal(1, Count(log, "[Game] Player sits"));
        string[] screens = log.Split("=== screen");
        Assert.Contains("Label \"Jump\"", screens[1]);
        Assert.Contains("Label \"Back\"", screens[1]);
        Assert.Contains("Label \"Sit\"", screens[2]);
        Assert.DoesNotContain("Label \"", screens[3]);
        Assert.DoesNotContain("Player jumps", log);
        Assert.DoesNotContain("Player attacks", log);
    }

    [Fact]
    public void TheWheelWithMoreModifiersWinsAndEditorKeyOpensTheEditor()
    {
        using Game game = BuiltIn("[General]\nEditorKey = F9\n")
            .File("RadialHub/Build.json", "{\"openKey\":\"G\",\"entries\":[{\"label\":\"Jump\",\"keys\":\"Space\"}]}")
            .File("RadialHub/Alt.json", "{\"openKey\":\"LeftAlt + G\",\"entries\":[{\"label\":\"Wave\",\"keys\":\"X\"}]}");
        string[] screens = game.Run("hold LeftAlt", "tap G", "release LeftAlt", "print", "tap Escape",
            "tap G", "print", "tap Escape", "tap F9", "print").Split("=== screen");
        Assert.Contains("Label \"Wave\"", screens[1]);
        Assert.DoesNotContain("Jump", screens[1]);
        Assert.Contains("Label \"Jump\"", screens[2]);
        Assert.Contains("RadialHub editor", screens[3]);
    }

    [Fact]
    public void KeysThatDoNotParseWarnThePlayerAndSendNothing()
    {
        using Game game = BuiltIn();
        // (-400, 200) points to the lower left, onto Bad.
        string log = game.Run("tap F", "moveby -400 200", "click", "frames 3");
        Assert.Contains("[Game] Message TopLeft: RadialHub: Entry 'Bad' has invalid keys \"Nope + 1\": unknown key 'Nope'", log);
        Assert.DoesNotContain("uses hotbar", log);
    }

    /// <summary>
    /// Split gives one more piece than there are matches, e.g. "a,b,a" split on "a" gives three
    /// pieces, so the count is 2.
    /// </summary>
    internal static int Count(string text, string part) => text.Split(part).Length - 1;
}
