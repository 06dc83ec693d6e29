using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RadialHub
{
    /// <summary>
    /// Renders a Wheel with the game's own radial pipeline: Hud.m_radialMenu is the
    /// Valheim.UI.RadialBase, filled with Valheim.UI.RadialMenuElement tiles whose
    /// Name / Icon / Interact / CloseOnInteract are set here before ConstructRadial is called,
    /// so the wheel looks and animates like a vanilla one.
    ///
    /// Chosen entries are not sent right away: their keys wait in a queue and go out from
    /// Flush, either while the wheel is closing (early entries) or once it has closed.
    /// </summary>
    internal static class NativeRadial
    {
        /// <summary>
        /// These are null when the game lacks the types, and TryOpen then refuses to open.
        /// </summary>
        private static readonly Type RadialType = AccessTools.TypeByName("Valheim.UI.RadialBase");
        private static readonly Type ElementType = AccessTools.TypeByName("Valheim.UI.RadialMenuElement");
        private static readonly Type DataType = AccessTools.TypeByName("Valheim.UI.RadialData");

        private static object radial;                 // Hud.m_radialMenu
        private static object prevLastUsed;
        private static bool built;
        private static int framesWaiting;
        private static Sprite dotSprite;

        /// <summary>Keys of a chosen entry waiting to be sent.</summary>
        private class Pending { public string label; public List<KeyCode> keys; public float chosenAt; public bool early; }
        private static readonly List<Pending> pending = new List<Pending>();
        private static int settleFrames;

        /// <summary>True from TryOpen() until the radial has fully closed.</summary>
        public static bool SessionActive { get; private set; }

        private static T Prop<T>(object o, string name) => Traverse.Create(o).Property(name).GetValue<T>();
        private static void SetProp(object o, string name, object value) => Traverse.Create(o).Property(name).SetValue(value);

        internal static object CurrentRadial() => Radial;
        internal static object CurrentData() => Data;

        private static object Radial => (Hud.instance != null ? (object)Hud.instance : null) != null
            ? Traverse.Create((object)Hud.instance).Field("m_radialMenu").GetValue() : null;
        private static object Data => DataType != null ? Traverse.Create(DataType).Field("SO").GetValue() : null;

        /// <summary>
        /// When RadialData.SO is not set yet, initialise it from the data object of a
        /// Valheim.UI.RadialDataInitializer (the game's own Init).
        /// </summary>
        private static object InitData()
        {
            try
            {
                var initType = AccessTools.TypeByName("Valheim.UI.RadialDataInitializer");
                var init = initType == null ? null : AccessTools.Method(DataType, "Init");
                if (initType == null || init == null) return null;
                // Includes inactive and asset objects. The first initializer holding a non-null
                // _dataObject is used.
                foreach (var o in Resources.FindObjectsOfTypeAll(initType))
                {
                    var holder = Traverse.Create((object)o).Field("_dataObject").GetValue();
                    if (holder == null) continue;
                    init.Invoke(null, new[] { holder });
                    Plugin.Verbose("Native wheel: initialised RadialData.SO manually.");
                    return Data;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Native wheel: RadialData init failed: " + e.Message); }
            return null;
        }

        private static bool IsActive() => radial != null && (bool)Traverse.Create(radial).Property("Active").GetValue();
        private static Wheel wheel;
        private static string editorWheelName;
        private static bool openEditorAfterClose;

        public static bool TryOpen(Wheel w)
        {
            try
            {
                if (RadialType == null || ElementType == null || DataType == null)
                {
                    Plugin.Log.LogWarning("Native wheel: game radial types not found.");
                    return false;
                }
                radial = Radial;
                // RadialData.SO may not be set yet this early. The game's own Init is tried once
                // here.
                var data = Data ?? InitData();
                if (radial == null || data == null)
                {
                    Plugin.Log.LogWarning("Native wheel: Hud.m_radialMenu is " + (radial == null ? "null" : "ok")
                        + ", RadialData.SO is " + (data == null ? "null" : "ok") + ".");
                    return false;
                }
                // A radial that is already open is reported as opened and left as it is.
                if (IsActive()) return true;

                // the radial's GameObject may have been left inactive; bring it back so Open can run
                var radialGo = (radial as Component)?.gameObject;
                // Open is not attempted on a GameObject that is inactive in the hierarchy.
                if (radialGo != null && !radialGo.activeInHierarchy)
                {
                    Plugin.Verbose("Native wheel: radial GameObject '" + radialGo.name + "' was inactive, activating it.");
                    radialGo.SetActive(true);
                }

                var config = Traverse.Create(data).Field("OpenConfig").GetValue();
                // This returns before any session state is touched, so nothing needs undoing.
                if (config == null)
                {
                    Plugin.Log.LogWarning("Native wheel: RadialData.SO.OpenConfig is null.");
                    return false;
                }

                // Session state, SessionActive above all, must be set before Open is invoked. Open
                // may call InitRadialConfig at once, and the prefix below builds this wheel into
                // the radial only while SessionActive is true. The log after Open reports whether
                // that happened.
                wheel = w;
                RadialMenu.Instance.PrepareWheel(w);
                // Restored in End so this wheel does not leave its last-used tile behind.
                prevLastUsed = Traverse.Create(radial).Property("LastUsed").GetValue();
                built = false;
                framesWaiting = 0;
                forcedClose = false;
                SessionActive = true;

                // CanOpen is forced true so Open is not refused. Its prior value is logged if
                // opening still fails.
                var posed = (bool)Traverse.Create(radial).Property("CanOpen").GetValue();
                if (!posed) Traverse.Create(radial).Property("CanOpen").SetValue(true);
                AccessTools.Method(RadialType, "Open").Invoke(radial, new object[] { config, null });
                if (!IsActive())
                {
                    Plugin.Log.LogWarning("Native wheel did not open. State: CanOpen before=" + posed
                        + ", CanOpen now=" + (bool)Traverse.Create(radial).Property("CanOpen").GetValue()
                        + ", InRadialBlockingPlaceMode=" + (bool)Traverse.Create(radial).Property("InRadialBlockingPlaceMode").GetValue()
                        + ", localPlayer=" + (Player.m_localPlayer != null) + ". Falling back to the built-in wheel.");
                    // The session is cleared at once so the prefix stops routing the game's config
                    // builds here.
                    SessionActive = false;
                    return false;
                }
                pressTime = Time.unscaledTime;
                // Read by the GetClose/GetReleaseToUse overrides. Nothing closes or uses a
                // selection until a later frame.
                openFrame = Time.frameCount;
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

        /// <summary>
        /// Per-frame session upkeep: ends the session once the radial is no longer active, runs the
        /// hold-open key handling, closes the wheel instantly when keys are queued and instant close
        /// is on, and builds the elements directly if the game's config route was not hit within 10 frames.
        /// </summary>
        public static void Tick()
        {
            if (!SessionActive) return;
            try
            {
                if (!IsActive()) { End(); return; }
                HoldTick();

                // forcedClose limits the instant close to once per session. If Close(true)
                // deactivates the radial at once, the session ends now so Flush can start counting
                // settle frames.
                if (pending.Count > 0 && Plugin.InstantClose.Value && !forcedClose)
                {
                    forcedClose = true;
                    AccessTools.Method(RadialType, "Close", new[] { typeof(bool) })
                        ?.Invoke(radial, new object[] { true });
                    if (!IsActive()) { End(); return; }
                }

                if (built) return;
                framesWaiting++;
                // The fallback runs once only. After BuildInto sets built, the earlier return
                // stops the count, and an exception from it ends the session through the catch.
                if (framesWaiting == 10)
                {
                    Plugin.Log.LogWarning("Native wheel: vanilla config route not hit, building elements directly.");
                    BuildInto(radial, null);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Native wheel tick failed: " + e);
                End();
            }
        }

        /// <summary>
        /// Puts the radial back the way the game left it: item interaction controls and LastUsed are
        /// restored, the group config copies are destroyed, held keys are released and the scale is
        /// reset. Opens the editor if the edit tile was chosen.
        /// </summary>
        private static void End()
        {
            try
            {
                if (radial != null)
                {
                    AccessTools.Method("Valheim.UI.RadialConfigHelper:SetItemInteractionControls")
                        ?.Invoke(null, new object[] { radial });
                    // A destroyed Unity object compares equal to null through `as`, so it is
                    // written back as a plain null. Any value that is not a live
                    // UnityEngine.Object is written back as null as well.
                    var ub = prevLastUsed as UnityEngine.Object;
                    Traverse.Create(radial).Property("LastUsed")
                        .SetValue(prevLastUsed != null && ub == null ? null : prevLastUsed);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Native wheel cleanup: " + e.Message); }
            try
            {
                // The group config copies are destroyed, and the back stack that can refer to them
                // is emptied.
                foreach (var c in clones) if (c != null) UnityEngine.Object.Destroy(c);
                if (radial != null)
                    Traverse.Create(radial).Field("m_backConfigs").Method("Clear").GetValue();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Native wheel group cleanup: " + e.Message); }
            clones.Clear();
            groups.Clear();
            StopHold();
            SessionActive = false;
            built = false;
            // Restores the scale taken at open, so repeated sessions do not compound it.
            if (scaledTransform != null) { scaledTransform.localScale = originalScale; scaledTransform = null; }
            forcedClose = false;
            // Non-early entries wait this many Flush calls after the session ends before their
            // keys are sent.
            settleFrames = Plugin.SendDelayFrames.Value;
            // The editor opens last, after the radial state is restored and the session is marked
            // inactive.
            if (openEditorAfterClose)
            {
                openEditorAfterClose = false;
                RadialEditor.Open(editorWheelName);
            }
        }

        private static bool ReleaseToUseEnabled() => Traverse.Create(Data).Field("EnableReleaseToUseMode").GetValue<bool>();
        private static float HoldDelay() => Traverse.Create(Data).Field("HoldCloseDelay").GetValue<float>();
        /// <summary>
        /// Strictly greater than HoldCloseDelay, counted in unscaled seconds since the wheel
        /// opened.
        /// </summary>
        private static bool HeldLongEnough() => Time.unscaledTime - pressTime > HoldDelay();
        private static bool forcedClose;
        private static float pressTime;     // second the wheel opened
        private static int openFrame;       // frame the wheel opened; nothing closes it before the next one

        /// <summary>
        /// Replaces the radial's GetClose/GetReleaseToUse. The game's own close still applies and the
        /// origin key pressed again closes the wheel. In the default mode releasing the key after the
        /// hold delay closes it, or uses the selection when Release to Use is on; in the other modes
        /// releasing the key uses the selection, or closes the wheel when nothing is selected.
        /// </summary>
        private static void OverrideControls()
        {
            // The game's close delegate is captured once, so its own close conditions keep working
            // alongside the open key.
            var origClose = Prop<Func<bool>>(radial, "GetClose");
            SetProp(radial, "GetClose", (Func<bool>)delegate
            {
                if (origClose != null && origClose()) return true;
                // On the frame the wheel opened, the open-key press that opened it must not also
                // count as the close press.
                if (Time.frameCount <= openFrame) return false;
                if (OpenKeyUtil.IsDown(wheel)) return true;
                if (Mode() == default(CloseMode))
                    return !ReleaseToUseEnabled() && HeldLongEnough() && OpenKeyUtil.IsUp(wheel);
                var sel = Prop<UnityEngine.Object>(radial, "Selected");
                // In the other modes, releasing the open key with nothing selected closes the
                // wheel. With a selection, GetReleaseToUse takes over.
                return !OpenKeyUtil.IsPressed(wheel) && sel == null;
            });
            SetProp(radial, "GetReleaseToUse", (Func<bool>)delegate
            {
                if (Time.frameCount <= openFrame) return false;
                return Mode() != default(CloseMode)
                    ? !OpenKeyUtil.IsPressed(wheel)
                    : ReleaseToUseEnabled() && HeldLongEnough() && OpenKeyUtil.IsUp(wheel);
            });
        }

        private static Transform scaledTransform;
        private static Vector3 originalScale;
        private static bool loggedTintInfo;

        private static void ApplyScale()
        {
            float s = Plugin.WheelScale.Value;
            var comp = radial as Component;
            // A scale of 1 leaves scaledTransform null, so End has nothing to restore.
            if (comp == null || Mathf.Approximately(s, 1f)) return;
            scaledTransform = comp.transform;
            originalScale = scaledTransform.localScale;
            scaledTransform.localScale = originalScale * s;
        }

        /// <summary>
        /// Tints a tile with the configured wheel colour: the colour properties of its BackgroundMaterial
        /// are replaced as TryShade says, keeping each property's alpha scaled by the colour's alpha.
        /// The shader's colour properties are logged once. If no property was replaced, the Background
        /// image is tinted instead.
        /// </summary>
        private static void ApplyTint(Component el)
        {
            if (el == null || !Plugin.TryGetWheelColor(out var c)) return;
            var tr = Traverse.Create(el);
            var mat = tr.Property("BackgroundMaterial").GetValue<Material>();
            if (mat != null && mat.shader != null)
            {
                var sh = mat.shader;
                var dump = new System.Text.StringBuilder();
                int tinted = 0;
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    if (sh.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                    var name = sh.GetPropertyName(i);
                    var orig = mat.GetColor(name);
                    dump.Append(name).Append('=').Append(orig).Append("; ");
                    if (TryShade(name, c, out var shade))
                    {
                        // Alpha is the property's own alpha scaled by the colour's alpha. For
                        // example, 0.8 × 0.5 = 0.4.
                        mat.SetColor(name, new Color(shade.r, shade.g, shade.b, orig.a * c.a));
                        tinted++;
                    }
                }
                if (!loggedTintInfo)
                {
                    loggedTintInfo = true;
                    Plugin.Verbose("Native wheel tint: shader '" + sh.name + "', tinted " + tinted + " color propert"
                        + (tinted == 1 ? "y" : "ies") + ". Color properties found: " + dump);
                }
                // The Background image is tinted only when there is no material or no property
                // matched TryShade.
                if (tinted > 0) return;
            }
            var bg = tr.Property("Background").GetValue<Image>();
            if (bg != null) bg.color = new Color(c.r, c.g, c.b, bg.color.a * c.a);
        }

        /// <summary>
        /// Which shade a shader colour property gets; false keeps the property's original colour.
        /// </summary>
        private static bool TryShade(string property, Color baseColor, out Color shade)
        {
            string p = property.ToLowerInvariant();
            shade = baseColor;
            // Order matters here. "unselected" contains "select", so it must be tested before the
            // hover/select branch, or unselected tiles would get the hover shade.
            if (p.Contains("unselected") || p == "_color" || p.Contains("base")
                || p.Contains("background") || p.Contains("tint"))
                return true;                                                       // the wheel's own colour, as is
            if (p.Contains("activated") || p.Contains("select") || p.Contains("hover") || p.Contains("highlight"))
            {
                // Example: base (0, 0, 1) moved 45% toward orange gives (0.45, 0.324, 0.631).
                // Alpha is replaced by the caller.
                shade = Color.Lerp(baseColor, new Color(1f, 0.72f, 0.18f), 0.45f); // mouse over
                return true;
            }
            if (p.Contains("queued"))
            {
                // Example: base (0, 0, 1) moved 30% toward white gives (0.3, 0.3, 1).
                shade = Color.Lerp(baseColor, Color.white, 0.3f);                  // queued
                return true;
            }
            return false;                                                          // alpha / cutoff / mask, keep
        }
        private static UnityEngine.Component MakeEditTile(UnityEngine.Component prefab)
        {
            var el = UnityEngine.Object.Instantiate(prefab);
            var tr = Traverse.Create(el);
            tr.Property("Name").SetValue("Edit wheel");
            // The editor opens from End, after the radial has been restored. The wheel name is
            // taken at click time.
            tr.Property("Interact").SetValue((Func<bool>)delegate { openEditorAfterClose = true; editorWheelName = CurrentWheel().name; return true; });
            tr.Property("CloseOnInteract").SetValue((Func<bool>)delegate { return true; });
            var img = tr.Property("Icon").GetValue<Image>();
            // Falls back to the generated gear when there is neither a wheel icon nor an editor
            // default icon.
            if (img != null) { img.sprite = WheelIcon() ?? Gear(); img.gameObject.SetActive(true); }
            return el;
        }

        /// <summary>The wheel's own icon or, for wheels without one, the editor's default icon.</summary>
        private static Sprite WheelIcon()
        {
            var w = CurrentWheel();
            return (w != null && !string.IsNullOrEmpty(w.icon) ? RadialMenu.Instance.LoadIcon(w.icon) : null)
                ?? RadialMenu.Instance.EditorDefaultIcon();
        }

        private static Sprite gearSprite;
        internal static Sprite DefaultEditorIcon() => RadialMenu.Instance.EditorDefaultIcon() ?? Gear();

        private static Sprite Gear()
        {
            if (gearSprite != null) return gearSprite;
            const int size = 96; var t = new Texture2D(size, size, TextureFormat.RGBA32, false); t.filterMode = FilterMode.Bilinear;
            var px = new Color[size * size]; float c = size / 2f - 0.5f;
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float dx = x - c, dy = y - c, r = Mathf.Sqrt(dx * dx + dy * dy) / c;
                // Angle is shifted to 0–360 so the modulo is positive. This gives 8 teeth, each
                // 24° wide with 21° gaps.
                bool tooth = (Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 360f) % 45f < 24f;
                // Radii are relative to the centre distance c = 47.5 px. The solid ring spans
                // 0.3–0.58 and the teeth span 0.58–0.8.
                float a = r > 0.3f && r < 0.58f ? 1f : (tooth && r >= 0.58f && r < 0.8f ? 1f : 0f);
                px[y * size + x] = new Color(1f, 0.72f, 0.18f, a);
            }
            t.SetPixels(px); t.Apply();
            return gearSprite = Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100);
        }
        private static Sprite Dot()
        {
            if (dotSprite != null) return dotSprite;
            const int size = 64;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var px = new Color[size * size];
            float c = size / 2f - 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    // The edge sits at 0.8 of the radius and fades over about 1.5 px. With c =
                    // 31.5, alpha is 1 from about 0.752 inward and 0 at 0.8.
                    px[y * size + x] = new Color(1f, 0.72f, 0.18f,
                        Mathf.Clamp01((0.8f - d) * c / 1.5f));
                }
            t.SetPixels(px);
            t.Apply();
            return dotSprite = Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100);
        }

        public static void BuildInto(object r, object config)
        {
            var data = Data;
            var template = Traverse.Create(data).Field("EmoteElement").GetValue() as Component;
            if (template == null) throw new InvalidOperationException("RadialData.SO.EmoteElement not found");

            // Cleared per page, so hold-open lookups see only the tiles currently shown.
            elementEntries.Clear();
            List<Entry> entries = null;
            // A config found in groups means a group page, which gets the group's children. Any
            // other config, or none (the Tick fallback), gets the current wheel's entries.
            bool group = config != null && groups.TryGetValue(config, out entries);
            if (!group || entries == null) { group = false; entries = CurrentWheel().entries; }
            var parentConfig = config ?? Traverse.Create(data).Field("MainGroupConfig").GetValue();

            // the edit tile takes the first slot on the main wheel; groups and group-style wheels get one
            // tile per entry, other wheels at least the configured slot count
            int editSlot = group || !Plugin.ShowEditorTile.Value ? 0 : 1;
            // Example: Slots = 8, 3 entries, edit tile shown gives max(8, 3 + 1) = 8 tiles: 1
            // edit, 3 entries, 4 empty. An empty group still gets 1 empty tile.
            int count = group || CurrentWheel().groupStyle ? Mathf.Max(1, entries.Count + editSlot) : Mathf.Max(Plugin.Slots.Value, entries.Count + editSlot);
            // ConstructRadial takes a list typed to RadialMenuElement, so the list type is made by
            // reflection.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ElementType));
            for (int i = 0; i < count; i++)
            {
                if (i < editSlot) 
                { 
                    var editEl = MakeEditTile(template); 
                    ApplyTint(editEl); 
                    list.Add(editEl); 
                    continue; 
                }
                int idx = i - editSlot;
                var entry = idx < entries.Count ? entries[idx] : null;
                Component el = null;
                if (entry != null && entry.IsGroup()) el = MakeGroup(entry, parentConfig, r);
                // A group that could not be built becomes an empty plain tile, not a tile running
                // the group entry.
                if (el == null) { el = UnityEngine.Object.Instantiate(template); Setup(el, entry != null && entry.IsGroup() ? null : entry); }
                ApplyTint(el);
                list.Add(el);
            }
            AccessTools.Method(RadialType, "ConstructRadial").Invoke(r, new object[] { list });
            built = true;
            Plugin.Verbose("Native wheel: built " + entries.Count + " entries (" + count
                + (group ? " tiles + back tile, inside a group)" : " slots)"));
        }

        /// <summary>
        /// A group tile: the game's GroupElement, initialised with a copy of MainGroupConfig whose
        /// entries are the group's children. The copies are tracked and destroyed in End().
        /// </summary>
        private static Component MakeGroup(Entry e, object parentConfig, object r)
        {
            try
            {
                var data = Data;
                var proto = Traverse.Create(data).Field("GroupElement").GetValue() as Component;
                var template = Traverse.Create(data).Field("MainGroupConfig").GetValue() as UnityEngine.Object;
                if (proto == null || template == null)
                {
                    Plugin.Warn("Cannot create group '" + e.label + "': the game's group template was not found.", false);
                    return null;
                }
                var cfg = UnityEngine.Object.Instantiate(template);
                // Keyed by the config copy, so when the game later opens this group and
                // InitRadialConfig runs on the copy, BuildInto finds the group's children through
                // the prefix's __instance.
                groups[cfg] = e.children;
                clones.Add(cfg);
                var el = UnityEngine.Object.Instantiate(proto);
                MethodInfo init = null;
                // The first Init with three parameters is taken, and the arguments are passed as
                // (config copy, parent config, radial).
                foreach (var m in el.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (m.Name == "Init" && m.GetParameters().Length == 3) { init = m; break; }
                if (init == null) throw new InvalidOperationException("GroupElement.Init not found");
                init.Invoke(el, new[] { cfg, parentConfig, r });
                var tr = Traverse.Create(el);
                tr.Property("Name").SetValue(e.label ?? "");
                var img = tr.Property("Icon").GetValue<Image>();
                if (img != null)
                {
                    img.sprite = RadialMenu.Instance.LoadIcon(e.icon) ?? Dot();
                    img.gameObject.SetActive(true);
                }
                return el;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Cannot create group '" + e.label + "': " + ex);
                return null;
            }
        }

        // maps native elements back to their entry for hold-open click detection
        private static readonly Dictionary<UnityEngine.Object, Entry> elementEntries = new Dictionary<UnityEngine.Object, Entry>();
        private static readonly Dictionary<object, List<Entry>> groups = new Dictionary<object, List<Entry>>();
        private static readonly List<UnityEngine.Object> clones = new List<UnityEngine.Object>();

        /// <summary>
        /// Assigns an entry to an element: name, icon, and the Interact / CloseOnInteract callbacks.
        /// </summary>
        private static void Setup(Component el, Entry e)
        {
            var tr = Traverse.Create(el);
            tr.Property("Name").SetValue(e == null ? "" : (e.label ?? ""));
            // empty slots get no Interact; CloseOnInteract decides whether a click closes the wheel
            tr.Property("Interact").SetValue(e == null ? null : (Func<bool>)delegate { OnTileInteract(e); return true; });
            tr.Property("CloseOnInteract").SetValue((Func<bool>)delegate { return TileCloses(); });
            // Empty slots are not mapped, so hold-open never fires on them.
            if (e != null) elementEntries[el] = e;
            var img = tr.Property("Icon").GetValue<Image>();
            if (img != null)
            {
                Sprite sprite = null;
                if (e != null) sprite = RadialMenu.Instance.LoadIcon(e.icon) ?? Dot();
                img.sprite = sprite;
                // An empty slot hides its icon object.
                img.gameObject.SetActive(sprite != null);
            }
        }

        // tap mode: a click closes the wheel and queues the entry's keys. hold-open mode: while the open
        // key is held, a click keeps the wheel open and HoldTick holds the keys instead.
        private static bool TileCloses() => Mode() != CloseMode.HoldOpen || !OpenKeyUtil.IsPressed(wheel);
        private static void OnTileInteract(Entry e)
        {
            // Interact is ignored here because HoldTick has already held this entry's keys on the
            // pointer press.
            if (Mode() == CloseMode.HoldOpen && OpenKeyUtil.IsPressed(wheel)) return;   // keys handled by HoldTick
            Run(e);
        }

        private static void Run(Entry e)
        {
            if (!ModShortcuts.ResolveKeys(e, out var keys, out var error))
            { Plugin.Warn("Entry '" + e.label + "' has invalid keys \"" + e.keys + "\": " + error, true); return; }
            // An entry's own early setting wins. A null early falls back to the global setting.
            bool early = e.early ?? Plugin.SendDuringCloseAnimation.Value;
            pending.Add(new Pending { label = e.label, keys = keys, chosenAt = Time.unscaledTime, early = early });
            Plugin.Verbose("Entry '" + e.label + "' chosen, keys will be sent "
                + (early ? "while the wheel is closing." : "once the wheel has closed."));
        }

        // keys held from click to mouse release in hold-open mode; released by StopHold, also when the
        // session ends.
        private static List<KeyCode> heldKeys;
        private static int heldSince;
        private static void HoldTick()
        {
            // A hold lasts until the pointer is released, but at least 2 frames. For example, keys
            // held at frame 100 can be released at frame 102 at the earliest.
            if (heldKeys != null) { if (!PointerPressed() && Time.frameCount - heldSince >= 2) StopHold(); return; }
            // A new hold starts only on a fresh pointer press in hold-open mode with the open key
            // still down.
            if (Mode() != CloseMode.HoldOpen || !PointerDown() || !OpenKeyUtil.IsPressed(wheel)) return;
            var sel = Traverse.Create(radial).Property("Selected").GetValue() as UnityEngine.Object;
            // Only tiles mapped in elementEntries (real entries of the page shown) can be held.
            // Edit, group and empty tiles are ignored.
            if (sel == null || !elementEntries.TryGetValue(sel, out var e)) return;
            if (!ModShortcuts.ResolveKeys(e, out var keys, out var error))
            { Plugin.Warn("Entry '" + e.label + "' has invalid keys \"" + e.keys + "\": " + error, true); return; }
            InputInjector.HoldStart(keys);
            heldKeys = keys;
            heldSince = Time.frameCount;
            Plugin.Verbose("Entry '" + e.label + "' clicked in hold-open mode, keys held: "
                + string.Join(" + ", keys.ConvertAll(k => k.ToString()).ToArray()));
        }
        /// <summary>
        /// Safe to call when nothing is held, because heldKeys is checked and cleared.
        /// </summary>
        private static void StopHold() { if (heldKeys != null) { InputInjector.HoldEnd(heldKeys); heldKeys = null; } }

        /// <summary>
        /// Left mouse button or joystick button 0 count as the pointer.
        /// </summary>
        private static bool PointerPressed() => Input.GetMouseButton(0) || Input.GetKey(KeyCode.JoystickButton0);
        private static bool PointerDown() => Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.JoystickButton0);

        private static CloseMode Mode() => Wheels.EffectiveClose(CurrentWheel());

        /// <summary>
        /// Before any wheel has been opened, the main wheel is used.
        /// </summary>
        private static Wheel CurrentWheel() { return wheel ?? Wheels.Main; }

        /// <summary>
        /// The game's own input lock, InteractionDelay from RadialData.SO; logged when the wheel opens.
        /// </summary>
        private static float GameInputLock()
        {
            // A negative delay is shown as 0, and a failed read also gives 0. The value is used
            // only for logging.
            try { return Mathf.Max(0f, Traverse.Create(Data).Field("InteractionDelay").GetValue<float>()); }
            catch (Exception) { return 0f; }
        }

        /// <summary>How long an early entry waits after it was picked before its keys are sent.</summary>
        private static float InteractionDelay() => Plugin.SendDelaySeconds.Value;

        /// <summary>
        /// Sends queued keys: early entries once their delay has passed, the others once the session
        /// has ended and the configured number of settle frames has gone by.
        /// </summary>
        public static void Flush()
        {
            if (pending.Count == 0) return;
            bool closed = !SessionActive;
            // Settle frames count down one per Flush call only while the session is closed and
            // keys are queued. Early entries still queued at close wait for them too.
            if (closed && settleFrames > 0) { settleFrames--; return; }
            // a per-entry early true sends that entry's keys while the wheel is still open; the rest wait
            // for the close; each entry waits on its own delay
            for (int i = 0; i < pending.Count;)
            {
                var p = pending[i];
                // While the wheel is open, only early entries may go. Once it has closed, every
                // entry is eligible.
                if (!closed && !p.early) { i++; continue; }
                // Example: SendDelaySeconds = 0.1 and chosen at 5.0 s means an early entry is sent
                // by the first Flush at or after 5.1 s. Non-early entries wait no time beyond the
                // settle frames.
                float wait = p.early ? InteractionDelay() : 0f;
                if (Time.unscaledTime - p.chosenAt < wait) { i++; continue; }
                InputInjector.Tap(p.keys);
                Plugin.Verbose("Entry '" + p.label + "' -> sending keys: " + string.Join(" + ",
                    p.keys.ConvertAll(k => k.ToString()).ToArray())
                    + " (" + (Time.unscaledTime - p.chosenAt).ToString("0.000") + " s after it was picked, wheel "
                    + (closed ? "closed" : "still closing") + ", early=" + p.early + ", wait used " + wait.ToString("0.000") + " s)");
                // i is not advanced after removal, so the next entry shifts into slot i and is not
                // skipped.
                pending.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// While a wheel session is active, the game's InitRadialConfig builds the wheel's entries
    /// into the radial instead of its own.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_ValheimRadialConfigInit
    {
        private static MethodBase TargetMethod() =>
            AccessTools.Method("Valheim.UI.ValheimRadialConfig:InitRadialConfig");

        private static bool Prefix(object __instance, object[] __args)
        {
            // Outside a session, vanilla wheels are left untouched.
            if (!NativeRadial.SessionActive) return true;
            try
            {
                NativeRadial.BuildInto(__args[0], __instance);
                // Returning false skips the game's own InitRadialConfig.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Native wheel build failed, showing vanilla: " + e);
                // If the build throws, the game's original method runs, so a vanilla wheel is
                // shown instead of nothing.
                return true;
            }
        }
    }

    /// <summary>
    /// Scales the tiles' unselected, activated and queued colour alphas by the wheel colour's
    /// alpha while a wheel session is active.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_TileAlpha
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var t = AccessTools.TypeByName("Valheim.UI.RadialMenuElement");
            foreach (string p in new[] { "UnselectedColorAlpha", "ActivatedColorAlpha", "QueuedColorAlpha" })
            {
                var set = t == null ? null : AccessTools.PropertySetter(t, p);
                // Setters missing from the game's type are skipped, so the patch applies to
                // whichever ones exist.
                if (set != null) yield return set;
            }
        }

        /// <summary>
        /// Changing value in a setter prefix changes what gets stored. For example, an alpha of 0.8
        /// with a wheel colour alpha of 0.5 stores 0.4.
        /// </summary>
        private static void Prefix(ref float value)
        {
            if (!NativeRadial.SessionActive) return;
            if (Plugin.TryGetWheelColor(out var c)) value *= c.a;
        }
    }
}
