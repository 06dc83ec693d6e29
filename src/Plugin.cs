/*
 * Sets up a BepInEx plugin for radial wheels: Awake binds every setting, carries values over from
 * an older config file and from older section or key names, creates one persistent object holding
 * the wheel and editor components, then applies each Harmony patch class in the assembly. The
 * Input postfixes make keys listed in InputInjector's Down, Held and Up sets read as pressed for
 * every caller, including OpenKeyUtil. The remaining patches read RadialMenu.IsOpen and
 * RadialEditor.IsOpen to hide player input, mouse turning and scrolling from the game while a
 * wheel or the editor is open. Because migration compares against a snapshot of the file taken
 * before any Bind, Awake's order of steps matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RadialHub
{
    /// <summary>
    /// Shared helpers for reading the open key of a wheel.
    /// </summary>
    internal static class OpenKeyUtil
    {
        /// <summary>
        /// True when every key in the wheel's Modifiers is held, and also true when it has none, so
        /// a plain key needs no modifiers.
        /// </summary>
        static bool ModifiersHeld(Wheel w)
        {
            foreach (KeyCode c in w.Modifiers)
                if (!Input.GetKey(c)) return false;
            return true;
        }
        /// <summary>
        /// A press counts only on the frame the main key goes down while all modifiers are held; a
        /// null wheel or a main key of KeyCode.None never counts.
        /// </summary>
        public static bool IsDown(Wheel w)
        {
            if (w == null) return false;
            var k = w.MainKey;
            return k != KeyCode.None && Input.GetKeyDown(k) && ModifiersHeld(w);
        }
        /// <summary>
        /// Unlike IsDown, modifiers are not checked here or in IsUp, so the wheel sees the main key
        /// held or released even after a modifier is let go first.
        /// </summary>
        public static bool IsPressed(Wheel w)
        {
            if (w == null) return false;
            var k = w.MainKey;
            return k != KeyCode.None && Input.GetKey(k);
        }
        public static bool IsUp(Wheel w)
        {
            if (w == null) return false;
            var k = w.MainKey;
            return k != KeyCode.None && Input.GetKeyUp(k);
        }
    }

    /// <summary>
    /// The same Guid is also the Harmony instance id used in Awake.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "pellaza.radialhub";
        /// <summary>
        /// Only the name of the config file whose settings MigrateOldConfigFile copies into the
        /// current one.
        /// </summary>
        const string OldGuid = "yourname.radialhub";
        public const string Name = "RadialHub";
        public const string Version = "1.0.3";

        /// <summary>
        /// The config entries are static so the patch classes and the other components can read
        /// them; each is null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> OpenKey;
        internal static ConfigEntry<float> Deadzone;
        internal static ConfigEntry<float> Sensitivity;
        internal static ConfigEntry<bool> UseNativeWheel;
        internal static ConfigEntry<int> Slots;
        internal static ConfigEntry<CloseMode> WheelCloseMode;
        internal static ConfigEntry<bool> InstantClose;
        internal static ConfigEntry<bool> SendDuringCloseAnimation;
        internal static ConfigEntry<float> WheelScale;
        internal static ConfigEntry<bool> UseCustomColor;
        internal static ConfigEntry<Color> WheelColor;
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
        /// Assigned first in Awake so that every later step of Awake, and the patches, can log.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// The null check keeps this silent when it runs before VerboseLogging has been bound.
        /// </summary>
        internal static void Verbose(string msg)
        {
            if (VerboseLogging != null && VerboseLogging.Value) Log.LogInfo(msg);
        }

        /// <summary>
        /// The warning is always written to the log; showInGame only decides whether it is also
        /// shown on screen.
        /// </summary>
        internal static void Warn(string msg, bool showInGame = false)
        {
            Log.LogWarning(msg);
            if (!showInGame) return;
            if (RadialEditor.IsOpen) { RadialEditor.Notify("Warning: " + msg); return; }   // while editing there is a notification area
            // The ShowWarningsInGame setting only gates the HUD message; the editor notification
            // above is shown whatever it is set to.
            if (ShowWarningsInGame == null || !ShowWarningsInGame.Value) return;
            // Exceptions from the HUD call are swallowed so that showing a warning can never break
            // the code that reported it.
            try
            {
                // With no local player, for example in the main menu, only the log line remains.
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "RadialHub: " + msg);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// color is always filled, with white before WheelColor is bound; the return value alone
        /// says whether the caller should apply it.
        /// </summary>
        internal static bool TryGetWheelColor(out Color color)
        {
            color = WheelColor != null ? WheelColor.Value : Color.white;
            return UseCustomColor != null && UseCustomColor.Value;
        }

        /// <summary>
        /// Minimal INI reader that maps "Section/Key" to the trimmed raw value, so "[General]"
        /// followed by "ToggleMode = false" yields "General/ToggleMode" -&gt; "false"; a missing
        /// file gives an empty map.
        /// </summary>
        static Dictionary<string, string> ReadRawConfig(string path)
        {
            var result = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(path)) return result;
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string l = raw.Trim();
                    // Blank lines and '#' comment lines are skipped; a key seen before any section
                    // header is stored under an empty section, as "/Key".
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    if (l.StartsWith("[") && l.EndsWith("]")) { section = l.Substring(1, l.Length - 2).Trim(); continue; }
                    int eq = l.IndexOf('=');
                    // Lines with no '=' or with nothing before it are not settings and are
                    // skipped; a repeated key keeps the last value.
                    if (eq <= 0) continue;
                    result[section + "/" + l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
                }
            }
            catch (Exception) { }
            // On an exception the pairs gathered so far are returned, which is empty when the file
            // read itself fails.
            return result;
        }

        /// <summary>
        /// Snapshot of the file as it was before any Bind, so the migration steps can tell which
        /// keys the file really contained.
        /// </summary>
        Dictionary<string, string> rawBefore = new Dictionary<string, string>();

        /// <summary>
        /// Copies a value from an older section into a newly bound entry of the same key, unless
        /// the file already has the key in its new section. Example: the file has
        /// "General/Slots=12" but no "Appearance/Slots", so Slots is set from "12". Any exception
        /// is swallowed and the bound default stays.
        /// </summary>
        void Migrate<T>(ConfigEntry<T> entry, string oldSection)
        {
            try
            {
                if (rawBefore.ContainsKey(entry.Definition.Section + "/" + entry.Definition.Key)) return;
                string v;
                if (rawBefore.TryGetValue(oldSection + "/" + entry.Definition.Key, out v))
                    entry.SetSerializedValue(v);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Turns the old boolean ToggleMode into CloseMode: "false" in any letter case becomes
        /// ReleaseToUse, any other value becomes Toggle; it is skipped once CloseMode exists in the
        /// file.
        /// </summary>
        void MigrateToggleMode()
        {
            try
            {
                if (rawBefore.ContainsKey("General/CloseMode")) return;
                string v;
                if (rawBefore.TryGetValue("General/ToggleMode", out v))
                    WheelCloseMode.Value = string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)
                        ? CloseMode.ReleaseToUse : CloseMode.Toggle;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies the old file only when the current file does not exist and the old one does, so
        /// existing settings are never overwritten. Reload makes the config read the copied values.
        /// </summary>
        void MigrateOldConfigFile()
        {
            try
            {
                string old = Path.Combine(BepInEx.Paths.ConfigPath, OldGuid + ".cfg");
                string now = Config.ConfigFilePath;
                if (File.Exists(now) || !File.Exists(old)) return;
                File.Copy(old, now);
                Config.Reload();
                Logger.LogInfo("Copied the settings of the old config file " + Path.GetFileName(old) + " to " + Path.GetFileName(now));
            }
            catch (Exception e) { Logger.LogWarning("Could not copy the old config file: " + e.Message); }
        }

        /// <summary>
        /// Awake order: copy the old file, snapshot it, bind the entries, migrate, save, create the
        /// components, then patch.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            // Has to run before the snapshot below so rawBefore reflects the copied settings.
            MigrateOldConfigFile();
            // Read before the Bind calls so that keys added by binding do not look as if the user
            // had set them.
            rawBefore = ReadRawConfig(Config.ConfigFilePath);
            OpenKey = Config.Bind("General", "OpenKey",
                new KeyboardShortcut(KeyCode.F), "Key used to open the MAIN radial menu (other wheels have their own keys, set in the editor). Accepts a key name from Unity's KeyCode list (e.g. F, G, Mouse3, Tab), optionally with modifiers, e.g. 'LeftAlt + F'.");
            WheelCloseMode = Config.Bind("General", "CloseMode", CloseMode.Toggle,
                "How the native wheel opens and closes. Applies to the main wheel; every other wheel can use its own mode (set in the editor).\n"
                + "Toggle: behaves like the G wheel. A short tap opens it and it stays open (click an entry, press the key again or Esc to close). If 'Release to use' is on in the game's settings, holding the key and releasing picks the hovered entry.\n"
                + "ReleaseToUse: hold the key to keep the wheel open; releasing the key uses the entry under the cursor.\n"
                + "HoldOpen: the wheel stays open while the key is held. Clicking an entry sends its shortcut but does not close the wheel (hold the click to keep the shortcut pressed). Releasing the key closes the wheel and uses the entry under the cursor.");
            ShowEditorTile = Config.Bind("General", "ShowEditorTile", true,
                "Show the 'Edit wheel' tile as the first tile of the native wheel's top level. It opens the in-game editor for your shortcuts. Turn it off when you are done editing (the editor key below still works).");
            EditorKey = Config.Bind("General", "EditorKey",
                new KeyboardShortcut(KeyCode.None), "Optional key that opens the in-game editor directly (also works with the built-in wheel). None = not used.");
            // Values outside 0 to 0.9 are clamped by the acceptable range.
            Deadzone = Config.Bind("General", "Deadzone", 0.25f, new ConfigDescription("Built-in wheel only: fraction of the wheel radius where nothing is selected.", new AcceptableValueRange<float>(0f, 0.9f)));
            Sensitivity = Config.Bind("General", "Sensitivity", 0.05f, "Built-in wheel only: mouse movement to wheel movement scale.");
            SendDuringCloseAnimation = Config.Bind("General", "SendDuringCloseAnimation", false,
                "Native wheel only, experimental: send shortcuts while the wheel is still fading out instead of waiting until it has completely closed (after SendDelaySeconds). "
                + "Works for keys read by other mods (and the console), but the game ignores gameplay keys such as sitting (X) until its wheel has closed (about 0.3 s). "
                + "Single entries can override this with \"early\": true/false in entries.json.");
            SendDelaySeconds = Config.Bind("General", "SendDelaySeconds", 0f, new ConfigDescription(
                "Native wheel, used when SendDuringCloseAnimation is true: seconds to wait after you pick a tile before its shortcut is sent. 0 = right away.",
                new AcceptableValueRange<float>(0f, 2f)));
            InstantClose = Config.Bind("General", "InstantClose", false, "Native wheel only: close the wheel immediately after you pick an entry (no closing animation).");
            SendDelayFrames = Config.Bind("General", "SendDelayFrames", 1, new ConfigDescription("Native wheel only: frames to wait after the wheel has fully closed before the shortcut is sent. Lower is faster; raise it if shortcuts that need free player control get ignored.", new AcceptableValueRange<int>(0, 10)));
            UseNativeWheel = Config.Bind("Appearance", "UseNativeWheel", true, "Show the entries inside Valheim's own radial menu (same look as the G wheel). Set to false to use RadialHub's simpler built-in wheel instead.");
            Slots = Config.Bind("Appearance", "Slots", 8,
                new ConfigDescription("Number of slots on the first page of the native wheel (for the main wheel and for every wheel set to 'Main wheel style'). Unused slots stay empty. If you have more entries than slots, every entry still gets its own slot. Groups always show exactly as many tiles as they have entries (plus the back tile).", new AcceptableValueRange<int>(2, 24)));
            WheelScale = Config.Bind("Appearance", "WheelScale", 1f, new ConfigDescription("Size of the wheel as a multiplier (1 = normal size). Applies to the native and the built-in wheel.", new AcceptableValueRange<float>(0.5f, 2f)));
            UseCustomColor = Config.Bind("Appearance", "UseCustomColor", false, "Turn on to use WheelColor below. Off = the original colors.");
            WheelColor = Config.Bind("Appearance", "WheelColor", new Color(0.23f, 0.16f, 0.06f, 1f),
                "Color of the wheel tiles (used when UseCustomColor is on). The A (alpha) value sets how see-through the tiles are compared with the original look: 100% = original transparency, lower = more transparent.");
            // Both calls need their entries bound first; these two settings are looked up under
            // the General section as well.
            Migrate(UseNativeWheel, "General");
            Migrate(Slots, "General");
            // Has to follow the CloseMode bind above, which sets WheelCloseMode.
            MigrateToggleMode();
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
            EditorErrorColor = Config.Bind("Editor", "ErrorTextColor", new Color(1f, 0.45f, 0.40f, 1f), "Color of error messages (for example keys that are not valid).");
            EditorTitleBarColor = Config.Bind("Editor", "TitleBarColor", new Color(0.24f, 0.18f, 0.08f, 1f), "Background of the title bar at the top of the editor and icon picker windows.");
            EditorTitleTextColor = Config.Bind("Editor", "TitleTextColor", new Color(1f, 0.78f, 0.25f, 1f), "Color of the window name in the title bar.");
            VerboseLogging = Config.Bind("Diagnostics", "VerboseLogging", false, "Write detailed diagnostic lines to the BepInEx log (every wheel open, every key sent, startup patches) and a reflection dump of the game's input/radial classes next to entries.json. Leave off for normal play; turn on when reporting a problem. Warnings and errors are always logged.");
            ShowWarningsInGame = Config.Bind("Diagnostics", "ShowWarningsInGame", true, "Also show important warnings (for example an entry with invalid keys) in the top-left corner of the screen.");
            DumpUiKey = Config.Bind("Diagnostics", "DumpUiKey", new KeyboardShortcut(KeyCode.F10), "Only with VerboseLogging on: press this key while a radial wheel (the game's or ours) is open, and the state of the wheel and the list of all visible UI objects is written to BepInEx/config/RadialHub/ui_dump.txt. Used to find the game's info windows (armor, weight, item info) that appear next to the wheel.");

            // Creates the icon, bundled preset and user preset folders; each folder that fails is
            // logged and skipped.
            Presets.EnsureFolders();
            // Writes every bound entry to the file, including values set by migration and defaults
            // for keys that were missing.
            Config.Save();

            // One object holds the components and is kept across scene loads, so the wheel and
            // editor stay available.
            var go = new GameObject(Name);
            DontDestroyOnLoad(go);
            go.AddComponent<RadialMenu>();
            go.AddComponent<RadialEditor>();
            // VerboseLogging is read only once here, so turning it on later adds neither the probe
            // nor the dump until the next start.
            if (VerboseLogging.Value) go.AddComponent<InjectionProbe>();
            Log.LogInfo("RadialHub loaded. Open key: " + OpenKey.Value);
            if (VerboseLogging.Value) Diagnostics.Dump();

            // Each patch class is applied on its own so that one failed target does not stop the
            // others; failures are counted and reported once below.
            var harmony = new Harmony(Guid);
            int patchFailures = 0;
            // Picks every type in this assembly carrying a HarmonyPatch attribute, including the
            // classes whose targets are resolved in Prepare.
            foreach (var t in typeof(Plugin).Assembly.GetTypes())
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                {
                    try { harmony.CreateClassProcessor(t).Patch(); Verbose("Patched: " + t.Name); }
                    catch (Exception e) { patchFailures++; Log.LogError("PATCH FAILED: " + t.Name + " -> " + e.Message); }
                }
            // The count only decides whether the summary warning is written; each failure has
            // already been logged with its class name.
            if (patchFailures > 0) Log.LogWarning(patchFailures + " patch(es) failed, so the game may have changed. Some RadialHub features (shortcuts, camera lock, native wheel) may not work. Please report the PATCH FAILED lines above.");
        }
    }

    /// <summary>
    /// The postfix can only turn false into true, so a real key press is never hidden; injected
    /// keys count for every caller of Input.GetKeyDown(KeyCode).
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.Input), "GetKeyDown", new Type[] { typeof(KeyCode) })]
    static class Patch_GetKeyDown { static void Postfix(KeyCode key, ref bool __result) { if (!__result && InputInjector.Down.Contains(key)) __result = true; } }

    /// <summary>
    /// Same rule for held keys: a key in InputInjector.Held reads as held.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.Input), "GetKey", new Type[] { typeof(KeyCode) })]
    static class Patch_GetKey { static void Postfix(KeyCode key, ref bool __result) { if (!__result && InputInjector.Held.Contains(key)) __result = true; } }

    /// <summary>
    /// Same rule for release: a key in InputInjector.Up reads as released.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.Input), "GetKeyUp", new Type[] { typeof(KeyCode) })]
    static class Patch_GetKeyUp { static void Postfix(KeyCode key, ref bool __result) { if (!__result && InputInjector.Up.Contains(key)) __result = true; } }

    /// <summary>
    /// The postfix only forces false, so when nothing is open the game's own answer stands.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    static class Patch_TakeInput
    {
        // Freeze the player while a wheel or the editor is open.
        static void Postfix(ref bool __result) { if (RadialMenu.IsOpen || RadialEditor.IsOpen) __result = false; }
    }

    /// <summary>
    /// Applies while the editor is open as well as while a wheel is open.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
    static class Patch_MouseDelta
    {
        // The game turns the character based on mouse movement. While a wheel is open the mouse
        // still moves (we use it to point at the entries), so report "no movement" to the game.
        static void Postfix(ref Vector2 __result) { if (RadialMenu.IsOpen || RadialEditor.IsOpen) __result = Vector2.zero; }
    }

    /// <summary>
    /// The target is found at run time: when Prepare returns false Harmony skips this class.
    /// </summary>
    [HarmonyPatch]
    static class Patch_MouseScroll
    {
        // Scroll does not zoom the camera while our editor is open.
        static System.Reflection.MethodInfo method;
        /// <summary>
        /// Accepts the method only when it exists and returns float, which the float postfix below
        /// needs.
        /// </summary>
        static bool Prepare()
        {
            try { method = AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel"); }
            catch (Exception) { method = null; }
            return method != null && method.ReturnType == typeof(float);
        }
        /// <summary>
        /// Returns the method that Prepare stored.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod() { return method; }
        /// <summary>
        /// Only the editor blocks scrolling; an open wheel leaves it to the game.
        /// </summary>
        static void Postfix(ref float __result) { if (RadialEditor.IsOpen) __result = 0f; }
    }

    /// <summary>
    /// With no target in the attribute, Prepare and TargetMethods decide which methods are patched,
    /// possibly several.
    /// </summary>
    [HarmonyPatch]
    static class Patch_PlayerControllerInput
    {
        // Some mods add their own PlayerController type with a TakeInput method that returns bool.
        // Block that input as well while the editor is open. Skipped when no such type exists.
        static List<System.Reflection.MethodBase> Find()
        {
            var found = new List<System.Reflection.MethodBase>();
            try
            {
                // When no loaded type has this name an empty list comes back and the class is
                // skipped.
                var type = AccessTools.TypeByName("PlayerController");
                if (type == null) return found;
                // DeclaredOnly limits the scan to methods declared on that type itself, not
                // inherited ones.
                var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;
                foreach (var mi in type.GetMethods(flags))
                    if (mi.Name == "TakeInput" && mi.ReturnType == typeof(bool)) found.Add(mi);
            }
            catch (Exception) { }
            return found;
        }
        /// <summary>
        /// Find runs again here and in TargetMethods, each time scanning the type anew.
        /// </summary>
        static bool Prepare() { return Find().Count > 0; }
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() { return Find(); }
        /// <summary>
        /// Like the scroll patch, this blocks input only while the editor is open, not while a
        /// wheel is open.
        /// </summary>
        static void Postfix(ref bool __result) { if (RadialEditor.IsOpen) __result = false; }
    }
}
