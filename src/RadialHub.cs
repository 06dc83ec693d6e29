/*
 * Adds Harmony patches and the BepInEx plugin entry point for the radial wheels. Awake copies an
 * older config file if needed, snapshots the raw file, binds every setting, moves values out of
 * old sections and saves. It then creates a persistent object carrying RadialMenu and
 * RadialEditor, and only after that applies all patches. The Unity Input and ZInput key patches
 * pass every key read through KeyGate and the editor's key block. Other patches stop player input,
 * camera movement and scrolling while a wheel or the editor is open. While a NativeRadial session
 * is active, the game's radial setup is replaced by NativeRadial.BuildInto and tile alpha is
 * scaled by WheelColor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RadialHub
{
    /// <summary>
    /// The target is looked up by its string name at runtime, so the code needs no compile-time
    /// reference to the game's radial config type.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_ValheimRadialConfigInit
    {
        static MethodBase TargetMethod() =>
            AccessTools.Method("Valheim.UI.ValheimRadialConfig:InitRadialConfig");

        // Prefix so we build the wheel BEFORE the game touches it. If our build fails for
        // any reason, fall back to the game's own wheel so the wheel/G still works.
        static bool Prefix(object __instance, object[] __args)
        {
            if (!NativeRadial.SessionActive) return true; // not our open, game builds normally
            try
            {
                // The first argument of InitRadialConfig is handed on together with the instance;
                // returning false skips the game's original method, so only our build fills the
                // wheel.
                NativeRadial.BuildInto(__args[0], __instance);
                return false;
            }
            catch (Exception e)
            {
                // The whole exception, stack trace included, goes to the log; returning true lets
                // the original method run as if no prefix existed.
                Plugin.Log.LogError("Native wheel build failed, showing vanilla: " + e);
                return true;
            }
        }
    }

    // While our wheel is open, the alpha of WheelColor scales the transparency of its tiles.
    [HarmonyPatch]
    internal static class Patch_TileAlpha
    {
        /// <summary>
        /// Yields the setter of each alpha property that exists, so a missing type or property only
        /// shrinks the set of patched setters instead of throwing.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            Type t = AccessTools.TypeByName("Valheim.UI.RadialMenuElement");
            foreach (string name in new[] { "UnselectedColorAlpha", "ActivatedColorAlpha", "QueuedColorAlpha" })
            {
                MethodInfo setter = t == null ? null : AccessTools.PropertySetter(t, name);
                if (setter != null) yield return setter;
            }
        }

        /// <summary>
        /// Runs before the setter stores the value, so the game's own alpha is multiplied: the game
        /// sets 0.8 and WheelColor alpha is 0.5, so 0.4 is stored. With UseCustomColor off, or
        /// outside a session, the value passes unchanged.
        /// </summary>
        static void Prefix(ref float value)
        {
            if (NativeRadial.SessionActive && Plugin.TryGetWheelColor(out Color c)) value = value * c.a;
        }
    }

    /// <summary>
    /// Open-key checks for a Wheel; these calls go through the Input patches below, so their
    /// results are already filtered by KeyGate and the editor's key block.
    /// </summary>
    internal static class OpenKeyUtil
    {
        // All extra modifiers must be down; false if any extra key is missing.
        static bool ModifiersHeld(Wheel w)
        {
            // An empty modifier list passes, so a wheel without modifiers opens on its main key
            // alone.
            foreach (KeyCode m in w.Modifiers)
                if (!Input.GetKey(m)) return false;
            return true;
        }

        public static bool IsDown(Wheel w)
        {
            // A null wheel or a MainKey of None never counts as down.
            if (w == null) return false;
            KeyCode main = w.MainKey;
            return main != KeyCode.None && Input.GetKeyDown(main) && ModifiersHeld(w);
        }

        /// <summary>
        /// Unlike IsDown, this ignores modifiers. A wheel opened with LeftAlt + F still counts as
        /// held while only F stays down.
        /// </summary>
        public static bool IsPressed(Wheel w)
        {
            if (w == null) return false;
            KeyCode main = w.MainKey;
            return main != KeyCode.None && Input.GetKey(main);
        }

        /// <summary>
        /// Also ignores modifiers, so releasing the main key closes or uses the wheel even if a
        /// modifier was let go first.
        /// </summary>
        public static bool IsUp(Wheel w)
        {
            if (w == null) return false;
            KeyCode main = w.MainKey;
            return main != KeyCode.None && Input.GetKeyUp(main);
        }
    }

    /// <summary>The Appearance/Preset setting: which set of scale values ApplyAppearancePreset writes.</summary>
    public enum AppearancePreset
    {
        RadialHub,
        Default
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "pellaza.radialhub";
        // The plugin id used before. If its file exists, its settings are copied to the file of the new id on first start.
        const string OldGuid = "yourname.radialhub";
        public const string Name = "RadialHub";
        public const string Version = "1.0.5";

        /// <summary>
        /// These entries are static so patches and other classes can read them, but they stay null
        /// until Awake binds them. That is why Verbose, Warn and TryGetWheelColor check for null
        /// first.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> OpenKey;
        internal static ConfigEntry<float> Deadzone;
        internal static ConfigEntry<float> Sensitivity;

        internal static ConfigEntry<bool> UseNativeWheel;
        internal static ConfigEntry<int> Slots;
        internal static ConfigEntry<bool> ShowInfoWindow;
        internal static ConfigEntry<bool> WaitForPlayerInput;
        internal static ConfigEntry<bool> BlockOtherModsOnWheelUse;
        internal static ConfigEntry<bool> BlockGameOnWheelUse;
        internal static ConfigEntry<bool> BlockLinkedModsOnKeyboard;
        internal static ConfigEntry<AppearancePreset> AppearanceSet;
        internal static ConfigEntry<float> IconScale;   // pictures in the wheel
        internal static ConfigEntry<float> HotbarIconScale; // item shown on hotbar:N entries
        internal static ConfigEntry<bool> ShowLastUsedTile;
        internal static ConfigEntry<CloseMode> WheelCloseMode;     // all our wheels (the editor has the per-wheel setting)
        internal static ConfigEntry<bool> InstantClose;
        internal static ConfigEntry<bool> SendDuringCloseAnimation;
        internal static ConfigEntry<float> WheelScale;
        internal static ConfigEntry<bool> UseCustomColor;   // on: WheelColor tints the wheel / off: original colors
        internal static ConfigEntry<Color> WheelColor;      // tile color (used when UseCustomColor is on)

        internal static ConfigEntry<int> SendDelayFrames;
        internal static ConfigEntry<float> SendDelaySeconds;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> ShowWarningsInGame;
        internal static ConfigEntry<bool> ShowEditorTile;
        internal static ConfigEntry<KeyboardShortcut> EditorKey;
        internal static ConfigEntry<KeyboardShortcut> DumpUiKey;

        internal static ConfigEntry<int> EditorFontSize;
        internal static ConfigEntry<float> EditorScale;
        internal static ConfigEntry<Color> EditorWindowColor;
        internal static ConfigEntry<Color> EditorPanelColor;
        internal static ConfigEntry<Color> EditorTextColor;
        internal static ConfigEntry<Color> EditorButtonColor;
        internal static ConfigEntry<Color> EditorButtonHoverColor;
        internal static ConfigEntry<Color> EditorButtonTextColor;
        internal static ConfigEntry<Color> EditorSelectedColor;
        internal static ConfigEntry<Color> EditorInputColor;
        internal static ConfigEntry<Color> EditorInputTextColor;
        internal static ConfigEntry<Color> EditorAccentColor;
        internal static ConfigEntry<Color> EditorErrorColor;
        internal static ConfigEntry<Color> EditorTitleBarColor;
        internal static ConfigEntry<Color> EditorTitleTextColor;

        /// <summary>
        /// Set to the plugin's Logger as the first step of Awake, before anything that might log.
        /// </summary>
        internal static ManualLogSource Log;

        // Detailed lines, only written when the VerboseLogging setting is on.
        internal static void Verbose(string msg) { if (VerboseLogging != null && VerboseLogging.Value) Log.LogInfo(msg); }

        /// <summary>
        /// Always writes to the BepInEx log. The in-game message is shown only when showInGame is
        /// true. While the editor is open, the warning goes to the editor whatever
        /// ShowWarningsInGame says; otherwise it needs that setting on and a local player.
        /// </summary>
        internal static void Warn(string msg, bool showInGame = false)
        {
            Log.LogWarning(msg);
            if (!showInGame) return;
            if (RadialEditor.IsOpen) { RadialEditor.Notify("Warning: " + msg); return; }
            if (ShowWarningsInGame == null || !ShowWarningsInGame.Value) return;
            // Any exception from showing the message is swallowed, so a warning can never break
            // its caller.
            try { if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "RadialHub: " + msg); }
            catch (Exception) { }
        }

        // The color set in config (WheelColor); true only when UseCustomColor is on.
        internal static bool TryGetWheelColor(out Color color)
        {
            // The out value is always assigned (white before binding), even when the method
            // returns false.
            color = WheelColor != null ? WheelColor.Value : Color.white;
            return UseCustomColor != null && UseCustomColor.Value;
        }

        // The config file as it was before binding, as "section/key" -> value, so settings
        // that have since moved to another section can still be found.
        static Dictionary<string, string> ReadRawConfig(string path)
        {
            // Simple line parser: "[General]" followed by "OpenKey = F" gives the key
            // "General/OpenKey" with value "F". Lines starting with '#', blank lines and lines
            // without '=' at position 1 or later are skipped. A value keeps everything after the
            // first '=', and a later duplicate overwrites an earlier one. A read error returns
            // whatever was collected up to that point.
            Dictionary<string, string> map = new Dictionary<string, string>();
            try
            {
                if (!System.IO.File.Exists(path)) return map;
                string section = "";
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string t = raw.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    if (t.StartsWith("[") && t.EndsWith("]")) { section = t.Substring(1, t.Length - 2).Trim(); continue; }
                    int eq = t.IndexOf('=');
                    if (eq > 0) map[section + "/" + t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                }
            }
            catch (Exception) { }
            return map;
        }

        // Takes a setting's value from its old section when the file has no value in its new section yet.
        void Migrate<T>(ConfigEntry<T> entry, string oldSection)
        {
            try
            {
                // If the file already held the key in its new section before binding, that value
                // wins and nothing is copied. For example, a file with only
                // "General/UseNativeWheel = false" sets Appearance/UseNativeWheel to false.
                if (rawBefore.ContainsKey(entry.Definition.Section + "/" + entry.Definition.Key)) return;
                string value;
                // Parse or set failures are swallowed, leaving the entry at its bound value.
                if (rawBefore.TryGetValue(oldSection + "/" + entry.Definition.Key, out value))
                    entry.SetSerializedValue(value);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Any preset other than RadialHub writes 1 into all three settings. RadialHub writes
        /// HotbarIconScale 1.3, IconScale 0.85 and WheelScale 0.9.
        /// </summary>
        static void ApplyAppearancePreset(AppearancePreset preset)
        {
            bool radialHub = preset == AppearancePreset.RadialHub;
            HotbarIconScale.Value = radialHub ? 1.3f : 1f;
            IconScale.Value = radialHub ? 0.85f : 1f;
            WheelScale.Value = radialHub ? 0.9f : 1f;
            Log.LogInfo("Appearance preset '" + preset + "' applied");
        }

        // CloseMode replaces the ToggleMode switch. Only a file that has no CloseMode entry yet is used.
        void MigrateToggleMode()
        {
            try
            {
                // A file that already has a CloseMode entry keeps it; only older files that still
                // have ToggleMode are translated.
                if (rawBefore.ContainsKey("General/CloseMode")) return;
                string toggle;
                // Only "false", compared without case, becomes ReleaseToUse. "true" or any other
                // text becomes Toggle.
                if (rawBefore.TryGetValue("General/ToggleMode", out toggle))
                    WheelCloseMode.Value = string.Equals(toggle, "false", StringComparison.OrdinalIgnoreCase)
                        ? CloseMode.ReleaseToUse : CloseMode.Toggle;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs before rawBefore is read, so a copied old file becomes the source for the section
        /// migrations below. It never overwrites an existing new file. Reload loads the copied
        /// values into Config. Any failure is only logged, and startup goes on with defaults.
        /// </summary>
        void MigrateOldConfigFile()
        {
            try
            {
                string oldFile = System.IO.Path.Combine(Paths.ConfigPath, OldGuid + ".cfg");
                string newFile = Config.ConfigFilePath;
                if (System.IO.File.Exists(newFile) || !System.IO.File.Exists(oldFile)) return;
                System.IO.File.Copy(oldFile, newFile);
                Config.Reload();
                Logger.LogInfo("Copied the settings of the old config file " + System.IO.Path.GetFileName(oldFile) + " to " + System.IO.Path.GetFileName(newFile));
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not copy the old config file: " + e.Message);
            }
        }

        /// <summary>
        /// Snapshot of the file taken before any Bind. Config.Save in Awake writes every bound key
        /// into the file, so only this snapshot shows which keys the user actually had.
        /// </summary>
        Dictionary<string, string> rawBefore = new Dictionary<string, string>();

        /// <summary>
        /// Order matters: copy the old file, snapshot it, bind, migrate, save, create components,
        /// then patch.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            MigrateOldConfigFile();
            rawBefore = ReadRawConfig(Config.ConfigFilePath);

            OpenKey = Config.Bind("General", "OpenKey", new KeyboardShortcut(KeyCode.F), "Key used to open the MAIN radial menu (other wheels have their own keys, set in the editor). Accepts a key name from Unity's KeyCode list (e.g. F, G, Mouse3, Tab), optionally with modifiers, e.g. 'LeftAlt + F'.");
            WheelCloseMode = Config.Bind("General", "CloseMode", CloseMode.Toggle,
                "How the native wheel opens and closes. Applies to the main wheel; every other wheel can use its own mode (set in the editor).\n" +
                "Toggle: behaves like the G wheel. A short tap opens it and it stays open (click an entry, press the key again or Esc to close). If 'Release to use' is on in the game's settings, holding the key and releasing picks the hovered entry.\n" +
                "ReleaseToUse: hold the key to keep the wheel open; releasing the key uses the entry under the cursor.\n" +
                "HoldOpen: the wheel stays open while the key is held. Clicking an entry sends its shortcut but does not close the wheel (hold the click to keep the shortcut pressed). Releasing the key closes the wheel and uses the entry under the cursor.");
            WaitForPlayerInput = Config.Bind("General", "WaitForPlayerInput", true, "Native wheel: keys of an entry are sent only after the game takes input from the player again. The game does not take input for a short moment after its wheel was used, and some mods (for example ExtraSlots) ignore their shortcuts until then. If the game does not take input within 3 seconds, the keys are sent anyway.");
            ShowEditorTile = Config.Bind("General", "ShowEditorTile", true, "Show the 'Edit wheel' tile as the first tile of the native wheel's top level. It opens the in-game editor for your shortcuts. Turn it off when you are done editing (the editor key below still works).");
            EditorKey = Config.Bind("General", "EditorKey", new KeyboardShortcut(KeyCode.None), "Optional key that opens the in-game editor directly (also works with the built-in wheel). None = not used.");
            Deadzone = Config.Bind("General", "Deadzone", 0.25f, new ConfigDescription("Built-in wheel only: fraction of the wheel radius where nothing is selected.", new AcceptableValueRange<float>(0f, 0.9f)));
            Sensitivity = Config.Bind("General", "Sensitivity", 0.05f, "Built-in wheel only: mouse movement to wheel movement scale.");
            SendDuringCloseAnimation = Config.Bind("General", "SendDuringCloseAnimation", false, "Native wheel only, experimental: send shortcuts while the wheel is still fading out instead of waiting until it has completely closed (after SendDelaySeconds). Works for keys read by other mods (and the console), but the game ignores gameplay keys such as sitting (X) until its wheel has closed (about 0.3 s). Single entries can override this with \"early\": true/false in entries.json.");
            SendDelaySeconds = Config.Bind("General", "SendDelaySeconds", 0f, new ConfigDescription("Native wheel, used when SendDuringCloseAnimation is true: seconds to wait after you pick a tile before its shortcut is sent. 0 = right away.", new AcceptableValueRange<float>(0f, 2f)));
            InstantClose = Config.Bind("General", "InstantClose", false, "Native wheel only: close the wheel immediately after you pick an entry (no closing animation).");
            SendDelayFrames = Config.Bind("General", "SendDelayFrames", 1, new ConfigDescription("Native wheel only: frames to wait after the wheel has fully closed before the shortcut is sent. Lower is faster; raise it if shortcuts that need free player control get ignored.", new AcceptableValueRange<int>(0, 10)));

            UseNativeWheel = Config.Bind("Appearance", "UseNativeWheel", true, "Show the entries inside Valheim's own radial menu (same look as the G wheel). Set to false to use RadialHub's simpler built-in wheel instead.");
            Slots = Config.Bind("Appearance", "Slots", 8, new ConfigDescription("Number of slots on the first page of the native wheel (for the main wheel and for every wheel set to 'Main wheel style'). Unused slots stay empty. If you have more entries than slots, every entry still gets its own slot. Groups always show exactly as many tiles as they have entries (plus the back tile).", new AcceptableValueRange<int>(2, 24)));
            ShowInfoWindow = Config.Bind("Appearance", "ShowInfoWindow", true, "Native wheel only: show the game's info window next to the wheel (armor and weight, like in the wheel under G). Under it, the entry under the cursor is described: what its shortcut does (the description the mod gives to that setting), which mod it belongs to, and which keys are pressed.");
            AppearanceSet = Config.Bind("Appearance", "Preset", AppearancePreset.RadialHub, "A set of values for HotbarIconScale, IconScale and WheelScale. Changing this setting writes the values into those three settings (after that you can still change each of them).\nRadialHub: HotbarIconScale 1.3, IconScale 0.85, WheelScale 0.9.\nDefault: all three 1 (no scaling).");
            IconScale = Config.Bind("Appearance", "IconScale", 0.85f, new ConfigDescription("Native wheel: size of the pictures in the tiles (1 = as is). Applies to every tile except the ones that show a hotbar item.", new AcceptableValueRange<float>(0.2f, 3f)));
            HotbarIconScale = Config.Bind("Appearance", "HotbarIconScale", 1.3f, new ConfigDescription("Native wheel: size of the item, its amount and its durability bar in the tiles that show a hotbar item (icon hotbar:1 ... hotbar:8). 1 = as the game draws them.", new AcceptableValueRange<float>(0.2f, 3f)));
            ShowLastUsedTile = Config.Bind("Appearance", "ShowLastUsedTile", false, "Native wheel, MAIN wheel only (the other wheels have their own switch in the editor): the last slot of the first page shows the entry you used last from that wheel (like the last tile of the wheel under G). Picking it does the same again. It is remembered until the game is closed.");
            WheelScale = Config.Bind("Appearance", "WheelScale", 0.9f, new ConfigDescription("Size of the wheel as a multiplier (1 = normal size). Applies to the native and the built-in wheel.", new AcceptableValueRange<float>(0.5f, 2f)));
            UseCustomColor = Config.Bind("Appearance", "UseCustomColor", false, "Turn on to use WheelColor below. Off = the original colors.");
            WheelColor = Config.Bind("Appearance", "WheelColor", new Color(0.23f, 0.16f, 0.06f, 1f), "Color of the wheel tiles (used when UseCustomColor is on). The A (alpha) value sets how see-through the tiles are compared with the original look: 100% = original transparency, lower = more transparent.");
            // Must run after both entries are bound and before Config.Save, so the moved values
            // are the ones written to the new sections.
            Migrate(UseNativeWheel, "General");
            Migrate(Slots, "General");
            MigrateToggleMode();
            // The preset is applied only when the file had no Preset key before this start, such
            // as on a first start. On later starts, scale values the user edited by hand are kept.
            if (rawBefore.ContainsKey("Appearance/Preset") == false)
                ApplyAppearancePreset(AppearanceSet.Value);
            // Subscribed after the first application, so only later changes of Preset rewrite the
            // three scale settings.
            AppearanceSet.SettingChanged += delegate { ApplyAppearancePreset(AppearanceSet.Value); };
            BlockOtherModsOnWheelUse = Config.Bind("Compatibility", "BlockOtherModsOnWheelUse", true, "When the wheel sends the keys of an entry that is linked to a mod, only that mod sees those keys. All other mods are blocked, even those that are not linked and only have the same or a similar shortcut. Works for mods that read keys with Input.GetKey... or the game's ZInput.GetKey... (not for mods that read the keyboard directly through the Input System).");
            BlockGameOnWheelUse = Config.Bind("Compatibility", "BlockGameOnWheelUse", true, "When the wheel sends the keys of an entry that is linked to a mod, the game's own shortcuts on those keys are blocked too, so for example Alt + 1 for a mod does not press the key 1 (the hotbar) as well. Only the game's key functions and buttons can be blocked, and only while the wheel is sending the keys. Entries that are not linked to a mod always send their keys to the game.");
            BlockLinkedModsOnKeyboard = Config.Bind("Compatibility", "BlockLinkedModsOnKeyboard", true, "A mod that is linked in the RadialHub editor is controlled by the wheel. When you press keys on the keyboard and they fit the shortcut of a linked mod (the same shortcut, or one that is a part of the keys you hold), that mod does not get them, so the keys can be used for mods that are not linked. Mods that are not linked are not touched.");

            EditorFontSize = Config.Bind("Editor", "FontSize", 15, new ConfigDescription("Text size in the editor window.", new AcceptableValueRange<int>(10, 30)));
            EditorScale = Config.Bind("Editor", "WindowScale", 1f, new ConfigDescription("Size of the whole editor window as a multiplier (1 = normal). Reopen the editor after changing it.", new AcceptableValueRange<float>(0.7f, 2f)));
            EditorWindowColor = Config.Bind("Editor", "WindowColor", new Color(0.11f, 0.10f, 0.09f, 0.98f), "Background of the editor window.");
            EditorPanelColor = Config.Bind("Editor", "PanelColor", new Color(0.17f, 0.15f, 0.13f, 1f), "Background of boxes, icon previews and scrollbar tracks.");
            EditorTextColor = Config.Bind("Editor", "TextColor", new Color(0.95f, 0.92f, 0.85f, 1f), "Color of normal text.");
            EditorAccentColor = Config.Bind("Editor", "AccentColor", new Color(1f, 0.78f, 0.25f, 1f), "Window title, headings, group names and scrollbar handles.");
            EditorButtonColor = Config.Bind("Editor", "ButtonColor", new Color(0.30f, 0.24f, 0.14f, 1f), "Background of buttons and list rows.");
            EditorButtonHoverColor = Config.Bind("Editor", "ButtonHoverColor", new Color(0.45f, 0.35f, 0.16f, 1f), "Background of a button while the mouse is over it.");
            EditorButtonTextColor = Config.Bind("Editor", "ButtonTextColor", new Color(1f, 0.95f, 0.8f, 1f), "Text color on buttons and list rows.");
            EditorSelectedColor = Config.Bind("Editor", "SelectedColor", new Color(0.62f, 0.45f, 0.12f, 1f), "Background of the selected list row and of the chosen option in a toggle bar.");
            EditorInputColor = Config.Bind("Editor", "InputFieldColor", new Color(0.06f, 0.05f, 0.04f, 1f), "Background of text fields.");
            EditorInputTextColor = Config.Bind("Editor", "InputTextColor", new Color(1f, 1f, 1f, 1f), "Text color inside text fields.");
            EditorErrorColor = Config.Bind("Editor", "ErrorTextColor", new Color(1f, 0.45f, 0.4f, 1f), "Color of error messages (for example keys that are not valid).");
            EditorTitleBarColor = Config.Bind("Editor", "TitleBarColor", new Color(0.24f, 0.18f, 0.08f, 1f), "Background of the title bar at the top of the editor and icon picker windows.");
            EditorTitleTextColor = Config.Bind("Editor", "TitleTextColor", new Color(1f, 0.78f, 0.25f, 1f), "Color of the window name in the title bar.");

            VerboseLogging = Config.Bind("Diagnostics", "VerboseLogging", false, "Write detailed diagnostic lines to the BepInEx log (every wheel open, every key sent, startup patches) and a reflection dump of the game's input/radial classes next to entries.json. Leave off for normal play; turn on when reporting a problem. Warnings and errors are always logged.");
            ShowWarningsInGame = Config.Bind("Diagnostics", "ShowWarningsInGame", true, "Also show important warnings (for example an entry with invalid keys) in the top-left corner of the screen.");
            DumpUiKey = Config.Bind("Diagnostics", "DumpUiKey", new KeyboardShortcut(KeyCode.F10), "Only with VerboseLogging on: press this key while a radial wheel (the game's or ours) is open, and the state of the wheel and the list of all visible UI objects is written to BepInEx/config/RadialHub/ui_dump.txt. Used to find the game's info windows (armor, weight, item info) that appear next to the wheel.");

            Presets.EnsureFolders();
            // Writes all bound entries, including migrated values and new defaults, so the file
            // lists every current key.
            Config.Save();

            // DontDestroyOnLoad keeps this object and its components alive across scene loads.
            var go = new GameObject(Name);
            DontDestroyOnLoad(go);
            go.AddComponent<RadialMenu>();
            go.AddComponent<RadialEditor>();
            // InjectionProbe and the diagnostic dump depend on VerboseLogging as it stands at
            // startup; turning it on later adds neither until the next start.
            if (VerboseLogging.Value) go.AddComponent<InjectionProbe>();
            Log.LogInfo($"RadialHub loaded. Open key: {OpenKey.Value}");
            if (VerboseLogging.Value) Diagnostics.Dump();

            // Apply patches only after everything above is set up, so a patch prefix that
            // fires immediately can never see a half-initialized plugin.
            var harmony = new Harmony(Guid);
            // Each patch class is patched on its own, so one missing game method disables only
            // that class. The failures are counted for the summary warning.
            int failed = 0;
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
            {
                // Inherited [HarmonyPatch] attributes count too. A class whose Prepare returns
                // false is skipped by Harmony without being counted as failed.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                {
                    try { harmony.CreateClassProcessor(t).Patch(); Verbose("Patched: " + t.Name); }
                    catch (Exception e) { failed++; Log.LogError($"PATCH FAILED: {t.Name} -> {e.Message}"); }
                }
            }
            if (failed > 0) Log.LogWarning(failed + " patch(es) failed, so the game may have changed. Some RadialHub features (shortcuts, camera lock, native wheel) may not work. Please report the PATCH FAILED lines above.");
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), nameof(UnityEngine.Input.GetKeyDown), new Type[] { typeof(KeyCode) })]
    internal static class Patch_GetKeyDown
    {
        // While KeyGate.Reading is set, the real result is left untouched. Otherwise
        // KeyGate.Filter gets the caller label, the key, the real result and whether InputInjector
        // has the key in Down, and its answer replaces the result. The editor's block is applied
        // last, so it overrides a true result from injection.
        static void Postfix(KeyCode key, ref bool __result)
        {
            if (KeyGate.Reading) return;
            __result = KeyGate.Filter("Input.GetKeyDown", key, __result, InputInjector.Down.Contains(key));
            if (RadialEditor.BlocksKeys(key)) __result = false;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), nameof(UnityEngine.Input.GetKey), new Type[] { typeof(KeyCode) })]
    internal static class Patch_GetKey
    {
        // Same sequence as GetKeyDown, but uses the injector's Held set so a sent key stays
        // pressed across frames.
        static void Postfix(KeyCode key, ref bool __result)
        {
            if (KeyGate.Reading) return;
            __result = KeyGate.Filter("Input.GetKey", key, __result, InputInjector.Held.Contains(key));
            if (RadialEditor.BlocksKeys(key)) __result = false;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), nameof(UnityEngine.Input.GetKeyUp), new Type[] { typeof(KeyCode) })]
    internal static class Patch_GetKeyUp
    {
        // Same sequence, using the injector's Up set for the frame a sent key is released.
        static void Postfix(KeyCode key, ref bool __result)
        {
            if (KeyGate.Reading) return;
            __result = KeyGate.Filter("Input.GetKeyUp", key, __result, InputInjector.Up.Contains(key));
            if (RadialEditor.BlocksKeys(key)) __result = false;
        }
    }

    [HarmonyPatch]
    internal static class Patch_ZInputKeys
    {
        /// <summary>
        /// Collects the static bool overloads of ZInput.GetKey, GetKeyDown and GetKeyUp that take
        /// (KeyCode, bool). A name that fails to resolve is just left out.
        /// </summary>
        static System.Collections.Generic.List<MethodBase> Find()
        {
            var list = new System.Collections.Generic.List<MethodBase>();
            foreach (string name in new[] { "GetKey", "GetKeyDown", "GetKeyUp" })
            {
                try
                {
                    MethodInfo m = AccessTools.Method(typeof(ZInput), name, new Type[] { typeof(KeyCode), typeof(bool) });
                    if (m != null && m.IsStatic && m.ReturnType == typeof(bool)) list.Add(m);
                }
                catch (Exception) { }
            }
            return list;
        }
        /// <summary>
        /// With no matching overload, Prepare returns false and Harmony skips this class instead of
        /// failing.
        /// </summary>
        static bool Prepare() { return Find().Count > 0; }
        static IEnumerable<MethodBase> TargetMethods() { return Find(); }

        /// <summary>
        /// Unlike the Input patches, this one can only turn true into false and never adds injected
        /// keys. A false result stays false, and the editor's block is checked first and ends the
        /// call.
        /// </summary>
        static void Postfix(KeyCode key, ref bool __result)
        {
            if (KeyGate.Reading) return;
            if (RadialEditor.BlocksKeys(key)) { __result = false; return; }
            if (__result) __result = KeyGate.FilterSystem("ZInput.GetKey", key, true);
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class Patch_TakeInput
    {
        /// <summary>
        /// While our wheel or the editor is open, the player takes no input, so keys and clicks
        /// meant for the wheel don't also act in the game.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            if (RadialMenu.IsOpen || RadialEditor.IsOpen) __result = false;
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseDelta))]
    internal static class Patch_MouseDelta
    {
        /// <summary>
        /// A zero mouse delta while the wheel or editor is open keeps the camera still while the
        /// cursor moves.
        /// </summary>
        static void Postfix(ref Vector2 __result)
        {
            if (RadialMenu.IsOpen || RadialEditor.IsOpen) __result = Vector2.zero;
        }
    }

    [HarmonyPatch]
    internal static class Patch_MouseScroll
    {
        /// <summary>
        /// Resolved once in Prepare and cached here for TargetMethod to return.
        /// </summary>
        static MethodInfo method;
        static bool Prepare()
        {
            try { method = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel)); }
            catch (Exception) { method = null; }
            // The class is skipped when the method is missing or does not return float, since the
            // postfix writes a float result.
            return method != null && method.ReturnType == typeof(float);
        }
        static MethodBase TargetMethod() { return method; }
        static void Postfix(ref float __result)
        {
            // Scrolling is cleared only for the editor, not for the wheel.
            if (RadialEditor.IsOpen) __result = 0f;
        }
    }
}
