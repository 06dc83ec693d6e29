/*
 * Starts the game with the plugin from scratch and checks the settings file it writes. It also
 * checks the move of settings from an older file and older sections, and how the preset sets the
 * scales. Each test creates a Game and runs a frame or two so the plugin's start finishes. It then
 * reads every setting back through Values as "Section/Key" text.
 */
namespace RadialHub.Tests;

/// <summary>Plugin.Awake as the Chainloader runs it: the settings file, its migrations and the patches.</summary>
public class StartTests
{
    /// <summary>
    /// Every key the first start must write, as Section/Key. Only presence is checked, so settings
    /// beyond this list do not fail the test.
    /// </summary>
    static readonly string[] Settings =
    {
        "General/OpenKey", "General/CloseMode", "General/WaitForPlayerInput", "General/ShowEditorTile", "General/EditorKey",
        "General/Deadzone", "General/Sensitivity", "General/SendDuringCloseAnimation", "General/SendDelaySeconds",
        "General/InstantClose", "General/SendDelayFrames", "Appearance/UseNativeWheel", "Appearance/Slots",
        "Appearance/ShowInfoWindow", "Appearance/Preset", "Appearance/IconScale", "Appearance/HotbarIconScale",
        "Appearance/ShowLastUsedTile", "Appearance/WheelScale", "Appearance/UseCustomColor", "Appearance/WheelColor",
        "Compatibility/BlockOtherModsOnWheelUse", "Compatibility/BlockGameOnWheelUse", "Compatibility/BlockLinkedModsOnKeyboard",
        "Editor/FontSize", "Editor/WindowScale", "Editor/WindowColor", "Editor/PanelColor", "Editor/TextColor",
        "Editor/AccentColor", "Editor/ButtonColor", "Editor/ButtonHoverColor", "Editor/ButtonTextColor", "Editor/SelectedColor",
        "Editor/InputFieldColor", "Editor/InputTextColor", "Editor/ErrorTextColor", "Editor/TitleBarColor",
        "Editor/TitleTextColor", "Diagnostics/VerboseLogging", "Diagnostics/ShowWarningsInGame", "Diagnostics/DumpUiKey",
    };

    [Fact]
    public void FirstStartWritesEverySettingAppliesThePresetAndPatchesCleanly()
    {
        using var game = new Game();
        string log = game.Run("frames 2");
        Dictionary<string, string> v = game.Values();
        Assert.All(Settings, s => Assert.True(v.ContainsKey(s), s + " missing"));
        Assert.Equal("F", v["General/OpenKey"]);
        // With no settings file, the default preset sets HotbarIconScale 1.3, IconScale 0.85 and
        // WheelScale 0.9.
        Assert.Equal(("1.3", "0.85", "0.9"), (v["Appearance/HotbarIconScale"], v["Appearance/IconScale"], v["Appearance/WheelScale"]));
        Assert.Contains("RadialHub loaded. Open key: F", log);
        Assert.DoesNotContain("PATCH FAILED", log);
        Assert.True(Directory.Exists(Path.Combine(game.HubDir, "presets")));
    }

    [Fact]
    public void OldFileIsCopiedOnceAndOldSettingsMoveToTheirNewPlaces()
    {
        using var game = new Game();
        // The older file keeps UseNativeWheel and Slots under General and ToggleMode as a boolean.
        // After the start they sit under Appearance, and ToggleMode false becomes CloseMode
        // ReleaseToUse.
        game.File("yourname.radialhub.cfg", "[General]\nUseNativeWheel = false\nSlots = 12\nToggleMode = false\n\n[Appearance]\nPreset = Default\nWheelScale = 1.5\n");
        game.Run("frames 1");
        Dictionary<string, string> v = game.Values();
        Assert.Equal("false", v["Appearance/UseNativeWheel"]);
        Assert.Equal("12", v["Appearance/Slots"]);
        Assert.Equal("ReleaseToUse", v["General/CloseMode"]);
        // The file had a Preset, so the scales it holds are kept.
        Assert.Equal("1.5", v["Appearance/WheelScale"]);

        // The new file exists now, so a changed old file is not copied again.
        game.File("yourname.radialhub.cfg", "[Appearance]\nSlots = 20\n");
        game.Run("frames 1");
        Assert.Equal("12", game.Values()["Appearance/Slots"]);
    }

    [Fact]
    public void ValuesAlreadyInTheNewSectionWinAndOtherToggleTextsMeanToggle()
    {
        using var game = new Game();
        // Slots appears in both sections: the Appearance value 6 beats the General value 12, and
        // ToggleMode true becomes Toggle.
        game.Settings("[General]\nSlots = 12\nToggleMode = true\n\n[Appearance]\nSlots = 6\n");
        game.Run("frames 1");
        Dictionary<string, string> v = game.Values();
        Assert.Equal("6", v["Appearance/Slots"]);
        Assert.Equal("Toggle", v["General/CloseMode"]);
    }

    [Fact]
    public void ChangingThePresetRewritesTheScales()
    {
        using var game = new Game();
        // Switching to the Default preset at run time resets all three scales to 1.
        game.Run("set Appearance/Preset Default", "frames 1");
        Dictionary<string, string> v = game.Values();
        Assert.Equal(("1", "1", "1"), (v["Appearance/HotbarIconScale"], v["Appearance/IconScale"], v["Appearance/WheelScale"]));
    }
}
