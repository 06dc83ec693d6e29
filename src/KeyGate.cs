/*
 * Decides, for every hooked key, button and input-action read, whether the pressed state reaches
 * the code that asked. Caller walks the stack and maps the first meaningful frame's assembly,
 * through a cached classification, to a mod GUID, to the game (the empty string) or to null.
 * Filter and FilterSystem compare that caller with the mod a key was sent for
 * (InputInjector.OwnerOf) and with the per-key sets of linked mods in blocked and blockedBefore.
 * Each Update call swaps those two sets and rebuilds blocked from the linked shortcuts currently
 * held, with Reading raised so its own polls stay unfiltered. Button and action reads become
 * keyboard KeyCodes through cached binding lookups before going through FilterSystem.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RadialHub
{
    // Decides what a key, button or input action read reports. It hides keys the wheel sends for one mod from
    // the game and from other mods, and hides the shortcut keys of linked mods from the other mods.
    internal static class KeyGate
    {
        const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Raised only inside Update's polling loop; FilterButton, FilterZInputKey and FilterAction
        /// pass the state through unchanged while it is set.
        /// </summary>
        public static bool Reading;

        // Every assembly is classified once: as plumbing, as the game, as a mod (by its GUID) or as other.
        const string Plumbing = "\x01plumbing";
        /// <summary>
        /// Game and Other are stored in assemblyKind beside plugin GUIDs; Caller turns Game into
        /// the empty string and walks past Other the way it walks past plumbing.
        /// </summary>
        const string Game = "\x01game";
        const string Other = "\x01other";
        /// <summary>
        /// Matched case-insensitively against the start of the assembly name, so "UnityEngine"
        /// covers every UnityEngine.* module and "Unity." covers the Unity.* packages.
        /// </summary>
        static readonly string[] PlumbingPrefixes = new string[]
        {
            "System", "mscorlib", "netstandard", "Microsoft", "UnityEngine", "Unity.", "BepInEx",
            "0Harmony", "HarmonyXInterop", "MonoMod", "Mono.", "Newtonsoft",
        };
        /// <summary>
        /// Filled by KindOf and never cleared: an assembly keeps the kind it was given on first
        /// sight for the rest of the session.
        /// </summary>
        static readonly Dictionary<Assembly, string> assemblyKind = new Dictionary<Assembly, string>();

        /// <summary>
        /// Memoised Classify, so the plugin scan and folder lookups run once per assembly rather
        /// than on every filtered read.
        /// </summary>
        static string KindOf(Assembly assembly)
        {
            string kind;
            if (assemblyKind.TryGetValue(assembly, out kind)) return kind;
            kind = Classify(assembly);
            assemblyKind[assembly] = kind;
            return kind;
        }

        // This mod's own assembly counts as plumbing.
        static string Classify(Assembly assembly)
        {
            if (assembly == typeof(KeyGate).Assembly) return Plumbing;
            // The game mods BepInEx knows about are certain: the assembly is theirs, whatever it is called.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                if (info.Instance != null && info.Instance.GetType().Assembly == assembly) return info.Metadata.GUID;
            // The name rules below apply only to assemblies that hold no loaded plugin instance.
            string name = assembly.GetName().Name;
            // Checked before the general assembly_ prefix, so assembly_utils is plumbing rather
            // than game code.
            if (name.Equals("assembly_utils", StringComparison.OrdinalIgnoreCase)) return Plumbing;
            // Any other assembly_ name and Assembly-CSharp are game code, which Caller reports as
            // the empty string.
            if (name.StartsWith("assembly_", StringComparison.OrdinalIgnoreCase) || name == "Assembly-CSharp") return Game;
            foreach (string prefix in PlumbingPrefixes)
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return Plumbing;
            // Anything else belongs to the mod whose folder it was shipped in, if there is exactly one.
            return PluginOfFolder(assembly) ?? Other;
        }

        // The lower-case name of the mods subfolder the assembly was shipped in, or null when there is none.
        static string ModFolder(string path)
        {
            // Any path error from GetFullPath ends as null, the same answer as a file outside the
            // plugins folder.
            try
            {
                if (string.IsNullOrEmpty(path)) return null;
                // Trailing separators are trimmed and exactly one appended, so the prefix test
                // needs a whole folder name: a sibling folder such as plugins2 does not match.
                string root = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;

                // Example: plugins/Foo/lib/Bar.dll leaves rest "Foo/lib/Bar.dll" and gives "foo";
                // a dll lying directly in plugins has no separator in rest and gives null.
                string rest = full.Substring(root.Length);
                int end = rest.IndexOfAny(new[] { '\\', '/' });
                return end < 0 ? null : rest.Substring(0, end).ToLowerInvariant();
            }
            catch (Exception) { return null; }
        }

        // An assembly shipped in a mod's folder is that mod's code.
        static string PluginOfFolder(Assembly assembly)
        {
            string folder;
            // Dynamic assemblies have no file location, so they never get a folder; a throwing
            // Location also ends as null.
            try { folder = assembly.IsDynamic ? null : ModFolder(assembly.Location); }
            catch (Exception) { return null; }
            if (folder == null) return null;

            string owner = null;
            // Plugins lying directly in the plugins folder get null from ModFolder and never
            // match, since folder is non-null here.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                if (ModFolder(info.Location) == folder)
                {
                    if (owner != null) return null;   // one folder, two GUIDs: let someone else decide
                    owner = info.Metadata.GUID;
                }
            // null when no plugin shares the folder; Classify then falls back to Other.
            return owner;
        }

        // The mod on whose behalf the current call runs. "" means the game (or some unknown, probably natively
        // compiled, code). null means the caller could not be identified.
        // Wrapper frames of the game's own input layer (ZInput is the game's wrapper, never the caller):
        // any part of the stack below them answers for the call instead.
        public static string Caller()
        {
            // pastWrappers turns true once the walk leaves the hook's own frames (the first DMD
            // frame, a ZInput frame, plumbing or Other code); after that, a frame of this mod
            // means the mod itself is reading, and it is answered as the game. Trace: a mod's
            // Update calls a hooked read, giving frames FilterSystem (own, skipped), a DMD frame
            // (wrapper), then the mod's method, whose GUID is returned.
            bool pastWrappers = false;
            // Only the first DMD frame is treated as a wrapper; later ones fall through to the
            // declaring-type checks.
            bool dmdFrameSeen = false;
            // Thirty frames bound the cost; a stack with no mod or game frame within them gives
            // null.
            for (int i = 1; i < 30; i++)   // frame 0 is this method
            {
                System.Diagnostics.StackFrame frame;
                // Skipping file information keeps each frame cheap; an exception while building a
                // frame makes the caller unknown.
                try { frame = new System.Diagnostics.StackFrame(i, false); }
                catch (Exception) { return null; }
                MethodBase method = frame.GetMethod();
                // Frames without a method are skipped, not taken as the end of the stack.
                if (method == null) continue;

                // The first dynamic (DMD) frame counts as a wrapper; the walk carries on below it.
                if (!dmdFrameSeen && method.Name.StartsWith("DMD<", StringComparison.Ordinal))
                {
                    dmdFrameSeen = true;
                    pastWrappers = true;
                    continue;
                }

                Type declaring = method.DeclaringType;
                // Methods without a declaring type, such as dynamic methods after the first DMD
                // frame, are skipped.
                if (declaring == null) continue;

                // ZInput is the game's wrapper, not a caller; every frame below it is, including Unity's own.
                if (declaring.Name == "ZInput" || (declaring.FullName != null && declaring.FullName.StartsWith("ZInput+", StringComparison.Ordinal)))
                {
                    pastWrappers = true;
                    continue;
                }

                // This mod's own frames are skipped, unless a wrapper came before them.
                if (declaring.Assembly == typeof(KeyGate).Assembly)
                {
                    if (pastWrappers) return "";
                    continue;
                }

                string kind = KindOf(declaring.Assembly);
                // Engine, framework and unattributed code is walked past like a wrapper, so the
                // search continues to whoever called it.
                if (kind == Plumbing || kind == Other) { pastWrappers = true; continue; }
                // Game code answers as the empty string; any other cached kind is a plugin GUID.
                if (kind == Game) return "";
                return kind;
            }
            return null;
        }

        // Some reads are polled every frame: keep each distinct message down to one line per session.
        static readonly HashSet<string> logged = new HashSet<string>();

        static string Trace()
        {
            // Starting at 2 skips TraceFrom and Trace, so the text begins at the method that
            // called Trace.
            return TraceFrom(2);
        }

        static string TraceFrom(int start)
        {
            StringBuilder sb = new StringBuilder();
            // At most 14 frames, innermost first, each written as Type.Method [Assembly] and
            // joined by " <- ".
            for (int i = start; i < start + 14; i++)
            {
                System.Diagnostics.StackFrame frame;
                // An exception ends the trace early but keeps the frames already written.
                try { frame = new System.Diagnostics.StackFrame(i, false); }
                catch (Exception) { break; }
                MethodBase method = frame.GetMethod();
                if (method == null) { sb.Append(sb.Length == 0 ? "" : " <- ").Append("(no method)"); continue; }
                Type declaring = method.DeclaringType;
                sb.Append(sb.Length == 0 ? "" : " <- ")
                  .Append(declaring != null ? declaring.Name : "?").Append('.').Append(method.Name)
                  .Append(" [").Append(declaring != null ? declaring.Assembly.GetName().Name : "?").Append(']');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bound on the distinct messages kept in logged; past it, LogUnique writes nothing more
        /// for the session.
        /// </summary>
        const int logCap = 600;

        // Each distinct message is written once, and only until the cap of distinct messages is passed.
        static void LogUnique(string message)
        {
            // Nothing is recorded while verbose logging is off, so a message first seen then can
            // still be written once it is turned on.
            if (Plugin.VerboseLogging == null || !Plugin.VerboseLogging.Value) return;
            // Count is checked before Add, so the set stops growing at logCap + 1 entries; a
            // repeated message is dropped by Add returning false.
            if (logged.Count > logCap || !logged.Add(message)) return;
            Plugin.Verbose(message);
        }

        /// <summary>
        /// Follows Caller's convention: null is an unidentified caller, the empty string is the
        /// game.
        /// </summary>
        static string NameOf(string caller)
        {
            if (caller == null) return "unknown";
            if (caller.Length == 0) return "the game";
            return caller;
        }

        static void LogRead(string api, KeyCode key, string caller, string owner, string decision)
        {
            // The frame gap since InputInjector's last tap is part of the text, so each distinct
            // gap is a new message: a read two frames after sending logs "2 frame(s) after
            // sending".
            LogUnique("Read " + api + " " + key + ": asked by " + NameOf(caller) + ", sent for " + (owner ?? "nobody")
                + ", " + (Time.frameCount - InputInjector.LastTapFrame) + " frame(s) after sending -> " + decision);
        }

        /// <summary>
        /// A config entry that is not bound yet (null) counts as off; the same holds for BlockGame.
        /// </summary>
        static bool BlockOthers { get { return Plugin.BlockOtherModsOnWheelUse != null && Plugin.BlockOtherModsOnWheelUse.Value; } }
        static bool BlockGame { get { return Plugin.BlockGameOnWheelUse != null && Plugin.BlockGameOnWheelUse.Value; } }
        /// <summary>
        /// True when wheel-sent keys could be hidden (a block option on and InputInjector reports
        /// owners) or when either linked-mod set holds a key; FilterButton and FilterAction skip
        /// all key lookups while it is false.
        /// </summary>
        public static bool AnyActive { get { return ((BlockOthers || BlockGame) && InputInjector.HasOwners) || blocked.Count > 0 || blockedBefore.Count > 0; } }

        static bool IsBlockedKey(KeyCode key)
        {
            // Both sets count, so a key held at one Update stays hidden through the next Update
            // after its release and clears only at the one after that.
            return blocked.ContainsKey(key) || blockedBefore.ContainsKey(key);
        }

        static bool IsBlockedFor(KeyCode key, string mod)
        {
            HashSet<string> mods;
            return (blocked.TryGetValue(key, out mods) && mods.Contains(mod))
                || (blockedBefore.TryGetValue(key, out mods) && mods.Contains(mod));
        }

        // A key read that reports the real and the injected state separately.
        public static bool Filter(string api, KeyCode key, bool real, bool injected)
        {
            // Not pressed in either source: there is nothing to hide.
            if (!real && !injected) return false;

            // The owner is looked up only for injected state and only while a block option is on;
            // with both options off, sent keys reach every reader.
            string owner = injected && (BlockOthers || BlockGame) ? InputInjector.OwnerOf(key) : null;
            bool blockedKey = real && IsBlockedKey(key);
            // No owner and no linked mod holding the key: the read is allowed without a stack
            // walk.
            if (owner == null && !blockedKey) return true;

            string caller = Caller();
            // An unidentified caller is never filtered; the stack is logged to show where the read
            // came from.
            if (caller == null)
            {
                LogRead(api, key, null, owner, "allowed, the caller could not be identified: " + Trace());
                return true;
            }
            bool gameCode = caller.Length == 0;

            // Only the real state is hidden from the linked mod; the injected part is judged
            // separately below, so a key the wheel sent for that mod still reaches it.
            if (!gameCode && real && blockedKey && IsBlockedFor(key, caller))
            {
                LogUnique("Keyboard: " + key + " is hidden from the linked mod " + caller + " (" + api + ")");
                real = false;
            }
            if (injected && owner != null)
            {
                // Hidden only when the reader is not the owner, and then by the option for its
                // kind. Example: with BlockOthers on and BlockGame off, a key sent for mod A is
                // reported to A and to the game but not to mod B.
                bool blockThis = caller != owner && (gameCode ? BlockGame : BlockOthers);
                LogRead(api, key, caller, owner, blockThis ? "HIDDEN" : "allowed");
                if (blockThis) injected = false;
            }
            // Either surviving source keeps the key reported as down.
            return real || injected;
        }

        // A key read that only knows whether the key is down.
        public static bool FilterSystem(string api, KeyCode key, bool pressed)
        {
            if (!pressed) return false;
            // With no separate real and injected state, a held key and a sent key look the same,
            // so ownership is checked for any pressed key.
            string owner = (BlockOthers || BlockGame) ? InputInjector.OwnerOf(key) : null;
            bool blockedKey = IsBlockedKey(key);
            if (owner == null && !blockedKey) return true;

            string caller = Caller();
            if (caller == null)
            {
                LogRead(api, key, null, owner, "allowed, the caller could not be identified: " + Trace());
                return true;
            }
            bool gameCode = caller.Length == 0;

            // Ownership is settled before the linked-mod rule below, and it overrides that rule
            // for the owner.
            if (owner != null)
            {
                bool blockThis = caller != owner && (gameCode ? BlockGame : BlockOthers);
                LogRead(api, key, caller, owner, blockThis ? "HIDDEN" : "allowed");
                if (blockThis) return false;
                if (caller == owner) return true;   // the key's own use is never blocked, whatever the hide rules say
            }
            // Game code is never subject to the linked-mod rule; only mods listed for this key in
            // either set are refused.
            if (!gameCode && IsBlockedFor(key, caller))
            {
                LogUnique("Keyboard: " + key + " is hidden from the linked mod " + caller + " (" + api + ")");
                return false;
            }
            return true;
        }

        // The game's own input wrapper (ZInput buttons): every keyboard key of the button is checked.
        public static bool FilterButton(string name, bool pressed)
        {
            // Released buttons and reads made during Update's polling are returned unchanged.
            if (!pressed || Reading) return pressed;
            // While the editor is open, only buttons on Escape get through.
            if (RadialEditor.IsOpen) return KeysOfButton(name).Contains(KeyCode.Escape);
            // When no blocking could apply, the press is reported without resolving the button's
            // keys.
            if (!AnyActive) return true;

            List<KeyCode> keys = KeysOfButton(name);
            // A button whose keys cannot be resolved is let through, logged with its binding text
            // when CollectKeys recorded one.
            if (keys.Count == 0)
            {
                string text;
                bindingText.TryGetValue(name, out text);
                LogUnique("ZInput button '" + name + "' is pressed while keys are being sent, but no keyboard key of it is known (bindings: " + (text ?? "unknown") + ")");
                return true;
            }
            // One hidden key hides the whole button, whichever of its keys is actually down: a
            // button on E and Tab reads false for mod B if Tab was sent for mod A and BlockOthers
            // is on.
            foreach (KeyCode key in keys)
                if (!FilterSystem("ZInput button " + name, key, true)) return false;
            return true;
        }

        // A single key read through ZInput.
        public static bool FilterZInputKey(KeyCode key, bool pressed)
        {
            if (!pressed || Reading) return pressed;
            // When RadialEditor.BlocksKeys reports the key, the read is false before any owner or
            // linked-mod check, for the game as well.
            if (RadialEditor.BlocksKeys(key)) return false;
            // Passed as pressed, since the not-pressed case has returned above.
            return FilterSystem("ZInput key", key, true);
        }

        /// <summary>
        /// Shortcuts collected from wheel entries, one per distinct mod, main key and key set;
        /// Update polls them.
        /// </summary>
        static readonly List<Linked> linked = new List<Linked>();
        /// <summary>
        /// Starts far in the past so the first Update refreshes at once.
        /// </summary>
        static float linkedTime = -100;

        // Every keyboard shortcut of every mod invoked from a wheel, re-read every few seconds: mods may rebind
        // their keys at runtime.
        static void RefreshLinked()
        {
            linkedTime = Time.unscaledTime;
            // Rebuilt from all wheels each time, so removed links and rebound keys drop out at the
            // next refresh.
            linked.Clear();
            foreach (Wheel w in Wheels.All)
                Collect(w.entries);
        }

        static void Collect(List<Entry> list)
        {
            foreach (Entry e in list)
            {
                // Groups are walked recursively; only leaf entries are checked for a link.
                if (e.IsGroup()) { Collect(e.children); continue; }
                if (e.link == null || string.IsNullOrEmpty(e.link.mod)) continue;

                List<KeyCode> keys; string label;
                // Shortcuts that cannot be read, are empty or contain a mouse button are left out,
                // so mouse input is never hidden by this rule.
                if (!ModShortcuts.TryRead(e.link, out keys, out label) || keys.Count == 0 || ModShortcuts.HasMouse(keys)) continue;
                // The last key is taken as the main key; only it is entered in the block set.
                KeyCode main = keys[keys.Count - 1];

                // Verbose sessions describe the linked mod's input assemblies and OnGUI classes.
                DescribeMod(e.link.mod);

                // SameKeys ignores order, so one shortcut linked from several entries is stored
                // once.
                if (!linked.Exists(l => l.mod == e.link.mod && l.main == main && SameKeys(l.keys, keys)))
                    linked.Add(new Linked { mod = e.link.mod, keys = keys, main = main });
            }
        }

        // Two shortcuts are the same when they hold the same keys.
        static bool SameKeys(List<KeyCode> a, List<KeyCode> b)
        {
            // Order does not matter: [A, B] and [B, A] match, while [A, B] and [A, C] do not.
            return a.Count == b.Count && IsSubset(a, b);
        }

        static bool IsSubset(List<KeyCode> small, List<KeyCode> big)
        {
            foreach (KeyCode key in small)
                if (!big.Contains(key)) return false;
            return true;
        }

        /// <summary>
        /// mod is a plugin GUID; main is the last entry of keys.
        /// </summary>
        class Linked { public string mod; public List<KeyCode> keys; public KeyCode main; }

        // Key -> the linked mods for whom it is hidden.
        static Dictionary<KeyCode, HashSet<string>> blocked = new Dictionary<KeyCode, HashSet<string>>();

        // The previous update's set, so that reads before the next update still see it; the two are swapped
        // on every update.
        static Dictionary<KeyCode, HashSet<string>> blockedBefore = new Dictionary<KeyCode, HashSet<string>>();

        /// <summary>
        /// Sets are created on first use; a key that is the main key of two linked mods' shortcuts
        /// ends up holding both GUIDs.
        /// </summary>
        static void Block(KeyCode key, string mod)
        {
            HashSet<string> mods;
            if (!blocked.TryGetValue(key, out mods)) blocked[key] = mods = new HashSet<string>();
            mods.Add(mod);
        }

        public static void Update()
        {
            // The swap reuses both dictionaries: the last update's set becomes blockedBefore, and
            // the older one is cleared and refilled.
            Dictionary<KeyCode, HashSet<string>> spare = blockedBefore;
            blockedBefore = blocked;
            blocked = spare;
            blocked.Clear();

            // With the option off both sets end empty, so nothing stays hidden on the next read.
            if (Plugin.BlockLinkedModsOnKeyboard == null || !Plugin.BlockLinkedModsOnKeyboard.Value)
            {
                blockedBefore.Clear();
                return;
            }
            // Links are re-collected at most every three seconds of unscaled time, so a paused
            // time scale does not stop the refreshes.
            if (Time.unscaledTime - linkedTime > 3f) RefreshLinked();
            if (linked.Count == 0) return;

            // Reading is raised while the block set is derived, so its own Input.GetKey reads are not filtered.
            Reading = true;
            try
            {
                foreach (Linked l in linked)
                {
                    // Any held key of the shortcut is enough: for [LeftControl, K], holding
                    // LeftControl alone already hides K from that mod.
                    bool down = false;
                    foreach (KeyCode k in l.keys)
                        if (Input.GetKey(k)) { down = true; break; }
                    if (down) Block(l.main, l.mod);
                }
            }
            finally { Reading = false; }
        }

        /// <summary>
        /// Empty lists are cached too, so a button that did not resolve is not looked up again
        /// until the cache is cleared.
        /// </summary>
        static readonly Dictionary<string, List<KeyCode>> buttonKeys = new Dictionary<string, List<KeyCode>>();
        /// <summary>
        /// Shared empty result for a missing name; the callers here only read it.
        /// </summary>
        static readonly List<KeyCode> noKeys = new List<KeyCode>();

        // Every keyboard key that fires a ZInput button, read from the bindings of the button's InputAction.
        public static List<KeyCode> KeysOfButton(string name)
        {
            if (string.IsNullOrEmpty(name)) return noKeys;

            // Rebindings change while the game runs: re-read every so often rather than on every query.
            if (Time.unscaledTime - buttonKeysTime > 30f) { buttonKeys.Clear(); buttonKeysTime = Time.unscaledTime; }

            List<KeyCode> keys;
            if (buttonKeys.TryGetValue(name, out keys)) return keys;
            keys = new List<KeyCode>();
            try
            {
                // Looked up once and kept; null leaves every button resolving to no keys.
                if (getButtonDef == null) getButtonDef = AccessTools.Method(typeof(ZInput), "GetButtonDef");
                ZInput zinput = ZInput.instance;
                // Without a ZInput instance the button resolves to an empty list, which is cached
                // like any other result.
                object def = zinput != null && getButtonDef != null ? getButtonDef.Invoke(zinput, new object[] { name }) : null;
                if (def != null) CollectKeys(def, name, keys);
            }
            catch (Exception) { }
            // Stored even when empty or when reflection failed.
            buttonKeys[name] = keys;
            return keys;
        }

        /// <summary>
        /// Starts at zero, so the first clearing comes once unscaled time passes 30 seconds.
        /// </summary>
        static float buttonKeysTime;
        static MethodInfo getButtonDef;

        // Binding path -> keyboard KeyCode, built through the game's own KeyCodeToPath.
        static Dictionary<string, KeyCode> pathToKey;

        static void BuildPathMap()
        {
            // Compared ignoring case, so paths differing only in letter case find the same entry.
            pathToKey = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
            MethodInfo toPath = null;
            try { toPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new Type[] { typeof(KeyCode), typeof(bool) }); }
            catch (Exception) { }
            // Without KeyCodeToPath the map stays empty and AddKeyOfPath relies on parsing alone.
            if (toPath == null) return;
            foreach (KeyCode key in (KeyCode[]) Enum.GetValues(typeof(KeyCode)))
            {
                // Only keyboard KeyCodes are mapped: every value from Mouse0 up, the mouse and
                // joystick buttons, is skipped.
                if (key == KeyCode.None || (int) key >= (int) KeyCode.Mouse0) continue;
                try
                {
                    string path = toPath.Invoke(null, new object[] { key, false }) as string;
                    // When two KeyCodes give the same path, the first in Enum.GetValues order, the
                    // lower value, is kept.
                    if (!string.IsNullOrEmpty(path) && !pathToKey.ContainsKey(path)) pathToKey[path] = key;
                }
                catch (Exception) { }
            }
        }

        static void AddKeyOfPath(string path, List<KeyCode> keys)
        {
            if (string.IsNullOrEmpty(path)) return;
            // The map is built on the first path seen.
            if (pathToKey == null) BuildPathMap();

            KeyCode key;
            if (pathToKey.TryGetValue(path, out key))
            {
                if (!keys.Contains(key)) keys.Add(key);
                return;
            }
            // Only keyboard paths are parsed; mouse, gamepad and other device paths add nothing.
            if (!path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase)) return;

            // Not in the map: parse the control name after the device, also inside a "#(...)" literal.
            string control = path.Substring("<Keyboard>/".Length);
            // Example: "<Keyboard>/#(a)" leaves control "a"; the Length > 3 test keeps "#()" from
            // becoming an empty name.
            if (control.StartsWith("#(") && control.EndsWith(")") && control.Length > 3) control = control.Substring(2, control.Length - 3);
            if (control.Length == 1 && char.IsDigit(control[0])) control = "Digit" + control;   // binding paths spell digit 1 as "1", Key names it "Digit1"
            Key parsedKey;
            // Example: "<Keyboard>/space" parses case-insensitively to Key.Space, which TryKeyCode
            // turns into KeyCode.Space; a name that no Key matches adds nothing.
            if (control.Length > 0 && Enum.TryParse(control, true, out parsedKey) && parsedKey != Key.None
                && TryKeyCode(parsedKey, out key) && !keys.Contains(key)) keys.Add(key);
        }

        // Every keyboard KeyCode that an action's bindings can make it fire.
        static List<KeyCode> KeysOfInputAction(InputAction action)
        {
            List<KeyCode> keys = new List<KeyCode>();
            if (action == null) return keys;
            // A failure part-way through keeps the keys found so far.
            try
            {
                foreach (InputBinding binding in action.bindings)
                {
                    // Both the override and the default path are added, so a rebound action also
                    // reports its original key; AddKeyOfPath drops repeats.
                    AddKeyOfPath(binding.effectivePath, keys);
                    AddKeyOfPath(binding.path, keys);
                }
            }
            catch (Exception) { }
            return keys;
        }

        // The button definition is read by reflection: its InputAction comes from the ButtonAction property,
        // or from its backing field.
        static void CollectKeys(object definition, string name, List<KeyCode> keys)
        {
            InputAction action = null;
            try
            {
                Traverse def = Traverse.Create(definition);
                action = def.Property("ButtonAction").GetValue() as InputAction;
                // The backing field is read when the property lookup gives nothing.
                if (action == null) action = def.Field("<ButtonAction>k__BackingField").GetValue() as InputAction;
            }
            catch (Exception) { }
            if (action == null)
            {
                LogUnique("ZInput button '" + name + "': it has no InputAction, so its keys are not known");
                return;
            }

            keys.AddRange(KeysOfInputAction(action));

            // The effective paths are joined with "; " and kept in bindingText, which FilterButton
            // quotes when no key resolved.
            StringBuilder text = new StringBuilder();
            try { foreach (InputBinding binding in action.bindings) text.Append(binding.effectivePath).Append("; "); }
            catch (Exception) { }
            bindingText[name] = text.ToString();
        }

        /// <summary>
        /// Button name to its binding paths as text; never cleared, only overwritten when the
        /// button's keys are read again.
        /// </summary>
        static readonly Dictionary<string, string> bindingText = new Dictionary<string, string>();

        // Verbose sessions name the game buttons that sit on the keys a wheel sends.
        public static void LogKeyUsers(List<KeyCode> keys, string owner)
        {
            if (Plugin.VerboseLogging == null || !Plugin.VerboseLogging.Value) return;
            try
            {
                List<string> users = new List<string>();
                ZInput zinput = ZInput.instance;
                // m_buttons is read as a non-generic dictionary, since only its string keys are
                // needed here.
                IDictionary buttons = zinput != null ? Traverse.Create(zinput).Field("m_buttons").GetValue() as IDictionary : null;
                if (buttons != null)
                {
                    foreach (DictionaryEntry entry in buttons)
                    {
                        string button = entry.Key as string;
                        if (button == null) continue;
                        List<KeyCode> keysOfButton = KeysOfButton(button);
                        foreach (KeyCode key in keys)
                            if (keysOfButton.Contains(key)) { users.Add(button + "(" + key + ")"); break; }
                    }
                }
                LogUnique("Wheel sends " + string.Join(" + ", keys.ConvertAll(k => k.ToString()).ToArray()) + " for the mod " + owner
                    + ". Game buttons on these keys: " + (users.Count > 0 ? string.Join(", ", users.ToArray()) : "(none found)"));
            }
            catch (Exception e)
            {
                // The exception does not leave this method; it only becomes a log line.
                LogUnique("Could not list the game's buttons on the sent keys: " + e.Message);
            }
        }

        static void DescribeMod(string guid)
        {
            try
            {
                PluginInfo info;
                // Only loaded plugins with a live instance are described.
                if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info.Instance == null) return;
                Assembly asm = info.Instance.GetType().Assembly;

                List<string> inputUsed = new List<string>();
                // Referenced assemblies are matched by substring: any name containing Input or
                // IMGUI, ignoring case.
                foreach (AssemblyName reference in asm.GetReferencedAssemblies())
                    if (reference.Name.IndexOf("Input", StringComparison.OrdinalIgnoreCase) >= 0
                        || reference.Name.IndexOf("IMGUI", StringComparison.OrdinalIgnoreCase) >= 0)
                        inputUsed.Add(reference.Name);

                List<string> guiClasses = new List<string>();
                Type[] types;
                // When some types fail to load, the ones that loaded are still inspected; the
                // failed ones arrive as null and are skipped.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                // DeclaredOnly names only classes that declare OnGUI themselves, not ones that
                // inherit it.
                foreach (Type type in types)
                    if (type != null && type.GetMethod("OnGUI", AnyMember | BindingFlags.DeclaredOnly) != null)
                        guiClasses.Add(type.Name);

                // LogUnique keeps this to one line per mod while the text stays the same, though
                // Collect calls this method on every refresh.
                LogUnique("Linked mod " + guid + ": input assemblies it uses: " + (inputUsed.Count > 0 ? string.Join(", ", inputUsed.ToArray()) : "(none)")
                    + "; classes with OnGUI: " + (guiClasses.Count > 0 ? string.Join(", ", guiClasses.ToArray()) : "(none)"));
            }
            catch (Exception) { }
        }

        // The KeyCode of an input system Key, through the game's own TryKeyCodeToKey, or by name otherwise.
        public static bool TryKeyCode(Key key, out KeyCode code)
        {
            // Built on first use and never rebuilt.
            if (keyToCode == null) BuildKeyMap();
            return keyToCode.TryGetValue(key, out code);
        }

        static Dictionary<Key, KeyCode> keyToCode;

        static void BuildKeyMap()
        {
            keyToCode = new Dictionary<Key, KeyCode>();
            // null when the game has no TryKeyCodeToKey(KeyCode, out Key); every KeyCode then goes
            // by name.
            MethodInfo toKey = null;
            try { toKey = AccessTools.Method(typeof(ZInput), "TryKeyCodeToKey", new Type[] { typeof(KeyCode), typeof(Key).MakeByRefType() }); }
            catch (Exception) { }
            foreach (KeyCode code in (KeyCode[]) Enum.GetValues(typeof(KeyCode)))
            {
                if (code == KeyCode.None || (int) code >= (int) KeyCode.Mouse0) continue;

                Key key = Key.None;
                try
                {
                    if (toKey != null)
                    {
                        // The out parameter comes back through the array: args[1] holds the Key
                        // after Invoke.
                        object[] args = new object[] { code, Key.None };
                        // A false result leaves key as None, which sends the code to the name
                        // fallback.
                        if ((bool) toKey.Invoke(null, args)) key = (Key) args[1];
                    }
                }
                catch (Exception) { }

                if (key == Key.None)   // fall back to the Key of the same name
                {
                    // Example: Alpha3 becomes "Digit3" and parses as Key.Digit3; LeftControl
                    // becomes "LeftCtrl".
                    string name = code.ToString();
                    if (name == "LeftControl") name = "LeftCtrl";
                    else if (name == "RightControl") name = "RightCtrl";
                    else if (name == "Return") name = "Enter";
                    else if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
                    // A name with no matching Key leaves key as None, and the code stays out of
                    // the map.
                    Enum.TryParse(name, out key);
                }
                // When two KeyCodes give the same Key, the first in ascending KeyCode order is
                // kept.
                if (key != Key.None && !keyToCode.ContainsKey(key)) keyToCode[key] = code;
            }
        }

        public static void ProbeGameAction(string name)
        {
            // Runs only in verbose sessions while InputInjector reports owners.
            if (Plugin.VerboseLogging == null || !Plugin.VerboseLogging.Value || !InputInjector.HasOwners) return;
            // TraceFrom(3) skips TraceFrom, this method and the method that called it.
            LogUnique(name + " ran " + (Time.frameCount - InputInjector.LastTapFrame) + " frame(s) after the wheel sent keys ("
                + InputInjector.OwnersText() + "), called by: " + TraceFrom(3));
        }

        /// <summary>
        /// Keyed by action instance and cleared every 30 seconds on its own timer, apart from
        /// buttonKeys.
        /// </summary>
        static readonly Dictionary<InputAction, List<KeyCode>> actionKeys = new Dictionary<InputAction, List<KeyCode>>();
        static float actionKeysTime;

        public static bool FilterAction(string api, InputAction action, bool pressed)
        {
            // Every early exit leaves the read unchanged; no action keys are resolved while
            // AnyActive is false.
            if (!pressed || Reading || !AnyActive || action == null) return pressed;

            // An action's keys are cached and re-read every so often.
            if (Time.unscaledTime - actionKeysTime > 30f) { actionKeys.Clear(); actionKeysTime = Time.unscaledTime; }
            List<KeyCode> keys;
            // Empty key lists are cached too, so an action without a keyboard binding is allowed
            // until the cache clears.
            if (!actionKeys.TryGetValue(action, out keys)) actionKeys[action] = keys = KeysOfInputAction(action);
            foreach (KeyCode key in keys)
                if (!FilterSystem(api + " " + action.name, key, true)) return false;
            return true;
        }
    }
}
