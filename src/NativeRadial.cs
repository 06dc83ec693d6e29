/*
 * Drives the game's own radial wheel through reflection so that it shows this mod's wheel entries
 * in place of the game's. TryOpen finds the game's radial and data objects, calls the game's Open,
 * and then replaces the radial's close and release-to-use delegates. BuildInto fills the wheel
 * with cloned element tiles. It runs either when the game's config route fires or from Tick after
 * ten frames. Choosing a tile queues its keys in a pending list, which Flush sends after the wheel
 * closes, or sooner for entries marked early. LateTick keeps item tiles and the game's info
 * tooltip current. End undoes what the session changed and opens any editor request made during
 * it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RadialHub
{
    /// <summary>Opens the game's own radial wheel and fills it with the entries of a wheel.
    /// The background, the middle text and the icon shape are the ones the game has.</summary>
    internal static class NativeRadial
    {
        /// <summary>
        /// Each type is looked up by name once, when the class is first used. Any of them is null
        /// if the game has no such type, and TryOpen then refuses to open.
        /// </summary>
        private static readonly Type RadialType = AccessTools.TypeByName("Valheim.UI.RadialBase");
        private static readonly Type ElementType = AccessTools.TypeByName("Valheim.UI.RadialMenuElement");
        private static readonly Type DataType = AccessTools.TypeByName("Valheim.UI.RadialData");

        /// <summary>
        /// The game's radial instance for the current session. Every TryOpen fetches it again, and
        /// nearly every other method reads it.
        /// </summary>
        private static object radial;
        public static bool SessionActive { get; private set; }
        /// <summary>
        /// The radial's LastUsed value from before this session. End writes it back so the game
        /// keeps its own last used element.
        /// </summary>
        private static object prevLastUsed;
        /// <summary>
        /// Set to true by BuildInto. While it is false, Tick counts frames towards building the
        /// tiles itself.
        /// </summary>
        private static bool built;
        /// <summary>
        /// Counts Tick calls since the open. It is only compared with ten, once.
        /// </summary>
        private static int framesWaiting;
        private static Sprite dotSprite;
        /// <summary>
        /// The number of frames Flush still waits, after the wheel has closed, before sending keys.
        /// End sets it from SendDelayFrames.
        /// </summary>
        private static int settleFrames;

        // Keys chosen on the wheel, waiting to be sent.
        private static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// One chosen entry with its resolved keys, kept until Flush sends it.
        /// </summary>
        private class Pending
        {
            public string label;            // the wheel entry shown as sent
            public List<KeyCode> keys;
            /// <summary>
            /// Unscaled time of the choice. Flush measures both the early delay and the
            /// three-second wait for player input from this moment.
            /// </summary>
            public float chosenAt;
            public bool early;              // sent during the game's wheel close animation
            public string owner;            // the mod these keys belong to, if any
        }

        /// <summary>
        /// Unscaled time at which the wheel opened. HeldLongEnough measures the hold delay from it.
        /// </summary>
        private static float pressTime;
        /// <summary>
        /// The frame on which the wheel opened. Both replaced delegates ignore that frame.
        /// </summary>
        private static int openFrame;
        /// <summary>
        /// Set once Tick has asked the game to close early, so that Close is called at most once
        /// per session.
        /// </summary>
        private static bool forcedClose;
        /// <summary>
        /// The wheel shown in this session. Before the first TryOpen it is null, and CurrentWheel
        /// falls back to the main wheel.
        /// </summary>
        private static Wheel wheel;

        /// <summary>The wheel whose editor was chosen from the edit tile.</summary>
        private static string editorWheelName;

        // ---- the game's info window ---------------------------------------
        private static Component infoWindow;
        /// <summary>
        /// The game's info window type and its methods. UpdateInfoWindow looks them up once, and
        /// they are kept across sessions. A method the game lacks stays null, and CallInfo then
        /// skips it.
        /// </summary>
        private static Type infoType;
        private static MethodInfo infoSetTooltip;
        private static MethodInfo infoHideTooltip;
        private static MethodInfo infoSetAlpha;
        private static MethodInfo infoRefresh;
        private static MethodInfo infoResize;
        /// <summary>
        /// The height last computed by ApplyTooltip. ResizeTooltip and KeepTooltipSize reuse it.
        /// </summary>
        private static float infoTipHeight;
        private static MethodInfo infoStartResize;
        /// <summary>
        /// When the tooltip was last applied. KeepTooltipSize waits 0.6 seconds from this time.
        /// </summary>
        private static float infoApplyTime;
        /// <summary>
        /// Set when the window cannot be found or throws an exception. LateTick stops trying until
        /// EndInfoWindow clears it.
        /// </summary>
        private static bool infoFailed;
        private static bool infoStarted;
        /// <summary>
        /// Whether the window's GameObject was active before this session. EndInfoWindow restores
        /// this.
        /// </summary>
        private static bool infoPrevActive;
        /// <summary>
        /// The title and body now shown, joined by a newline, or null when none is shown.
        /// UpdateInfoWindow only touches the tooltip when this key changes.
        /// </summary>
        private static string infoShownKey;
        /// <summary>
        /// Cache for DescribeSelected: the element it last described, the time, whether it had a
        /// description, and the two texts.
        /// </summary>
        private static UnityEngine.Object descSelected;
        private static float descTime;
        private static bool descFound;
        private static string descTitle, descBody;

        /// <summary>
        /// Reads a property by name through Harmony's Traverse, which also reaches members that are
        /// not public.
        /// </summary>
        private static T Prop<T>(object o, string name)
        {
            return Traverse.Create(o).Property(name).GetValue<T>();
        }

        private static void SetProp(object o, string name, object value)
        {
            Traverse.Create(o).Property(name).SetValue(value);
        }

        /// <summary>The radial the game opens with its buttons. Null outside a game world.</summary>
        internal static object CurrentRadial() { return GetRadial(); }

        /// <summary>The game's radial data object. Null if it has not been loaded.</summary>
        internal static object CurrentData() { return GetData(); }

        // ---- open / close --------------------------------------------------

        private static object GetRadial()
        {
            // Outside a game world there is no Hud, so there is no radial either.
            if (Hud.instance == null) return null;
            return Traverse.Create(Hud.instance).Field("m_radialMenu").GetValue();
        }

        private static object GetData()
        {
            if (DataType == null) return null;
            // SO is a static field, so Traverse is given the type instead of an instance.
            return Traverse.Create(DataType).Field("SO").GetValue();
        }

        /// <summary>When RadialData.SO has not been set, run RadialData.Init ourselves with the data
        /// object of the game's RadialDataInitializer.</summary>
        private static object InitData()
        {
            try
            {
                var initType = AccessTools.TypeByName("Valheim.UI.RadialDataInitializer");
                // The Init method is only looked up when the initialiser type exists. Either one
                // missing gives up at once.
                var init = initType == null ? null
                    : AccessTools.Method(DataType, "Init", null, null);
                if (initType == null || init == null) return null;

                // The first initialiser whose _dataObject is set is passed to RadialData.Init. The
                // data is then read back through GetData, so an Init that leaves SO unset still
                // returns null.
                foreach (var candidate in Resources.FindObjectsOfTypeAll(initType))
                {
                    var data = Traverse.Create(candidate).Field("_dataObject").GetValue();
                    if (data == null) continue;
                    init.Invoke(null, new object[] { data });
                    Plugin.Verbose("Native wheel: initialised RadialData.SO manually.");
                    return GetData();
                }
            }
            catch (Exception e)
            {
                // Any reflection failure is only logged. TryOpen then reports that the data is
                // null and gives up.
                Plugin.Log.LogWarning("Native wheel: RadialData init failed: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// False while no radial has been fetched.
        /// </summary>
        private static bool IsActive() { return radial != null && Prop<bool>(radial, "Active"); }

        private static Wheel CurrentWheel() { return wheel ?? Wheels.Main; }

        public static bool TryOpen(Wheel w)
        {
            try
            {
                // None of the reflection below can work without these types, so the caller falls
                // back to its own wheel.
                if (RadialType == null || ElementType == null || DataType == null)
                {
                    Plugin.Log.LogWarning("Native wheel: game radial types not found.");
                    return false;
                }
                radial = GetRadial();
                // The data normally comes from the game. InitData is tried only when SO has not
                // been set yet.
                var data = GetData() ?? InitData();
                if (radial == null || data == null)
                {
                    Plugin.Log.LogWarning("Native wheel: Hud.m_radialMenu is " + (radial == null ? "null" : "ok")
                        + ", RadialData.SO is " + (data == null ? "null" : "ok") + ".");
                    return false;
                }
                // The wheel is already open, so nothing is rebuilt and the session state is left
                // as it is.
                if (IsActive()) return true;

                // The radial's GameObject can be inactive, and then it cannot open.
                var holder = radial as Component;
                var holderObject = holder != null ? holder.gameObject : null;
                // activeInHierarchy is also false when a parent is inactive. Only the radial's own
                // object is switched on here.
                if (holderObject != null && !holderObject.activeInHierarchy)
                {
                    Plugin.Verbose("Native wheel: radial GameObject '" + holderObject.name + "' was inactive, activating it.");
                    holderObject.SetActive(true);
                }

                var cfg = Traverse.Create(data).Field("OpenConfig").GetValue();
                if (cfg == null)
                {
                    Plugin.Log.LogWarning("Native wheel: RadialData.SO.OpenConfig is null.");
                    return false;
                }

                // The session state is set before Open, because the game's config route can call
                // BuildInto during Open. BuildInto needs the wheel, and it sets built to true.
                wheel = w;
                RadialMenu.Instance.PrepareWheel(w);
                prevLastUsed = Traverse.Create(radial).Property("LastUsed").GetValue();
                built = false;
                framesWaiting = 0;
                forcedClose = false;
                SessionActive = true;

                // The radial refuses to open while CanOpen is false, so allow it here.
                bool canOpenBefore = Prop<bool>(radial, "CanOpen");
                if (!canOpenBefore) SetProp(radial, "CanOpen", true);
                // Open() is what the game calls when its own key is pressed.
                AccessTools.Method(RadialType, "Open").Invoke(radial, new object[] { cfg, null });

                // If Open returns and the radial is not active, the game refused to open it. The
                // log lists the states that can block it, and the session is undone so the caller
                // uses its own wheel.
                if (!IsActive())
                {
                    Plugin.Log.LogWarning("Native wheel did not open. State: CanOpen before="
                        + canOpenBefore + ", CanOpen now=" + Prop<bool>(radial, "CanOpen")
                        + ", InRadialBlockingPlaceMode=" + Prop<bool>(radial, "InRadialBlockingPlaceMode")
                        + ", localPlayer=" + (Player.m_localPlayer != null)
                        + ". Falling back to the built-in wheel.");
                    SessionActive = false;
                    return false;
                }

                // Hold timing starts only once the open has succeeded.
                pressTime = Time.unscaledTime;
                openFrame = Time.frameCount;
                // The delegates are replaced after Open, on this radial instance. From then on the
                // game's calls to GetClose and GetReleaseToUse follow this session's rules.
                OverrideControls();
                ApplyScale();
                Plugin.Verbose("Native wheel opened (elements built immediately: " + built
                    + "). Timings: game input lock (InteractionDelay) = " + GameInputLock().ToString("0.000")
                    + " s, EnableToggleAnimation = " + Traverse.Create(data).Field("EnableToggleAnimation").GetValue<bool>()
                    + ", ToggleAnimDuration = " + Traverse.Create(data).Field("ToggleAnimDuration").GetValue<float>().ToString("0.000") + " s");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Native wheel failed: " + e);
                SessionActive = false;
                return false;
            }
        }

        public static void Tick()
        {
            if (!SessionActive) return;
            try
            {
                // The game closed the wheel by itself, so the session ends here, before anything
                // else runs.
                if (!IsActive()) { End(); return; }
                // Runs before the instant close, so a hold already in progress can be released in
                // this frame.
                HoldTick();

                // When an action is queued and instant close is on, close the wheel at once
                // instead of waiting for the game's close animation.
                if (pending.Count > 0 && Plugin.InstantClose.Value && !forcedClose)
                {
                    forcedClose = true;
                    // Close(bool) is overloaded, so name the parameter types.
                    var close = AccessTools.Method(RadialType, "Close", new[] { typeof(bool) });
                    // The call can close the wheel at once. When it does, End runs in this same
                    // frame and Flush sees the session as closed.
                    if (close != null) close.Invoke(radial, new object[] { true });
                    if (!IsActive()) { End(); return; }
                }

                if (!built)
                {
                    // If the game's config route has not built the elements after ten frames,
                    // build them directly.
                    if (++framesWaiting == 10)
                    {
                        Plugin.Log.LogWarning("Native wheel: vanilla config route not hit, building elements directly.");
                        BuildInto(radial, null);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Native wheel tick failed: " + e);
                End();
            }
        }

        private static void End()
        {
            // Give the game its item controls and its last used element back.
            try
            {
                if (radial != null)
                {
                    // Gives the radial back the game's item interaction controls, if the game has
                    // that helper.
                    AccessTools.Method("Valheim.UI.RadialConfigHelper:SetItemInteractionControls")
                        ?.Invoke(null, new object[] { radial });
                    // A destroyed Unity object compares equal to null while the reference is still
                    // set. In that case null is written instead of a dead object. Example: if the
                    // element kept in prevLastUsed was destroyed during the session, LastUsed is
                    // cleared.
                    var prevLastUsedObject = prevLastUsed as UnityEngine.Object;
                    SetProp(radial, "LastUsed", prevLastUsed != null && prevLastUsedObject == null ? null : prevLastUsed);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Native wheel cleanup: " + e.Message); }
            // Our entries and the group containers are our own clones. The
            // game's element lists and its group configs are never touched.
            try
            {
                // Destroys the group config clones. The back configs the game collected while
                // groups were entered are also cleared, so the next session starts at the top
                // level.
                foreach (var o in clones)
                    if (o != null) UnityEngine.Object.Destroy(o);
                if (radial != null)
                    Traverse.Create(radial).Field("m_backConfigs").Method("Clear").GetValue();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Native wheel group cleanup: " + e.Message); }
            // The group map is emptied along with the clones it was keyed by.
            clones.Clear();
            groups.Clear();
            StopHold();
            EndInfoWindow();
            SessionActive = false;
            built = false;
            // This is set only when ApplyScale scaled the radial, so a wheel that was never scaled
            // is left alone.
            if (scaledTransform != null) { scaledTransform.localScale = originalScale; scaledTransform = null; }
            forcedClose = false;
            // Flush counts these frames down before it sends keys queued for after the close.
            settleFrames = Plugin.SendDelayFrames.Value;

            // The editor is opened only once the wheel has finished closing.
            if (openEditorAfterClose)
            {
                // The flag is cleared before the editor opens, so the editor is opened only once
                // per choice.
                openEditorAfterClose = false;
                RadialEditor.Open(editorWheelName);
            }
        }

        // ---- interaction ---------------------------------------------------

        private static bool ReleaseToUseEnabled()
        {
            // Read from the game data on every call, so changes to the game's settings take effect
            // at once.
            return Traverse.Create(GetData()).Field("EnableReleaseToUseMode").GetValue<bool>();
        }

        private static float HoldDelay()
        {
            return Traverse.Create(GetData()).Field("HoldCloseDelay").GetValue<float>();
        }

        private static bool HeldLongEnough()
        {
            // Example: with a HoldCloseDelay of 0.3 and the wheel opened at 12.0, a release at
            // 12.2 does not count, but a release at 12.4 does.
            return Time.unscaledTime - pressTime > HoldDelay();
        }

        /// <summary>Replace the close and release-to-use delegates on the radial instance.</summary>
        private static void OverrideControls()
        {
            // The game's own close check is kept and asked first, so anything that closes the
            // wheel in the game still closes it.
            var origClose = Traverse.Create(radial).Property("GetClose").GetValue<Func<bool>>();
            Traverse.Create(radial).Property("GetClose").SetValue(new Func<bool>(() =>
            {
                if (origClose != null && origClose()) return true;
                // On the opening frame only the game's check applies, so the key press that opened
                // the wheel is not read as a second press.
                if (Time.frameCount <= openFrame) return false;

                // Pressing the open key again closes the wheel.
                if (OpenKeyUtil.IsDown(wheel)) return true;

                // The close mode comes from the wheel, or from the global setting when the wheel
                // has none.
                switch (Mode())
                {
                    case CloseMode.Toggle:
                        // When release-to-use is on, the same condition triggers GetReleaseToUse
                        // instead. Exactly one of the two delegates answers a release after the
                        // hold delay.
                        return !ReleaseToUseEnabled() && HeldLongEnough() && OpenKeyUtil.IsUp(wheel);
                    default:
                        var sel = Traverse.Create(radial).Property("Selected").GetValue<UnityEngine.Object>();
                        // closes once the open key is released with nothing highlighted
                        return !OpenKeyUtil.IsPressed(wheel) && sel == null;
                }
            }));

            Traverse.Create(radial).Property("GetReleaseToUse").SetValue(new Func<bool>(() =>
            {
                if (Time.frameCount <= openFrame) return false;
                switch (Mode())
                {
                    case CloseMode.Toggle:
                        return ReleaseToUseEnabled() && HeldLongEnough() && OpenKeyUtil.IsUp(wheel);
                    default:
                        // Releasing the open key over a highlighted tile uses that tile. Releasing
                        // over nothing lets GetClose close the wheel instead.
                        return !OpenKeyUtil.IsPressed(wheel);
                }
            }));
        }

        // ---- hotbar tiles --------------------------------------------------

        private class HotbarTile
        {
            public Component element;
            public Entry entry;
            public int slot;
            // The game's own item tile, with its icon, stack text and durability bar, parented
            // inside the element.
            public GameObject holder;
            public Image icon;
            public object amountText;
            public GameObject bar;
            public ItemDrop.ItemData item;
            public int stack = -1;
            public float durability = -1f;
        }

        private static readonly List<HotbarTile> hotbarTiles = new List<HotbarTile>();

        // Every editor tile on the wheel currently being built.
        private static readonly HashSet<UnityEngine.Object> editTiles = new HashSet<UnityEngine.Object>();

        // Each tile's entry, by radial element, so that when the tile is
        // highlighted the info window can say what pressing it does.
        private static readonly Dictionary<UnityEngine.Object, Entry> elementEntries =
            new Dictionary<UnityEngine.Object, Entry>();

        // The entries of each group, by the group's own config clone.
        private static readonly Dictionary<object, List<Entry>> groups = new Dictionary<object, List<Entry>>();

        // Everything instantiated for the session, destroyed when it ends.
        private static readonly List<UnityEngine.Object> clones = new List<UnityEngine.Object>();

        // The last entry run, per wheel name.
        private static readonly Dictionary<string, Entry> lastUsed = new Dictionary<string, Entry>();

        /// <summary>Refreshes the hotbar tiles and the game's info window while the wheel is open.</summary>
        public static void LateTick()
        {
            // Nothing to refresh before TryOpen has run, or after End.
            if (!SessionActive || radial == null) return;
            RefreshHotbarTiles();
            // The hotbar tiles are refreshed even when the info window is off or has failed.
            if (infoFailed || Plugin.ShowInfoWindow == null || !Plugin.ShowInfoWindow.Value) return;
            try { UpdateInfoWindow(); }
            catch (Exception e) { infoFailed = true; Plugin.Log.LogWarning("Info window: " + e.Message); }
        }

        private static CloseMode Mode()
        {
            return Wheels.EffectiveClose(CurrentWheel());
        }

        private static bool PointerPressed()
        {
            // Either the left mouse button or the first controller button counts as the pointer.
            return Input.GetMouseButton(0) || Input.GetKey(KeyCode.JoystickButton0);
        }

        private static bool PointerDown()
        {
            return Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.JoystickButton0);
        }

        /// <summary>In hold-open mode a click while the open key is held is handled by HoldTick;
        /// otherwise the entry runs.</summary>
        private static void OnTileInteract(Entry e)
        {
            // This press is the one HoldTick turns into held keys, so Run is skipped here and the
            // keys are not also queued.
            if (Mode() == CloseMode.HoldOpen && OpenKeyUtil.IsPressed(wheel)) return;
            Run(e);
        }

        /// <summary>
        /// Keeps the wheel up while the open key is held in hold-open mode. In every other case the
        /// wheel closes after the action.
        /// </summary>
        private static bool TileCloses()
        {
            // Read by the game to decide whether the wheel closes after the action has run.
            return Mode() != CloseMode.HoldOpen || !OpenKeyUtil.IsPressed(wheel);
        }

        // ---- hold-open clicking ----
        // While the open key is held in hold-open mode, a mouse or controller press on an entry
        // holds its keys down until the press is released.

        private static List<KeyCode> heldKeys;
        /// <summary>
        /// heldKeys holds the keys that HoldTick is keeping pressed, or null when there are none.
        /// heldSince is the frame on which the hold began.
        /// </summary>
        private static int heldSince;

        private static void HoldTick()
        {
            // While a hold is running, no second hold can start. Each frame only checks whether
            // the pointer has been released.
            if (heldKeys != null)
            {
                // release once the pointer button is up, but not before two frames have passed
                if (!PointerPressed() && Time.frameCount - heldSince >= 2) StopHold();
                return;
            }
            if (Mode() != CloseMode.HoldOpen) return;
            // A hold starts only on the frame the pointer goes down while the open key is still
            // pressed.
            if (!PointerDown() || !OpenKeyUtil.IsPressed(wheel)) return;

            var sel = Prop<UnityEngine.Object>(radial, "Selected");
            Entry e;
            // Only tiles with an entry can be held. Edit tiles and blank tiles are skipped.
            if (sel == null || !elementEntries.TryGetValue(sel, out e)) return;

            string emote;
            // An emote is played once instead of being held.
            if (GameActions.IsEmote(e.icon, out emote)) { PlayEmote(e, emote); return; }

            List<KeyCode> keys;
            string err;
            if (!ModShortcuts.ResolveKeys(e, out keys, out err))
            {
                Plugin.Warn("Entry '" + e.label + "' has invalid keys \"" + e.keys + "\": " + err, true);
                return;
            }
            RememberLastUsed(e);
            // The keys stay pressed until StopHold runs, either when the pointer is released or
            // when End closes the session.
            InputInjector.HoldStart(keys, ModShortcuts.LinkedOwner(e));
            heldKeys = keys;
            heldSince = Time.frameCount;
            Plugin.Verbose("Entry '" + e.label + "' clicked in hold-open mode, keys held: "
                + string.Join(" + ", keys.ConvertAll(k => k.ToString()).ToArray()));
        }

        private static void StopHold()
        {
            if (heldKeys == null) return;
            // Releases exactly the keys that HoldTick pressed, then forgets them so a second call
            // does nothing.
            InputInjector.HoldEnd(heldKeys);
            heldKeys = null;
        }

        // ---- building ------------------------------------------------------

        /// <summary>Called by the Harmony prefix when the vanilla config route fires.</summary>
        public static void BuildInto(object r, object config)
        {
            object data = GetData();
            Component template = Traverse.Create(data).Field("EmoteElement").GetValue() as Component;
            // The game's emote element is the template for every ordinary tile. Without it nothing
            // can be built.
            if (template == null) throw new InvalidOperationException("RadialData.SO.EmoteElement not found");

            // These lookups are rebuilt on every build, because entering a group rebuilds the
            // wheel with other tiles.
            elementEntries.Clear();
            editTiles.Clear();
            hotbarTiles.Clear();
            List<Entry> entries = null;
            // A config counts as a group only if it is one of the clones MakeGroup registered. Any
            // other config, or none, shows the wheel's top level.
            bool inGroup = config != null && groups.TryGetValue(config, out entries);
            if (!inGroup || entries == null)
            {
                inGroup = false;
                entries = CurrentWheel().entries;
            }

            // The parent config given to groups built on this page. It is the entered group's
            // clone, or the game's main group at the top level.
            object parentConfig = config == null ? Traverse.Create(data).Field("MainGroupConfig").GetValue() : config;

            // The editor tile and the last used tile appear only at the top level, never inside a
            // group.
            int editSlot = inGroup || !Plugin.ShowEditorTile.Value ? 0 : 1;
            bool tilePerEntry = inGroup || CurrentWheel().groupStyle;
            Wheel cur = CurrentWheel();
            bool lastUsedTile = !inGroup && cur != null && (cur.isMain ? Plugin.ShowLastUsedTile != null && Plugin.ShowLastUsedTile.Value : cur.showLastUsed);
            int need = entries.Count + editSlot + (lastUsedTile ? 1 : 0);
            // Example: five entries, editor and last used tiles on, Slots at 8 and no group style
            // give need 7 and n 8. Slot 0 is the edit tile, slots 1 to 5 hold the entries, slot 6
            // is blank, and slot 7 is last used. With group style, n is 7.
            int n = tilePerEntry ? Mathf.Max(1, need) : Mathf.Max(Plugin.Slots.Value, need);

            // The game's ConstructRadial takes a list of its own element type. That type is only
            // known through reflection, so the generic list is made at runtime.
            var list = (System.Collections.IList)Activator.CreateInstance(
                typeof(List<>).MakeGenericType(ElementType));
            for (int i = 0; i < n; i++)
            {
                if (i < editSlot)
                {
                    var newTile = MakeEditTile(template);
                    ApplyTint(newTile);
                    list.Add(newTile);
                    continue;
                }
                // need includes the last used tile, so this final slot never takes an entry's
                // place.
                if (lastUsedTile && i == n - 1)
                {
                    var tile = MakeLastUsedTile(template);
                    ApplyTint(tile);
                    list.Add(tile);
                    continue;
                }
                int k = i - editSlot;
                // Slots after the last entry get null and become blank tiles.
                Entry e = k < entries.Count ? entries[k] : null;

                Component item = null;
                if (e != null && e.IsGroup())
                {
                    item = MakeGroup(e, parentConfig, r);
                }
                // A group whose element could not be made falls back to a plain tile with no
                // entry. It shows blank and does nothing.
                if (item == null)
                {
                    item = UnityEngine.Object.Instantiate(template);
                    Setup(item, e != null && e.IsGroup() ? null : e);
                }
                ApplyTint(item);
                list.Add(item);
            }

            // Repeat the one call the game makes when the radial first comes up.
            AccessTools.Method(RadialType, "ConstructRadial").Invoke(r, new object[] { list });
            built = true;
            Plugin.Verbose("Native wheel: built " + entries.Count + " entries (" + n
                + (inGroup ? " tiles + back tile, inside a group)" : " slots)"));
        }

        /// <summary>Remember the last entry run, per wheel, so the wheel's "Last used" tile can show it.
        /// A clone of it is stored, so editing the entry later is not reflected.</summary>
        private static void RememberLastUsed(Entry e)
        {
            // Failures are ignored, so the entry still runs even if it cannot be remembered.
            try { lastUsed[CurrentWheel().name] = Presets.CloneEntry(e); }
            catch (Exception) { }
        }

        /// <summary>A wheel tile that shows the entry the player chose last, rebuilt every time the wheel
        /// opens. It runs the entry again.</summary>
        private static Component MakeLastUsedTile(Component prefab)
        {
            Component item = UnityEngine.Object.Instantiate(prefab);
            Entry e;
            // If no entry has been run on this wheel yet, e stays null and the tile is blank.
            lastUsed.TryGetValue(CurrentWheel().name, out e);
            Setup(item, e);
            // Only a tile with an entry gets the prefixed name. Setup already set the plain label.
            if (e != null) Traverse.Create(item).Property("Name").SetValue("Last used: " + e.label);
            return item;
        }

        /// <summary>An element that, when entered, swaps the wheel to another section. It is the game's own
        /// group element.</summary>
        private static Component MakeGroup(Entry e, object parentConfig, object r)
        {
            try
            {
                object data = GetData();
                Component template = Traverse.Create(data).Field("GroupElement").GetValue() as Component;
                UnityEngine.Object mainGroup = Traverse.Create(data).Field("MainGroupConfig").GetValue() as UnityEngine.Object;
                if (template == null || mainGroup == null)
                {
                    Plugin.Warn("Cannot create group '" + e.label + "': the game's group template was not found.", false);
                    return null;
                }

                // Each group gets its own copy of the MainGroupConfig so that nothing else is touched, and
                // the wheel is filled with this group's children when the copy is opened.
                UnityEngine.Object conf = UnityEngine.Object.Instantiate(mainGroup);
                groups[conf] = e.children;
                clones.Add(conf);

                Component grp = UnityEngine.Object.Instantiate(template);
                MethodInfo m = null;
                // The three-parameter Init is picked by scanning, so no other Init method on the
                // type can be chosen.
                foreach (var x in grp.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (x.Name == "Init" && x.GetParameters().Length == 3) { m = x; break; }
                if (m == null) throw new InvalidOperationException("GroupElement.Init not found");
                // Init receives the clone to open, the config to go back to, and the radial.
                m.Invoke(grp, new object[] { conf, parentConfig, r });

                // The wheel's centre text says the group's own name.
                Traverse t = Traverse.Create(grp);
                t.Property("Name").SetValue(e.label ?? "");

                Image gimg = t.Property("Icon").GetValue<Image>();
                if (gimg != null)
                {
                    // An icon that does not load falls back to the drawn dot.
                    gimg.sprite = RadialMenu.Instance.LoadIcon(e.icon) ?? Dot();
                    gimg.gameObject.SetActive(true);
                    gimg.rectTransform.localScale = Vector3.one * Plugin.IconScale.Value;
                }

                return grp;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Cannot create group '" + e.label + "': " + ex);
                return null;
            }
        }

        private static void Setup(Component el, Entry e)
        {
            Traverse t = Traverse.Create(el);

            // The wheel's middle text. Blank only when there is nothing to say.
            t.Property("Name").SetValue(e == null ? "" : (e.label ?? ""));

            // true closes the wheel after the action. hold-open must keep it up.
            t.Property("Interact").SetValue(e == null ? null : (Func<bool>)(() => { OnTileInteract(e); return true; }));
            // Asked by the game after each interaction, so the current mode and key state decide
            // whether the wheel closes.
            t.Property("CloseOnInteract").SetValue((Func<bool>)(() => TileCloses()));

            // Only tiles with an entry are recorded. HoldTick and DescribeSelected rely on this
            // map to find what a highlighted tile does.
            if (e != null) elementEntries[el] = e;

            Image img = t.Property("Icon").GetValue<Image>();
            if (img != null)
            {
                Sprite sprite = null;
                if (e != null)
                {
                    // An entry whose icon cannot be loaded still gets the dot, so only empty slots
                    // show no image.
                    sprite = RadialMenu.Instance.LoadIcon(e.icon) ?? Dot();
                }
                img.sprite = sprite;
                // An empty sprite still renders the element's default graphic, so
                // a blank tile was a plain grey button. Hide the image instead.
                img.gameObject.SetActive(sprite != null);
                img.rectTransform.localScale = Vector3.one * Plugin.IconScale.Value;
            }

            // Item tiles also get the game's item tile placed over them.
            if (e != null && GameIcons.IsItemSource(e.icon)) SetupHotbarTile(el, e, 0);
        }

        private static void PlayEmote(Entry e, string name)
        {
            string err;
            // A failed emote is reported, but it is still remembered as last used.
            if (!GameActions.TryEmote(name, out err))
                Plugin.Warn("Entry '" + e.label + "': " + err, true);
            RememberLastUsed(e);
            Plugin.Verbose("Entry '" + e.label + "': emote " + name);
        }

        /// <summary>Runs an entry: plays its emote and queues its keys to be sent.</summary>
        private static void Run(Entry e)
        {
            string emote;
            // An emote entry can also send keys, so Run goes on after the emote when the entry has
            // keys or a link.
            if (GameActions.IsEmote(e.icon, out emote))
            {
                PlayEmote(e, emote);
                // An emote with no keys and no link has nothing more to send.
                if (string.IsNullOrWhiteSpace(e.keys) && e.link == null) return;
            }

            List<KeyCode> keys;
            string err;
            if (!ModShortcuts.ResolveKeys(e, out keys, out err))
            {
                Plugin.Warn("Entry '" + e.label + "' has invalid keys \"" + e.keys + "\": " + err, true);
                return;
            }
            RememberLastUsed(e);
            // The entry's own setting wins. Without one, the global SendDuringCloseAnimation
            // applies.
            bool early = e.early ?? Plugin.SendDuringCloseAnimation.Value;
            // Keys are not sent here. Flush sends them later, according to early and to whether
            // the wheel has closed.
            pending.Add(new Pending
            {
                label = e.label,
                keys = keys,
                chosenAt = Time.unscaledTime,
                early = early,
                owner = ModShortcuts.LinkedOwner(e)
            });
            Plugin.Verbose("Entry '" + e.label + "' chosen, keys will be sent "
                + (early ? "while the wheel is closing." : "once the wheel has closed."));
        }

        /// <summary>A hotbar entry takes an item the player has on them and fills the tile with that
        /// item's own icon, durability bar and stack size.</summary>
        private static void SetupHotbarTile(Component el, Entry e, int slot)
        {
            try
            {
                // The game's own item element is the template, with the icon, the stack text and the
                // durability bar already in it.
                object d = GetData();
                Component itemElement = Traverse.Create(d).Field("ItemElement").GetValue() as Component;
                Transform itemTile = itemElement != null ? itemElement.transform.Find("Item") : null;
                // Without the game's item tile the element keeps its own icon, which Setup already
                // set.
                if (itemTile == null)
                {
                    Plugin.Log.LogWarning("The game's item tile was not found, so the hotbar entry '" + e.label + "' shows no item.");
                    return;
                }
                // Instantiated under the element with its local transform kept, so it sits where
                // the game places its item tile in its own element.
                GameObject holder = UnityEngine.Object.Instantiate(itemTile.gameObject, el.transform, false);
                holder.name = "RadialHubItem";
                holder.transform.localScale = itemTile.localScale * Plugin.HotbarIconScale.Value;

                // Put the item just above the element's own icon and hide that icon.
                Image hubIcon = Traverse.Create(el).Property("Icon").GetValue<Image>();
                if (hubIcon != null)
                {
                    // In Unity UI later siblings draw on top, so index plus one puts the item just
                    // over the icon it hides.
                    holder.transform.SetSiblingIndex(hubIcon.transform.GetSiblingIndex() + 1);
                    hubIcon.gameObject.SetActive(false);
                }

                var tile = new HotbarTile { element = el, entry = e, slot = slot, holder = holder };

                // Found by name within the holder, so a missing part is left empty.
                Transform innerIcon = holder.transform.Find("icon");
                if (innerIcon != null) tile.icon = innerIcon.GetComponent<Image>();
                Transform amount = holder.transform.Find("amount");
                // The stack text is whichever component on it is a text.
                if (amount != null)
                    foreach (var c in amount.GetComponents<Component>())
                        if (c != null && c.GetType().Name.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0)
                        { tile.amountText = c; break; }
                Transform bar = holder.transform.Find("durability");
                if (bar != null) tile.bar = bar.gameObject;

                hotbarTiles.Add(tile);
                // Forced, so the tile is filled once even when the item has not changed.
                RefreshHotbarTile(tile, true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not build the hotbar tile '" + e.label + "': " + ex.Message);
            }
        }

        /// <summary>Every frame, so that the stack size and the durability bar follow the item as the player
        /// uses it. Nothing is changed unless the item, its stack size or its durability has changed.</summary>
        private static void RefreshHotbarTiles()
        {
            for (int i = 0; i < hotbarTiles.Count; i++)
            {
                HotbarTile tile = hotbarTiles[i];
                // Tiles whose element or holder has been destroyed are skipped but kept in the
                // list.
                if (tile.element == null || tile.holder == null) continue;
                try { RefreshHotbarTile(tile, false); }
                catch (Exception ex)
                {
                    // A tile that fails is dropped so it is not retried every frame.
                    Plugin.Log.LogWarning("Hotbar tile: " + ex.Message);
                    // RemoveAt(i--) keeps the loop on the tile that has moved into this index.
                    hotbarTiles.RemoveAt(i--);
                }
            }
        }

        /// <summary>Sets the value of the GuiBar component on the bar, found by its type name.</summary>
        private static void SetBar(GameObject barObject, float value)
        {
            // Only the first GuiBar is used. The loop returns after it even when that bar has no
            // SetValue.
            foreach (var c in barObject.GetComponents<Component>())
            {
                if (c == null || c.GetType().Name != "GuiBar") continue;
                var mi = AccessTools.Method(c.GetType(), "SetValue", new[] { typeof(float) });
                if (mi != null) mi.Invoke(c, new object[] { value });
                return;
            }
        }

        private static void RefreshHotbarTile(HotbarTile tile, bool force)
        {
            // The item is looked up again on every call, so the tile follows whatever its source
            // holds now.
            ItemDrop.ItemData it = GameIcons.ItemOf(tile.entry.icon);
            int stack = it != null ? it.m_stack : -1;
            float dur = it != null ? it.m_durability : -1f;
            // Example: if the item is the same object, the stack is still 20 and the durability
            // still 100, nothing is touched in this frame.
            if (!force && ReferenceEquals(it, tile.item) && stack == tile.stack && Mathf.Approximately(dur, tile.durability)) return;
            tile.item = it;
            tile.stack = stack;
            tile.durability = dur;

            Traverse t = Traverse.Create(tile.element);
            if (it == null)
            {
                // An empty source hides the item tile and marks the name as empty instead of
                // removing the tile.
                tile.holder.SetActive(false);
                t.Property("Name").SetValue(tile.entry.label + " (empty)");
                t.Property("SubTitle").SetValue("");
                return;
            }
            tile.holder.SetActive(true);
            if (tile.icon != null)
            {
                tile.icon.sprite = GameIcons.ItemIcon(it);
                tile.icon.enabled = tile.icon.sprite != null;
            }
            string amount = GameIcons.StackText(it);
            SetText(tile.amountText, amount);
            if (tile.bar != null)
            {
                bool durable = it.m_shared.m_useDurability;
                tile.bar.SetActive(durable);
                // Example: a durability of 150 out of a maximum of 200 sets the bar to 0.75.
                // Max(1f, ...) prevents a division by zero when the maximum is zero.
                if (durable) SetBar(tile.bar, Mathf.Clamp01(it.m_durability / Mathf.Max(1f, it.GetMaxDurability())));
            }
            t.Property("Name").SetValue(GameIcons.ItemName(it));
            t.Property("SubTitle").SetValue(amount);
        }

        // ---- info window ---------------------------------------------------

        private static void CallInfo(MethodInfo method, params object[] args)
        {
            // A method missing from the game is null here and is skipped without error.
            if (method != null) method.Invoke(infoWindow, args);
        }

        /// <summary>The game's own title Text, if the window is still alive.</summary>
        private static string InfoTitleText()
        {
            object title = Traverse.Create(infoWindow).Field("m_itemTitleText").GetValue();
            // Returns null when the title field is unset.
            return title == null ? null : Traverse.Create(title).Property("text").GetValue<string>();
        }

        /// <summary>The title and text to show for the highlighted entry, or
        /// false when nothing described on the wheel is highlighted.</summary>
        private static bool DescribeSelected(out string title, out string body)
        {
            // Example: if the same tile is highlighted at 5.0 and again at 5.3, the cached texts
            // are returned. At 5.6 they are built again, so a stack change shows within half a
            // second. With nothing highlighted the cache is never used.
            var sel = Prop<UnityEngine.Object>(radial, "Selected");

            // Cached for half a second, since LateTick runs every frame.
            if (sel != null && ReferenceEquals(sel, descSelected)
                && Time.unscaledTime - descTime < 0.5f)
            {
                title = descTitle; body = descBody; return descFound;
            }

            title = null; body = null;
            bool found = false;
            if (sel != null)
            {
                Entry e;
                if (elementEntries.TryGetValue(sel, out e))
                {
                    // Item tiles describe their item, and every other entry describes its
                    // shortcut.
                    if (GameIcons.IsItemSource(e.icon)) HotbarTooltip(e, out title, out body);
                    else ModShortcuts.Tooltip(e, out title, out body);
                    found = true;
                }
                else if (editTiles.Contains(sel))
                {
                    title = "Edit wheel";
                    body = "Opens the RadialHub editor for the wheel '" + CurrentWheel().name + "'.";
                    found = true;
                }
            }
            // The result is cached even when nothing was found.
            descSelected = sel;
            descTime = Time.unscaledTime;
            descFound = found;
            descTitle = title;
            descBody = body;
            return found;
        }

        /// <summary>A hotbar entry's tooltip names the item in it and, below
        /// the game's own details, the keys the shortcut sends. An empty slot
        /// says so and still shows the keys.</summary>
        private static void HotbarTooltip(Entry e, out string title, out string body)
        {
            ItemDrop.ItemData item = GameIcons.ItemOf(e.icon);
            if (item == null)
            {
                // An empty slot without a label is titled by its source.
                title = string.IsNullOrWhiteSpace(e.label) ? GameIcons.SourceLabel(e.icon) : e.label;
                body = GameIcons.SourceLabel(e.icon) + " is empty.\n\n" + ModShortcuts.KeysLine(e);
                return;
            }
            title = GameIcons.ItemName(item);
            // The game's item tooltip is trimmed so there is exactly one blank line before the
            // keys.
            body = GameIcons.ItemTooltip(item).Trim() + "\n\n" + ModShortcuts.KeysLine(e);
        }

        private static void UpdateInfoWindow()
        {
            if (infoWindow == null)
            {
                var comp = radial as Component;
                // The window type is looked up in the same assembly as the radial. Inactive
                // children are included in the search.
                infoType = radial.GetType().Assembly.GetType("Valheim.UI.RadialInventoryInfo");
                if (comp != null && infoType != null)
                    infoWindow = comp.GetComponentInChildren(infoType, true);
                if (infoWindow == null)
                {
                    infoFailed = true;
                    Plugin.Log.LogWarning("The game's info window (RadialInventoryInfo) was not found, so it is not shown.");
                    return;
                }
                infoSetTooltip  = AccessTools.Method(infoType, "SetTooltip");
                infoHideTooltip = AccessTools.Method(infoType, "HideToolTip");
                infoSetAlpha    = AccessTools.Method(infoType, "SetAlpha");
                infoRefresh     = AccessTools.Method(infoType, "RefreshInfo", Type.EmptyTypes);
                infoResize      = AccessTools.Method(infoType, "ResizeTooltipHeight");
                // StartResize is optional. Without it, ApplyTooltip sets the size at once.
                try { infoStartResize = AccessTools.Method(infoType, "StartResize"); }
                catch (Exception) { infoStartResize = null; }
                infoStarted = false;
            }

            var holder = infoWindow.gameObject;
            object anim = Traverse.Create(radial).Field("m_animationManager").GetValue();

            if (!infoStarted)
            {
                // Remember whether the window was shown, to restore it at the end.
                infoStarted = true;
                // Recorded only once per session, before the window is switched on below.
                infoPrevActive = holder.activeSelf;
                infoShownKey = null;
            }
            // Switch the window on whenever it is wanted and found off.
            if (!holder.activeSelf)
            {
                holder.SetActive(true);
                CallInfo(infoRefresh);
                CallInfo(infoSetAlpha, 1f);
                // A window that has just been switched on shows nothing yet, so the tooltip is
                // applied again.
                infoShownKey = null;
                Plugin.Verbose("Info window switched on");
            }

            string title, body;
            bool show = DescribeSelected(out title, out body);
            // The key joins title and body, so a change to either one redraws the tooltip.
            string key = show ? title + "\n" + body : null;
            if (key != infoShownKey)
            {
                // The radial's animation manager is passed along, because the game's tooltip
                // methods take it.
                if (show) ApplyTooltip(title, body, anim);
                else CallInfo(infoHideTooltip, anim);
                infoShownKey = key;
            }
            else if (show)
            {
                // Keep the shown tooltip at its size.
                KeepTooltipSize();
            }
        }

        /// <summary>The preferred height of a text component, or 0 if it cannot be read.</summary>
        private static float TextHeight(object tmp)
        {
            if (tmp == null) return 0;
            // Any failure to read the height counts as 0.
            try { return Traverse.Create(tmp).Property("preferredHeight").GetValue<float>(); }
            catch (Exception) { return 0; }
        }

        /// <summary>Sets a text component's text, switching its GameObject on first.</summary>
        private static void SetText(object tmp, string text)
        {
            if (tmp == null) return;
            var comp = tmp as Component;
            // Text on an inactive object would not show, so the object is switched on first.
            if (comp != null && !comp.gameObject.activeSelf) comp.gameObject.SetActive(true);
            Traverse.Create(tmp).Property("text").SetValue(text);
        }

        /// <summary>Show the tooltip for one entry: the game's own two Text
        /// fields for its words, and the tooltip rect's height for the rest.</summary>
        private static void ApplyTooltip(string title, string body, object animator)
        {
            var win = Traverse.Create(infoWindow);
            object titleText = win.Field("m_itemTitleText").GetValue();
            object bodyText  = win.Field("m_itemTooltipText").GetValue();
            var rect = win.Field("m_itemTooltip").GetValue<RectTransform>();
            float minH = win.Field("m_toolTipMinHeight").GetValue<float>();
            float maxH = win.Field("m_toolTipMaxHeight").GetValue<float>();

            // The tooltip rect is switched on before its texts are set.
            if (rect != null && !rect.gameObject.activeSelf) rect.gameObject.SetActive(true);
            SetText(titleText, title);
            SetText(bodyText, body);
            CallInfo(infoSetAlpha, 1f);

            // The height is taken from the texts just set, within the game's limits.
            float h = Mathf.Max(50f, TextHeight(titleText)) + TextHeight(bodyText) + 30f;
            h = Mathf.Max(h, minH);
            // A maximum of zero or less means there is no upper limit.
            if (maxH > 0) h = Mathf.Min(h, maxH);
            infoTipHeight = h;
            infoApplyTime = Time.unscaledTime;
            // StartResize is what the game's own tooltip events go through, so
            // the game animates the size itself.
            bool animated = false;
            if (infoStartResize != null && animator != null)
            {
                // The game reads the tooltip's size itself when it animates, so infoTipHeight
                // matters here only for the fallbacks.
                try { infoStartResize.Invoke(infoWindow, new object[] { animator }); animated = true; }
                catch (Exception e)
                {
                    Plugin.Verbose("Info window: StartResize failed (" + e.Message + "), the size is set at once.");
                }
            }
            if (!animated) ResizeTooltip(rect);
            Plugin.Verbose("Info window: tooltip '" + title + "' height " + h
                + " (min " + minH + ", max " + maxH + "), " + (animated ? "animated by the game" : "set at once"));
        }

        /// <summary>Call the game's own tooltip resize, falling back to setting
        /// the rect directly if it fails.</summary>
        private static void ResizeTooltip(RectTransform rect)
        {
            // A missing resize method is skipped by CallInfo. An exception falls back to setting
            // the rect's height directly.
            try { CallInfo(infoResize, infoTipHeight); }
            catch (Exception) { if (rect != null) rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, infoTipHeight); }
        }

        /// <summary>Once the tooltip has been shown for a while, put its size back
        /// if it has shrunk below what was set.</summary>
        private static void KeepTooltipSize()
        {
            // Gives the game's resize animation 0.6 seconds before any correction.
            if (Time.unscaledTime - infoApplyTime < 0.6f) return;
            var rect = Traverse.Create(infoWindow).Field("m_itemTooltip").GetValue<RectTransform>();
            if (rect == null) return;
            if (!rect.gameObject.activeSelf) rect.gameObject.SetActive(true);
            // Example: with a set height of 200, the rect is corrected only once it has shrunk
            // below 40, and then only on every third frame.
            if (rect.rect.height < Mathf.Min(infoTipHeight, 40f) && Time.frameCount % 3 == 0)
                ResizeTooltip(rect);
        }

        private static void EndInfoWindow()
        {
            try
            {
                // Only a window this session started is touched, so the game's window is left
                // alone if the session never showed it.
                if (infoWindow != null && infoStarted)
                {
                    // One last clear so the next session starts from nothing.
                    if (infoShownKey != null && radial != null)
                        CallInfo(infoHideTooltip, Traverse.Create(radial).Field("m_animationManager").GetValue());
                    // The window is put back to the active state it had before the session.
                    infoWindow.gameObject.SetActive(infoPrevActive);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Info window cleanup: " + e.Message); }
            // These are reset even when cleanup failed, so the next session tries the window
            // again. The window and methods found are kept.
            infoStarted = false;
            infoShownKey = null;
            infoFailed = false;
        }

        private static float GameInputLock()
        {
            // Used only for the log line in TryOpen. A negative or unreadable value shows as 0.
            try { return Mathf.Max(0f, Traverse.Create(GetData()).Field("InteractionDelay").GetValue<float>()); }
            catch (Exception) { return 0f; }
        }

        // ---- delayed key injection -----------------------------------------

        private static float SendDelay() { return Plugin.SendDelaySeconds.Value; }

        /// <summary>False when the player cannot act, e.g. while sleeping or
        /// looking at a dialogue.</summary>
        private static bool PlayerTakesInput()
        {
            try
            {
                Player p = Player.m_localPlayer;
                // No local player counts as able to act, and so does any exception, so keys are
                // never held back for either reason.
                return p == null || p.TakeInput();
            }
            catch (Exception) { return true; }
        }

        public static void Flush()
        {
            if (pending.Count == 0) return;
            // settleFrames counts down only on calls that have something pending. While any frames
            // remain, nothing is sent on that call, not even early entries.
            bool closed = !SessionActive;

            // After the wheel is gone, wait a few frames before pressing the key.
            if (closed && settleFrames > 0) { settleFrames--; return; }

            // Sent entries are removed in place, so i only advances past entries that must wait.
            int i = 0;
            while (i < pending.Count)
            {
                var p = pending[i];

                // While the wheel is still open only entries sent early may go, and
                // they wait out their own delay.
                if (!closed && !p.early) { i++; continue; }

                // Example: with SendDelaySeconds at 0.2, an early entry chosen at 10.0 waits until
                // 10.2, whether the wheel is open or closed. Entries sent after the close have no
                // time delay here, only the settle frames.
                float wait = p.early ? SendDelay() : 0f;
                if (Time.unscaledTime - p.chosenAt < wait) { i++; continue; }

                // The wheel has closed but the player cannot act. Hold the key until
                // the player can take input, or for at most three seconds.
                if (!p.early && closed
                    && Plugin.WaitForPlayerInput != null && Plugin.WaitForPlayerInput.Value
                    && !PlayerTakesInput() && Time.unscaledTime - p.chosenAt < 3f)
                { i++; continue; }

                if (p.owner != null) KeyGate.LogKeyUsers(p.keys, p.owner);
                // The owner is passed along with the keys. It is null when the entry has no
                // working link.
                InputInjector.Tap(p.keys, p.owner);
                Plugin.Verbose("Entry '" + p.label + "' -> sending keys: "
                    + string.Join(" + ", p.keys.ConvertAll(k => k.ToString()).ToArray())
                    + " (" + (Time.unscaledTime - p.chosenAt).ToString("0.000") + " s after it was picked, wheel "
                    + (closed ? "closed" : "still closing") + ", early=" + p.early
                    + ", wait used " + wait.ToString("0.000") + " s, for the mod "
                    + (p.owner ?? "none (no working link)") + ")");
                pending.RemoveAt(i);
            }
        }

        // ---- appearance ----------------------------------------------------

        private static UnityEngine.Transform scaledTransform;
        private static UnityEngine.Vector3 originalScale;
        private static bool loggedTintInfo;

        private static void ApplyScale()
        {
            float s = Plugin.WheelScale.Value;
            var comp = radial as Component;
            // A scale of 1 changes nothing and records nothing, so End leaves the transform alone.
            if (comp == null || Mathf.Approximately(s, 1f)) return;
            scaledTransform = comp.transform;
            // The original scale is kept so that End can restore it exactly.
            originalScale = scaledTransform.localScale;
            scaledTransform.localScale = originalScale * s;
        }

        private static void ApplyTint(Component el)
        {
            Color c;
            // Without a configured colour the element stays as the game draws it.
            if (el == null || !Plugin.TryGetWheelColor(out c))
                return;

            var t = Traverse.Create(el);
            var mat = t.Property("BackgroundMaterial").GetValue<Material>();
            if (mat != null && mat.shader != null)
            {
                // Every colour property of the background shader that TryShade recognises.
                var shader = mat.shader;
                System.Text.StringBuilder all = new System.Text.StringBuilder();
                int set = 0;
                // Every colour property of the shader is listed for the log, whether or not it is
                // tinted.
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                    string prop = shader.GetPropertyName(i);
                    Color old = mat.GetColor(prop);
                    all.Append(prop).Append('=').Append(old).Append("; ");
                    // The selected and hover states get a brighter shade of the colour.
                    Color shade;
                    if (TryShade(prop, c, out shade))
                    {
                        // Keeps the shade's colour, with the old alpha multiplied by the tint's
                        // alpha. Example: an old alpha of 0.8 and a tint alpha of 0.5 give 0.4.
                        mat.SetColor(prop, new Color(shade.r, shade.g, shade.b, old.a * c.a));
                        set++;
                    }
                }
                // Logged once per game run, for the first tinted element only.
                if (!loggedTintInfo)
                {
                    loggedTintInfo = true;
                    Plugin.Verbose("Native wheel tint: shader '" + shader.name + "', tinted " + set
                        + " color propert" + (set == 1 ? "y" : "ies") + ". Color properties found: " + all);
                }
                // The Image colour gets the tint only when no shader property was recognised.
                if (set > 0) return;
            }

            Image bg = t.Property("Background").GetValue<Image>();
            if (bg != null)
                bg.color = new Color(c.r, c.g, c.b, bg.color.a * c.a);
        }

        /// <summary>The colour for one named shader property. Base, background and tint properties get the
        /// colour itself, selected, hover and highlight states a warmer version, and queued states a
        /// lighter one.</summary>
        internal static bool TryShade(string property, Color baseColor, out Color shade)
        {
            // The order matters: "unselected" contains "select", so it is tested first and keeps
            // the base colour. Example: "_UnselectedColor" gets the colour itself,
            // "_SelectedColor" a 45 percent blend toward (1, 0.72, 0.18), "_QueuedColor" a 30
            // percent blend toward white, and "_Glow" returns false.
            string name = property.ToLowerInvariant();
            shade = baseColor;
            if (name.Contains("unselected") || name == "_color" || name.Contains("base")
                || name.Contains("background") || name.Contains("tint"))
                return true;
            if (name.Contains("activated") || name.Contains("select") || name.Contains("hover")
                || name.Contains("highlight"))
            { shade = Color.Lerp(baseColor, new Color(1f, 0.72f, 0.18f), 0.45f); return true; }
            if (name.Contains("queued"))
            { shade = Color.Lerp(baseColor, Color.white, 0.3f); return true; }
            return false;
        }

        // ---- editor and icons ----------------------------------------------

        private static Component MakeEditTile(Component prefab)
        {
            Component item = UnityEngine.Object.Instantiate(prefab);
            editTiles.Add(item);
            Traverse t = Traverse.Create(item);
            t.Property("Name").SetValue("Edit wheel");
            // The tile only sets the flag and records the wheel's name. End opens the editor once
            // the wheel has closed.
            t.Property("Interact").SetValue((Func<bool>)(() => { openEditorAfterClose = true; editorWheelName = CurrentWheel().name; return true; }));
            // Always true, so the edit tile closes the wheel in hold-open mode as well.
            t.Property("CloseOnInteract").SetValue((Func<bool>)(() => true));

            Image img = t.Property("Icon").GetValue<Image>();
            if (img != null)
            {
                // Falls back to the wheel's icon, then to the editor default, then to the drawn
                // gear.
                img.sprite = WheelIcon() ?? Gear();
                img.gameObject.SetActive(true);
                img.rectTransform.localScale = Vector3.one * Plugin.IconScale.Value;
            }
            return item;
        }

        /// <summary>The icon of the wheel the player is on: the one chosen in the editor for it,
        /// or the editor's default icon when none is given.</summary>
        private static Sprite WheelIcon()
        {
            Wheel w = CurrentWheel();
            // Returns null when no icon is set or it does not load, and the editor default is then
            // used.
            Sprite s = (w != null && !string.IsNullOrEmpty(w.icon)) ? RadialMenu.Instance.LoadIcon(w.icon) : null;
            return s ?? RadialMenu.Instance.EditorDefaultIcon();
        }

        /// <summary>The editor's default icon, or the drawn gear when there is none.</summary>
        internal static Sprite DefaultEditorIcon()
        {
            return RadialMenu.Instance.EditorDefaultIcon() ?? Gear();
        }

        private static Sprite gearSprite;
        /// <summary>
        /// Set by the edit tile, then read and cleared by End.
        /// </summary>
        private static bool openEditorAfterClose;

        /// <summary>Programmatic 96×96 icon, a ring with eight cog teeth.</summary>
        private static Sprite Gear()
        {
            // Drawn once and cached for the rest of the run.
            if (gearSprite != null) return gearSprite;
            const int n = 96;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            float cx = (n - 1) / 2f;
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = x - cx, dy = y - cx;
                // r is the distance from the centre as a fraction of half the width, so r is 1 at
                // the middle of each edge.
                float r = Mathf.Sqrt(dx * dx + dy * dy) / cx;
                // eight lobes for the cog teeth, period 45°
                float phase = (Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 360f) % 45f;
                bool cog = phase < 24f;
                float ring = 0f;
                // The ring lies between 0.3 and 0.58 of the radius, and the teeth between 0.58 and
                // 0.8. With cx at 47.5, the ring spans about 14 to 28 pixels from the centre and
                // the teeth reach 38.
                if (r > 0.3f && r < 0.58f) ring = 1f;
                else if (cog && r >= 0.58f && r < 0.8f) ring = 1f;
                t.SetPixel(x, y, new Color(1f, 0.72f, 0.18f, ring));
            }
            t.Apply();
            // The pivot is at the centre, with 100 pixels per unit.
            return gearSprite = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>A 64×64 RGBA32 radial-gradient disc: solid core, fading rim. Used when an entry's icon
        /// cannot be loaded, so the tile does not render as a plain grey square.</summary>
        private static Sprite Dot()
        {
            // Drawn once and cached for the rest of the run.
            if (dotSprite != null) return dotSprite;
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            float cx = (n - 1) / 2f;
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = x - cx, dy = y - cx;
                float r = Mathf.Sqrt(dx * dx + dy * dy) / cx;
                // solid inside 0.8 of the radius, fading to transparent at the rim
                float a = Mathf.Clamp01((0.8f - r) * cx / 1.5f);
                t.SetPixel(x, y, new Color(1f, 0.72f, 0.18f, a));
            }
            t.Apply();
            return dotSprite = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
