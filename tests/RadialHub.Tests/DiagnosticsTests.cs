/*
 * Checks diagnostics on the native wheel: the start-up dump and log lines that VerboseLogging
 * adds, the UI dump written by the dump key, and whether an entry's warning goes to the player's
 * screen, to the log only, or into the open editor. Each test writes its settings and entries,
 * runs typed commands, then reads the log and the files the plugin wrote under RadialHub.
 */
namespace RadialHub.Tests;

/// <summary>VerboseLogging's dumps and lines, DumpUiKey, and where warnings are shown.</summary>
public class DiagnosticsTests
{
    // The native wheel's tiles: the edit tile at the top, then the entries clockwise in steps of 45 degrees.
    const string Entries = "{\"entries\":[{\"label\":\"Sit\",\"keys\":\"X\"},{\"label\":\"Bad\",\"keys\":\"Nope\"},{\"label\":\"Side\",\"keys\":\"Mouse3\"}]}";

    [Fact]
    public void VerboseStartWritesTheDumpAndLogsOpensSentKeysAndTheProbe()
    {
        using Game game = new Game().Settings("[Diagnostics]\nVerboseLogging = true\n").File("RadialHub/entries.json", Entries);
        // Up and to the right of the centre is the first entry, Sit, so X is sent and the probe
        // line can report seeing it.
        string log = game.Run("tap F", "move 1150 400", "click", "wait 1");
        string dump = game.Read("RadialHub/dump.txt");
        Assert.Contains("=== ZInput", dump);
        Assert.Contains("=== Console", dump);
        Assert.Contains("=== Valheim.UI.RadialBase", dump);
        Assert.Contains("Native wheel opened", log);
        Assert.Contains("sending keys: X", log);
        Assert.Contains("Probe: Input.GetKeyDown(X) sees the injected key", log);
    }

    [Fact]
    public void DumpUiKeyWritesOnlyWithAWheelOpenAndVerboseOn()
    {
        using Game game = new Game().Settings("[Diagnostics]\nVerboseLogging = true\n").File("RadialHub/entries.json", Entries);
        // F10 is pressed three times: before any wheel is open, with the wheel open, and after
        // VerboseLogging is switched off. Only the middle press writes a dump, so "Wrote UI dump"
        // appears once.
        string log = game.Run("tap F10", "tap F", "tap F10", "set Diagnostics/VerboseLogging false", "tap F10");
        Assert.Equal(1, BuiltInWheelTests.Count(log, "Wrote UI dump"));
        string dump = game.Read("RadialHub/ui_dump.txt");
        Assert.Contains("=== RadialBase (Hud.m_radialMenu)", dump);
        Assert.Contains("--- canvas 'Hud'", dump);
        Assert.Contains("RadialMenu [RadialBase]", dump);
    }

    [Fact]
    public void WarningsGoToThePlayerOnlyWhenAllowedAndToTheEditorWhileItIsOpen()
    {
        using Game game = new Game().Settings("[General]\nEditorKey = F9\n").File("RadialHub/entries.json", Entries);
        // (1200, 540) is straight right, at 90 degrees, the second entry, Bad. Its warning is
        // logged both times, but shows as a TopLeft message only the first time, before
        // ShowWarningsInGame is turned off. (1100, 700) is the lower right, Side.
        string log = game.Run(
            "tap F", "move 1200 540", "click", "wait 1",
            "set Diagnostics/ShowWarningsInGame false", "tap F", "move 1200 540", "click", "wait 1",
            // Mouse3 can't be sent as a key; the warning comes after the wheel closed, while the editor is open.
            "tap F", "move 1100 700", "click", "tap F9", "wait 4", "print");
        Assert.Equal(2, BuiltInWheelTests.Count(log, "[Warning:RadialHub] Entry 'Bad' has invalid keys"));
        Assert.Equal(1, BuiltInWheelTests.Count(log, "[Game] Message TopLeft: RadialHub: Entry 'Bad' has invalid keys \"Nope\""));
        Assert.Contains("Label \"Warning: Cannot send Mouse3: no matching keyboard key", log);
        Assert.DoesNotContain("Message TopLeft: RadialHub: Cannot send", log);
    }
}
