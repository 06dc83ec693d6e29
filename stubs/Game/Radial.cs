// Stand-in for the game's radial menu (Valheim.UI): the wheel component RadialBase, its data
// (RadialData, RadialDataInitializer), its page configs (ValheimRadialConfig), the tile elements
// (RadialMenuElement, the group and item elements), the info window (RadialInventoryInfo), the helper
// that gives the wheel its default controls, and the GuiBar the item tiles use. The wheel places
// the tiles it is given around a circle, selects the one in the pointer's direction, polls its close
// and release-to-use delegates every frame, uses tiles on click, enters and leaves groups, and closes
// after its toggle animation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public class RadialData : ScriptableObject
    {
        /// <summary>One emote and its picture.</summary>
        [Serializable]
        public class EmoteMapping
        {
            public Emotes Emote;
            public Sprite Sprite;
        }

        public static RadialData SO;

        public static void Init(RadialData data) => SO = data;

        public ValheimRadialConfig OpenConfig;
        public ValheimRadialConfig MainGroupConfig;
        public RadialMenuElement EmoteElement;
        public RadialGroupElement GroupElement;
        public RadialItemElement ItemElement;
        public bool EnableReleaseToUseMode;
        public float HoldCloseDelay = 0.3f;
        public float InteractionDelay = 0.2f;
        public bool EnableToggleAnimation = true;
        public float ToggleAnimDuration = 0.15f;
        public List<EmoteMapping> EmoteMappings = new List<EmoteMapping>();
        public Sprite BackIcon;

        public Sprite SpriteOf(Emotes emote) => EmoteMappings.FirstOrDefault(m => m.Emote == emote)?.Sprite;
    }

    /// <summary>Hands its data object to RadialData when it wakes up, as the game's scene does.</summary>
    public class RadialDataInitializer : MonoBehaviour
    {
        [SerializeField] public RadialData _dataObject;

        void Awake() { if (_dataObject != null) RadialData.Init(_dataObject); }
    }

    /// <summary>One page of the wheel: some emote tiles and, optionally, a group tile leading to another page.</summary>
    public class ValheimRadialConfig : ScriptableObject
    {
        public string m_title = "";
        public List<Emotes> m_emotes = new List<Emotes>();
        public ValheimRadialConfig m_group;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitRadialConfig(RadialBase radial)
        {
            RadialData data = RadialData.SO;
            var list = new List<RadialMenuElement>();
            foreach (Emotes emote in m_emotes)
            {
                RadialMenuElement e = UnityEngine.Object.Instantiate(data.EmoteElement);
                e.Name = emote.ToString();
                e.Icon.sprite = data.SpriteOf(emote);
                e.Interact = () => { Emote.DoEmote(emote); return true; };
                e.CloseOnInteract = () => true;
                list.Add(e);
            }
            if (m_group != null)
            {
                RadialGroupElement g = UnityEngine.Object.Instantiate(data.GroupElement);
                g.Init(m_group, this, radial);
                g.Name = m_group.m_title;
                list.Add(g);
            }
            radial.ConstructRadial(list);
        }
    }

    public static class RadialConfigHelper
    {
        /// <summary>The wheel's own controls: its open key pressed again closes it; with the game's
        /// release-to-use setting, letting go of the key after HoldCloseDelay uses the selected tile.</summary>
        public static void SetItemInteractionControls(RadialBase radial)
        {
            radial.GetClose = () => Time.frameCount > radial.openFrame && ZInput.GetButtonDown("OpenRadial");
            radial.GetReleaseToUse = () =>
            {
                RadialData data = RadialData.SO;
                return data != null && data.EnableReleaseToUseMode && Time.frameCount > radial.openFrame
                    && Time.unscaledTime - radial.openTime > data.HoldCloseDelay && ZInput.GetButtonUp("OpenRadial");
            };
        }
    }

    /// <summary>Runs timed steps (t from 0 to 1) for the wheel's UI, ticked by the wheel every frame.</summary>
    public class RadialAnimator
    {
        readonly List<(float start, float duration, Action<float> step)> running = new List<(float, float, Action<float>)>();
        public float m_duration = 0.1f;

        public void Animate(float duration, Action<float> step) => running.Add((Time.unscaledTime, duration, step));

        internal void Tick()
        {
            foreach (var r in running.ToList())
            {
                float t = r.duration <= 0 ? 1f : Mathf.Clamp01((Time.unscaledTime - r.start) / r.duration);
                r.step(t);
                if (t >= 1f) running.Remove(r);
            }
        }
    }

    public class RadialMenuElement : MonoBehaviour
    {
        public enum TileState { Unselected = 0, Activated = 1, Queued = 2 }

        // Fields, so a clone's references point at the clone's own children.
        [SerializeField] public Image m_icon;
        [SerializeField] public Image m_background;
        [SerializeField] public Material m_backgroundMaterial;
        string m_name = "", m_subTitle = "";
        float m_unselectedAlpha = 0.5f, m_activatedAlpha = 1f, m_queuedAlpha = 0.8f;

        public string Name { get => m_name; set => m_name = value ?? ""; }
        public string SubTitle { get => m_subTitle; set => m_subTitle = value ?? ""; }
        public Func<bool> Interact { get; set; }
        public Func<bool> CloseOnInteract { get; set; }
        public Image Icon => m_icon;
        public Image Background => m_background;
        public Material BackgroundMaterial => m_backgroundMaterial;
        public TileState State { get; private set; }

        public float UnselectedColorAlpha
        {
            get => m_unselectedAlpha;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_unselectedAlpha = value; Show(TileState.Unselected, value); }
        }

        public float ActivatedColorAlpha
        {
            get => m_activatedAlpha;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_activatedAlpha = value; Show(TileState.Activated, value); }
        }

        public float QueuedColorAlpha
        {
            get => m_queuedAlpha;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_queuedAlpha = value; Show(TileState.Queued, value); }
        }

        // Every tile gets its own material, so tinting one does not tint the template.
        protected virtual void Awake()
        {
            if (m_backgroundMaterial != null) m_backgroundMaterial = new Material(m_backgroundMaterial);
        }

        /// <summary>The background takes the material's colour for the state, with the state's alpha.</summary>
        void Show(TileState state, float alpha)
        {
            State = state;
            if (m_background == null) return;
            string property = state == TileState.Activated ? "_HighlightColor" : state == TileState.Queued ? "_SelectedColor" : "_Color";
            Color c = m_backgroundMaterial != null && m_backgroundMaterial.HasProperty(property) ? m_backgroundMaterial.GetColor(property) : m_background.color;
            m_background.color = new Color(c.r, c.g, c.b, alpha);
        }
    }

    /// <summary>A tile that opens another page of the wheel.</summary>
    public class RadialGroupElement : RadialMenuElement
    {
        public ValheimRadialConfig m_config, m_parentConfig;

        public void Init(ValheimRadialConfig config, ValheimRadialConfig parentConfig, RadialBase radial)
        {
            m_config = config;
            m_parentConfig = parentConfig;
            SubTitle = "Group";
            Interact = () => { radial.EnterGroup(config); return true; };
            CloseOnInteract = () => false;
        }
    }

    /// <summary>A tile that shows an item: its child "Item" holds "icon", "amount" and "durability".</summary>
    public class RadialItemElement : RadialMenuElement
    {
        [SerializeField] public Image m_itemIcon;
        [SerializeField] public Text m_amount;
        [SerializeField] public GuiBar m_durability;
    }

    /// <summary>The info window next to the wheel: the player's numbers and a tooltip for the hovered tile.</summary>
    public class RadialInventoryInfo : MonoBehaviour
    {
        [SerializeField] public Text m_itemTitleText;
        [SerializeField] public Text m_itemTooltipText;
        [SerializeField] public RectTransform m_itemTooltip;
        [SerializeField] public Text m_statsText;
        public float m_toolTipMinHeight = 80f;
        public float m_toolTipMaxHeight = 400f;
        public float m_alpha = 1f;

        public void SetTooltip(string title, string text, RadialAnimator anim)
        {
            m_itemTooltip.gameObject.SetActive(true);
            m_itemTitleText.text = title;
            m_itemTooltipText.text = text;
            StartResize(anim);
        }

        public void HideToolTip(RadialAnimator anim)
        {
            m_itemTitleText.text = "";
            m_itemTooltipText.text = "";
            m_itemTooltip.gameObject.SetActive(false);
        }

        public void SetAlpha(float alpha) => m_alpha = Mathf.Clamp01(alpha);

        public void RefreshInfo()
        {
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            m_statsText.text = inv == null ? "" : "Items " + inv.GetAllItems().Count + "  Weight "
                + inv.GetTotalWeight().ToString("0.0", CultureInfo.InvariantCulture) + "/300";
        }

        public void ResizeTooltipHeight(float height) =>
            m_itemTooltip.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Clamp(height, m_toolTipMinHeight, m_toolTipMaxHeight));

        /// <summary>Grows or shrinks the tooltip to fit its texts, over the animator's duration.</summary>
        public void StartResize(RadialAnimator anim)
        {
            float target = m_itemTitleText.preferredHeight + m_itemTooltipText.preferredHeight + 30f;
            if (anim == null) { ResizeTooltipHeight(target); return; }
            float from = m_itemTooltip.rect.height;
            anim.Animate(anim.m_duration, t => ResizeTooltipHeight(Mathf.Lerp(from, target, t)));
        }
    }

    public class RadialBase : MonoBehaviour
    {
        public bool Active { get; private set; }
        public bool CanOpen { get; set; } = true;
        public bool InRadialBlockingPlaceMode { get; set; }
        public RadialMenuElement LastUsed { get; set; }
        public RadialMenuElement Selected { get; private set; }
        public Func<bool> GetClose { get; set; }
        public Func<bool> GetReleaseToUse { get; set; }

        public Stack<ValheimRadialConfig> m_backConfigs = new Stack<ValheimRadialConfig>();
        public RadialAnimator m_animationManager = new RadialAnimator();
        [SerializeField] public RectTransform m_elementRoot;
        [SerializeField] public Text m_centerText;
        public float m_radius = 180f, m_innerRadius = 50f;
        public float m_unselectedAlpha = 0.5f, m_activatedAlpha = 1f, m_queuedAlpha = 0.8f;

        readonly List<RadialMenuElement> elements = new List<RadialMenuElement>();
        ValheimRadialConfig current;
        RadialMenuElement queued, backTile;
        float closeAt = -1f;
        internal int openFrame = -1;
        internal float openTime, closedTime = -1000f;

        public IReadOnlyList<RadialMenuElement> Elements => elements;
        public ValheimRadialConfig CurrentConfig => current;
        public bool Closing => closeAt >= 0f;

        void Awake() => RadialConfigHelper.SetItemInteractionControls(this);

        /// <summary>Opens the wheel on a page; a back config, when given, is the page its back tile returns to.</summary>
        public void Open(ValheimRadialConfig config, ValheimRadialConfig backConfig)
        {
            if (Active && !Closing) return;
            // The wheel acts for the local player (emotes, items), so without one it stays shut.
            if (!CanOpen || InRadialBlockingPlaceMode || config == null || Player.m_localPlayer == null) { GameWorld.Say("Radial menu cannot open"); return; }
            if (Closing) FinishClose();
            Active = true;
            openFrame = Time.frameCount;
            openTime = Time.unscaledTime;
            queued = null;
            Selected = null;
            m_backConfigs.Clear();
            if (backConfig != null) m_backConfigs.Push(backConfig);
            if (m_elementRoot != null) m_elementRoot.gameObject.SetActive(true);
            GameWorld.Say("Radial menu opens");
            current = config;
            config.InitRadialConfig(this);
        }

        /// <summary>Shows the given tiles evenly around the circle, first at the top, clockwise; inside a group a back tile follows.</summary>
        public void ConstructRadial(List<RadialMenuElement> newElements)
        {
            foreach (RadialMenuElement old in elements)
                if (old != null && !newElements.Contains(old)) Destroy(old.gameObject);
            elements.Clear();
            elements.AddRange(newElements.Where(e => e != null));
            if (m_backConfigs.Count > 0 && RadialData.SO != null && RadialData.SO.EmoteElement != null)
            {
                backTile = Instantiate(RadialData.SO.EmoteElement);
                backTile.Name = "Back";
                backTile.Icon.sprite = RadialData.SO.BackIcon;
                backTile.Interact = () => { Back(); return true; };
                backTile.CloseOnInteract = () => false;
                elements.Add(backTile);
            }
            for (int i = 0; i < elements.Count; i++)
            {
                RadialMenuElement e = elements[i];
                e.transform.SetParent(m_elementRoot, false);
                e.gameObject.SetActive(true);
                float angle = i * 2f * Mathf.PI / elements.Count;
                if (e.transform is RectTransform rt) rt.anchoredPosition = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * m_radius;
            }
            Selected = null;
            RefreshStates();
        }

        public void EnterGroup(ValheimRadialConfig config)
        {
            if (current != null) m_backConfigs.Push(current);
            current = config;
            config.InitRadialConfig(this);
        }

        public void Back()
        {
            if (m_backConfigs.Count == 0) return;
            current = m_backConfigs.Pop();
            current.InitRadialConfig(this);
        }

        /// <summary>Closes after the toggle animation, or at once.</summary>
        public void Close(bool immediate = false)
        {
            if (!Active) return;
            RadialData data = RadialData.SO;
            if (immediate || data == null || !data.EnableToggleAnimation || data.ToggleAnimDuration <= 0f) { FinishClose(); return; }
            if (Closing) return;
            closeAt = Time.unscaledTime + data.ToggleAnimDuration;
            GameWorld.Say("Radial menu closing");
        }

        void FinishClose()
        {
            Active = false;
            closeAt = -1f;
            closedTime = Time.unscaledTime;
            foreach (RadialMenuElement e in elements) if (e != null) Destroy(e.gameObject);
            elements.Clear();
            Selected = null;
            queued = null;
            if (m_centerText != null) m_centerText.text = "";
            if (m_elementRoot != null) m_elementRoot.gameObject.SetActive(false);
            GameWorld.Say("Radial menu closed");
        }

        void Update()
        {
            m_animationManager.Tick();
            if (!Active) return;
            if (Closing)
            {
                if (Time.unscaledTime >= closeAt) FinishClose();
                else RefreshStates();
                return;
            }
            elements.RemoveAll(e => e == null);
            Select();
            RefreshStates();
            if (ZInput.GetButtonDown("Menu")) { Close(false); return; }
            if (GetClose != null && GetClose()) { Close(false); return; }
            if (GetReleaseToUse != null && GetReleaseToUse() && Selected != null) { Use(Selected, true); return; }
            if (Input.GetMouseButtonDown(0) && Selected != null) Use(Selected, false);
        }

        /// <summary>The tile in the pointer's direction from the screen centre; none near the centre.</summary>
        void Select()
        {
            Vector2 d = (Vector2)Input.mousePosition - new Vector2(Screen.width / 2f, Screen.height / 2f);
            if (elements.Count == 0 || d.magnitude < m_innerRadius * transform.lossyScale.x) { Selected = null; return; }
            float angle = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
            if (angle < 0f) angle += 360f;
            float step = 360f / elements.Count;
            Selected = elements[Mathf.FloorToInt((angle + step / 2f) / step) % elements.Count];
        }

        void RefreshStates()
        {
            foreach (RadialMenuElement e in elements)
            {
                if (e == null) continue;
                if (e == queued) e.QueuedColorAlpha = m_queuedAlpha;
                else if (e == Selected) e.ActivatedColorAlpha = m_activatedAlpha;
                else e.UnselectedColorAlpha = m_unselectedAlpha;
            }
            if (m_centerText != null) m_centerText.text = Selected != null ? Selected.Name : "";
        }

        /// <summary>Runs a tile: Interact, then close when it did something and CloseOnInteract agrees. A
        /// tile without Interact (a blank one) does nothing when clicked; released over, it closes the wheel.</summary>
        void Use(RadialMenuElement e, bool released)
        {
            if (e.Interact == null) { if (released) Close(false); return; }
            bool done = e.Interact();
            if (!Active || Closing || e == null || !elements.Contains(e)) return;
            if (!(e is RadialGroupElement) && e != backTile) LastUsed = e;
            if (done && (e.CloseOnInteract == null || e.CloseOnInteract()))
            {
                queued = e;
                Close(false);
            }
        }

        /// <summary>What the game's wheel shows now, one line per part: every tile's name, subtitle, icon,
        /// background alpha and colour, item parts, the selected tile, and the info window's texts.</summary>
        public static List<string> Describe()
        {
            var lines = new List<string>();
            RadialBase r = Hud.instance != null ? Hud.instance.m_radialMenu : null;
            if (r == null) { lines.Add("Radial menu: none"); return lines; }
            if (!r.Active) { lines.Add("Radial menu: closed, scale " + F(r.transform.localScale.x)); return lines; }
            lines.Add("Radial menu: " + (r.Closing ? "closing" : "open") + ", page " + (r.current != null ? r.current.name : "?")
                + ", " + r.elements.Count + " tiles, back configs " + r.m_backConfigs.Count
                + ", scale " + F(r.transform.localScale.x) + ", centre \"" + (r.m_centerText != null ? r.m_centerText.text : "") + "\"");
            for (int i = 0; i < r.elements.Count; i++)
            {
                RadialMenuElement e = r.elements[i];
                if (e == null) continue;
                Image icon = e.Icon;
                string iconText = icon == null ? "none" : !icon.gameObject.activeSelf ? "hidden"
                    : SpriteName(icon.sprite) + " x" + F(icon.transform.localScale.x);
                Color bg = e.Background != null ? e.Background.color : Color.clear;
                lines.Add((e == r.Selected ? "> " : "  ") + "[" + i + "] \"" + e.Name + "\" sub \"" + e.SubTitle + "\" icon " + iconText
                    + " bg alpha " + F(bg.a) + " rgb(" + F(bg.r) + ", " + F(bg.g) + ", " + F(bg.b) + ") " + e.State
                    + (e is RadialGroupElement ? " group" : "") + (e.Interact == null ? " blank" : ""));
                foreach (Transform child in e.transform)
                {
                    Transform amount = child.Find("amount");
                    if (amount == null) continue;
                    if (!child.gameObject.activeSelf) { lines.Add("      item " + child.name + ": hidden"); continue; }
                    Image itemIcon = child.Find("icon")?.GetComponent<Image>();
                    Text amountText = amount.GetComponent<Text>();
                    Transform dur = child.Find("durability");
                    GuiBar bar = dur != null ? dur.GetComponent<GuiBar>() : null;
                    lines.Add("      item " + child.name + " x" + F(child.localScale.x) + ": icon "
                        + (itemIcon != null && itemIcon.enabled ? SpriteName(itemIcon.sprite) : "none")
                        + ", amount \"" + (amountText != null ? amountText.text : "") + "\", durability "
                        + (bar != null && dur.gameObject.activeSelf ? F(bar.GetValue()) : "hidden"));
                }
            }
            lines.Add("Selected: " + (r.Selected != null ? "\"" + r.Selected.Name + "\"" : "none"));
            RadialInventoryInfo info = r.GetComponentInChildren<RadialInventoryInfo>(true);
            if (info != null && info.gameObject.activeSelf)
            {
                lines.Add("Info window: " + info.m_statsText.text);
                if (info.m_itemTooltip.gameObject.activeSelf)
                    lines.Add("  tooltip (height " + F(info.m_itemTooltip.rect.height) + "): \"" + info.m_itemTitleText.text
                        + "\" / \"" + info.m_itemTooltipText.text.Replace("\n", " | ") + "\"");
            }
            return lines;
        }

        static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        static string SpriteName(Sprite s) => s == null ? "none" : s.name != "" ? s.name : "unnamed " + s.texture.width + "x" + s.texture.height;
    }
}

/// <summary>A bar (durability, health) showing a value from 0 to 1 as the width of its "bar" child.</summary>
public class GuiBar : MonoBehaviour
{
    [SerializeField] public RectTransform m_bar;
    public float m_width = 60f;
    float m_value = 1f;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        if (m_bar != null) m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_width * m_value);
    }

    public float GetValue() => m_value;
}
