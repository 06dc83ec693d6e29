// Stand-in for Unity's immediate mode GUI (IMGUI): Event, GUI, GUIUtility, GUIStyle, GUISkin,
// GUIContent and their enums; GUILayout is in GUILayout.cs. Each frame Engine.Frame calls RunOnGUI,
// which turns the frame's host input into Events and calls every OnGUI once per event, each preceded
// by a Layout event, then once more for Repaint. Controls are plain code from their callers' needs:
// text is measured with a fixed character width (fontSize * 0.55) and line height (fontSize * 1.3).
// What Repaint draws is recorded in GUIRecord for the host's screen print and for tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public class Event
    {
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector2 delta { get; set; }
        public EventModifiers modifiers { get; set; }
        /// <summary>The pointer on the screen, from the top left; mousePosition is it in the current GUI space.</summary>
        internal Vector2 screenPosition;

        /// <summary>In the coordinates of the current window, group or scroll view; far away when the pointer is
        /// outside what they show, so controls there do not react.</summary>
        public Vector2 mousePosition
        {
            get => GUIClip.Local(screenPosition);
            set => screenPosition = GUIClip.ToScreen(value);
        }

        public bool shift { get => Has(EventModifiers.Shift); set => Set(EventModifiers.Shift, value); }
        public bool control { get => Has(EventModifiers.Control); set => Set(EventModifiers.Control, value); }
        public bool alt { get => Has(EventModifiers.Alt); set => Set(EventModifiers.Alt, value); }
        public bool command { get => Has(EventModifiers.Command); set => Set(EventModifiers.Command, value); }
        bool Has(EventModifiers m) => (modifiers & m) != 0;
        void Set(EventModifiers m, bool on) => modifiers = on ? modifiers | m : modifiers & ~m;

        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag || type == EventType.ContextClick;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isScrollWheel => type == EventType.ScrollWheel;

        /// <summary>The event being processed; null outside OnGUI.</summary>
        public static Event current { get; set; }

        /// <summary>Marks the event as taken; Layout and Repaint cannot be used.</summary>
        public void Use()
        {
            if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
        }

        /// <summary>
        /// Every control ID gets the event's raw type in this stub, with no filtering per control,
        /// whereas Unity's GetTypeForControl filters the type, for example while another control
        /// holds hotControl.
        /// </summary>
        public EventType GetTypeForControl(int controlID) => type;

        internal Event Copy() => (Event)MemberwiseClone();

        public override string ToString() => "Event:" + type + (isKey ? " " + keyCode + " '" + character + "'" : "") + " " + mousePosition;
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }

        public static GUIContent none { get; } = new GUIContent("");
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public FontStyle fontStyle { get; set; }
        /// <summary>0 means the default size, 13.</summary>
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Vector2 contentOffset { get; set; }

        public GUIStyle() { }

        /// <summary>A copy with its own states and offsets, so changing it leaves the original alone.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy(); overflow = other.overflow.Copy();
            alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; contentOffset = other.contentOffset;
        }

        static GUIStyle noneStyle;
        public static GUIStyle none => noneStyle ?? (noneStyle = new GUIStyle { name = "none" });

        float FontPx => fontSize > 0 ? fontSize : 13f;
        internal float charWidth => FontPx * 0.55f;
        public float lineHeight => FontPx * 1.3f;

        /// <summary>The lines the text falls into (start index, length): at line breaks, and with wordWrap at
        /// the last space that fits the width (a word longer than the width is cut).</summary>
        internal List<(int start, int length)> Lines(string text, float width)
        {
            var lines = new List<(int, int)>();
            int perLine = wordWrap && width < 1e6f ? Math.Max(1, (int)Math.Floor(width / charWidth + 0.001f)) : int.MaxValue;
            int pos = 0;
            while (true)
            {
                int end = text.IndexOf('\n', pos);
                if (end < 0) end = text.Length;
                while (end - pos > perLine)
                {
                    int brk = text.LastIndexOf(' ', pos + perLine, perLine + 1);
                    if (brk > pos) { lines.Add((pos, brk - pos)); pos = brk + 1; }
                    else { lines.Add((pos, perLine)); pos += perLine; }
                }
                lines.Add((pos, end - pos));
                if (end >= text.Length) break;
                pos = end + 1;
            }
            return lines;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            List<(int start, int length)> lines = Lines(text, float.MaxValue);
            float w = lines.Max(l => l.length) * charWidth + padding.horizontal;
            float h = lines.Count * lineHeight + padding.vertical;
            if (content?.image != null)
            {
                w += content.image.width;
                h = Math.Max(h, content.image.height + padding.vertical);
            }
            if (fixedWidth > 0) w = fixedWidth;
            if (fixedHeight > 0) h = fixedHeight;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float h = Lines(content?.text ?? "", width - padding.horizontal).Count * lineHeight + padding.vertical;
            if (content?.image != null) h = Math.Max(h, content.image.height + padding.vertical);
            return h;
        }

        // Where each line of text starts inside position, following alignment, padding and contentOffset.
        Vector2 LineOrigin(Rect position, List<(int start, int length)> lines, int line)
        {
            Rect c = padding.Remove(position);
            c.x += contentOffset.x; c.y += contentOffset.y;
            float blockH = lines.Count * lineHeight, lineW = lines[line].length * charWidth;
            int col = (int)alignment % 3, row = (int)alignment / 3;
            float x = col == 0 ? c.x : col == 1 ? c.x + (c.width - lineW) / 2f : c.xMax - lineW;
            float y = row == 0 ? c.y : row == 1 ? c.y + (c.height - blockH) / 2f : c.yMax - blockH;
            return new Vector2(x, y + line * lineHeight);
        }

        /// <summary>The top left of the cursor before the character at cursorStringIndex.</summary>
        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
        {
            string text = content?.text ?? "";
            var lines = Lines(text, position.width - padding.horizontal);
            int index = Mathf.Clamp(cursorStringIndex, 0, text.Length), line = lines.Count - 1;
            while (line > 0 && lines[line].start > index) line--;
            Vector2 o = LineOrigin(position, lines, line);
            return new Vector2(o.x + Math.Min(index - lines[line].start, lines[line].length) * charWidth, o.y);
        }

        /// <summary>The string index nearest to a point: the line under it, then the nearest gap between characters.</summary>
        public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition)
        {
            string text = content?.text ?? "";
            var lines = Lines(text, position.width - padding.horizontal);
            float top = LineOrigin(position, lines, 0).y;
            int line = Mathf.Clamp(Mathf.FloorToInt((cursorPixelPosition.y - top) / lineHeight), 0, lines.Count - 1);
            Vector2 o = LineOrigin(position, lines, line);
            int i = Mathf.Clamp(Mathf.RoundToInt((cursorPixelPosition.x - o.x) / charWidth), 0, lines[line].length);
            return lines[line].start + i;
        }

        GUIStyleState State(bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (on) return isActive ? onActive : hasKeyboardFocus ? onFocused : isHover ? onHover : onNormal;
            return isActive ? active : hasKeyboardFocus ? focused : isHover ? hover : normal;
        }

        /// <summary>Draws (records) the style in Repaint; other events draw nothing.</summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            DrawAs("Draw", position, content, isHover, isActive, on, hasKeyboardFocus);

        public void Draw(Rect position, GUIContent content, int controlID) => DrawControl("Draw", position, content, controlID, false);

        internal void DrawControl(string kind, Rect position, GUIContent content, int controlID, bool on)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            bool inside = position.Contains(Event.current.mousePosition);
            int hot = GUIUtility.hotControl;
            bool isHover = inside && GUI.enabled && (hot == 0 || hot == controlID);
            DrawAs(kind, position, content, isHover, hot == controlID && inside, on, GUIUtility.keyboardControl == controlID);
        }

        internal void DrawAs(string kind, Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            GUIStyleState s = State(isHover, isActive, on, hasKeyboardFocus);
            GUIRecord.Add(kind, position, content?.text ?? "", s.textColor, content?.image);
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle horizontalScrollbarThumb { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];

        /// <summary>A skin with the built-in look: light text on dark backgrounds.</summary>
        public GUISkin()
        {
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            GUIStyle Make(string styleName, int l, int r, int t, int b, TextAnchor anchor)
            {
                var s = new GUIStyle { name = styleName, padding = new RectOffset(l, r, t, b), margin = new RectOffset(4, 4, 4, 4), alignment = anchor };
                foreach (GUIStyleState st in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused }) st.textColor = text;
                return s;
            }
            box = Make("box", 4, 4, 4, 4, TextAnchor.UpperCenter);
            button = Make("button", 6, 6, 3, 3, TextAnchor.MiddleCenter);
            label = Make("label", 3, 3, 3, 3, TextAnchor.UpperLeft);
            label.wordWrap = true;
            textField = Make("textfield", 3, 3, 3, 3, TextAnchor.UpperLeft);
            textField.clipping = TextClipping.Clip;
            textArea = new GUIStyle(textField) { name = "textarea", wordWrap = true };
            toggle = Make("toggle", 15, 0, 3, 0, TextAnchor.UpperLeft);
            toggle.stretchWidth = false;
            window = Make("window", 8, 8, 20, 8, TextAnchor.UpperCenter);
            horizontalScrollbar = Make("horizontalscrollbar", 0, 0, 0, 0, TextAnchor.UpperLeft);
            horizontalScrollbar.fixedHeight = 15;
            horizontalScrollbarThumb = Make("horizontalscrollbarthumb", 0, 0, 0, 0, TextAnchor.UpperLeft);
            verticalScrollbar = Make("verticalscrollbar", 0, 0, 0, 0, TextAnchor.UpperLeft);
            verticalScrollbar.fixedWidth = 15;
            verticalScrollbarThumb = Make("verticalscrollbarthumb", 0, 0, 0, 0, TextAnchor.UpperLeft);
            scrollView = Make("scrollview", 0, 0, 0, 0, TextAnchor.UpperLeft);
        }

        IEnumerable<GUIStyle> BuiltIn() => new[] { box, button, label, textField, textArea, toggle, window, horizontalScrollbar, horizontalScrollbarThumb, verticalScrollbar, verticalScrollbarThumb, scrollView };

        public GUIStyle FindStyle(string styleName) =>
            BuiltIn().Concat(customStyles ?? new GUIStyle[0]).FirstOrDefault(s => s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));

        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;

        /// <summary>Instantiate gives the copy its own styles, so changing them leaves the original skin alone.</summary>
        internal override void OnCloned()
        {
            box = new GUIStyle(box); button = new GUIStyle(button); label = new GUIStyle(label);
            textField = new GUIStyle(textField); textArea = new GUIStyle(textArea); toggle = new GUIStyle(toggle); window = new GUIStyle(window);
            horizontalScrollbar = new GUIStyle(horizontalScrollbar); horizontalScrollbarThumb = new GUIStyle(horizontalScrollbarThumb);
            verticalScrollbar = new GUIStyle(verticalScrollbar); verticalScrollbarThumb = new GUIStyle(verticalScrollbarThumb);
            scrollView = new GUIStyle(scrollView);
            customStyles = (customStyles ?? new GUIStyle[0]).Select(s => s == null ? null : new GUIStyle(s)).ToArray();
        }
    }

    /// <summary>The stack of windows, groups and scroll views: where local (0,0) is and what part is shown, in
    /// the space GUI.matrix maps to the screen.</summary>
    internal static class GUIClip
    {
        internal struct Frame { public Vector2 origin; public Rect visible; public bool masked; }

        static readonly Rect Everything = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
        internal static readonly List<Frame> stack = new List<Frame>();
        static readonly Vector2 Far = new Vector2(-10000f, -10000f);

        internal static Frame Top => stack.Count > 0 ? stack[stack.Count - 1] : new Frame { visible = Everything };

        internal static Vector2 ToAbs(Vector2 screen) => GUI.matrix.inverse.MultiplyPoint(screen);

        internal static Vector2 Local(Vector2 screen)
        {
            Vector2 abs = ToAbs(screen);
            Frame f = Top;
            if (stack.Count > 0 && (f.masked || !f.visible.Contains(abs))) return Far;
            return abs - f.origin;
        }

        internal static Vector2 ToScreen(Vector2 local) => GUI.matrix.MultiplyPoint(local + Top.origin);

        internal static Rect AbsOf(Rect local)
        {
            Vector2 o = Top.origin;
            return new Rect(local.x + o.x, local.y + o.y, local.width, local.height);
        }

        internal static Rect ScreenOf(Rect abs)
        {
            Matrix4x4 m = GUI.matrix;
            return new Rect(abs.x * m.m00 + m.m03, abs.y * m.m11 + m.m13, abs.width * m.m00, abs.height * m.m11);
        }

        /// <summary>Shows localRect of the current space; its contents start at contentOffset from its corner.</summary>
        internal static void Push(Rect localRect, Vector2 contentOffset, bool mask)
        {
            Frame parent = Top;
            Rect abs = AbsOf(localRect);
            stack.Add(new Frame { origin = abs.position + contentOffset, visible = Intersect(parent.visible, abs), masked = parent.masked || mask });
        }

        internal static void Pop() { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); }

        internal static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0, Math.Min(a.xMax, b.xMax) - x), Math.Max(0, Math.Min(a.yMax, b.yMax) - y));
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin skinValue, defaultSkin;

        /// <summary>Reset to the built-in skin at the start of every OnGUI; a null or destroyed skin means the built-in one.</summary>
        public static GUISkin skin
        {
            get => skinValue != null ? skinValue : defaultSkin != null ? defaultSkin : (defaultSkin = new GUISkin { name = "BuiltinSkin", hideFlags = HideFlags.HideAndDontSave });
            set => skinValue = value;
        }

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool changed { get; set; }
        public static int depth { get; set; }

        internal static void ResetState()
        {
            skinValue = null;
            matrix = Matrix4x4.identity;
            enabled = true;
            color = backgroundColor = contentColor = Color.white;
            changed = false;
            GUIClip.stack.Clear();
            scrolls.Clear();
            currentWindow = null;
        }

        static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) =>
            (style ?? GUIStyle.none).DrawAs("Label", position, content, false, false, false, false);

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) =>
            (style ?? GUIStyle.none).DrawAs("Box", position, content, false, false, false, false);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>True on the release, inside the button, of a press that started on it (any mouse button).</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            Event ev = Event.current;
            if (ev.GetTypeForControl(id) == EventType.Repaint)
                (style ?? GUIStyle.none).DrawControl("Button", position, content, id, false);
            else if (Released(id, position, ev) && position.Contains(ev.mousePosition))
            {
                changed = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The press, drag and release of a clickable control: a press on it makes it the hot
        /// control; true on the release of that press, wherever the pointer is.
        /// </summary>
        static bool Released(int id, Rect position, Event ev)
        {
            switch (ev.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && position.Contains(ev.mousePosition)) { GUIUtility.hotControl = id; ev.Use(); }
                    return false;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) ev.Use();
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) return false;
                    GUIUtility.hotControl = 0;
                    ev.Use();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A row of buttons sharing the width; the one released on becomes the selection.</summary>
        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, texts, skin.button);

        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            int n = texts?.Length ?? 0;
            if (n == 0) return selected;
            Event ev = Event.current;
            Rect Cell(int i) => new Rect(position.x + i * position.width / n, position.y, position.width / n, position.height);
            if (ev.GetTypeForControl(id) == EventType.Repaint)
                for (int i = 0; i < n; i++) (style ?? GUIStyle.none).DrawControl("Toolbar", Cell(i), new GUIContent(texts[i]), id, i == selected);
            else if (Released(id, position, ev))
                for (int i = 0; i < n; i++)
                    if (Cell(i).Contains(ev.mousePosition) && i != selected) { selected = i; changed = true; }
            return selected;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);

        /// <summary>Records the texture where it shows: ScaleToFit keeps its aspect inside position.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (!Repaint || image == null) return;
            // Only ScaleToFit changes the recorded rect here: ScaleAndCrop is recorded like
            // StretchToFill, whereas Unity crops the image to fill position, and alphaBlend is
            // ignored.
            if (scaleMode == ScaleMode.ScaleToFit)
            {
                float aspect = imageAspect > 0 ? imageAspect : image.height > 0 ? (float)image.width / image.height : 1f;
                if (position.height > 0 && position.width / position.height > aspect)
                {
                    float w = position.height * aspect;
                    position = new Rect(position.x + (position.width - w) / 2f, position.y, w, position.height);
                }
                else if (aspect > 0)
                {
                    float h = position.width / aspect;
                    position = new Rect(position.x, position.y + (position.height - h) / 2f, position.width, h);
                }
            }
            GUIRecord.Add("DrawTexture", position, "", color, image);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);

        /// <summary>
        /// texCoords and alphaBlend are ignored in this stub, which records the whole texture at
        /// position, whereas Unity draws only the texCoords part of the image.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (!Repaint || image == null) return;
            GUIRecord.Add("DrawTextureWithTexCoords", position, "", color, image);
        }

        // ---- Groups and scroll views ----

        public static void BeginGroup(Rect position) => GUIClip.Push(position, Vector2.zero, false);
        public static void EndGroup() => GUIClip.Pop();

        sealed class ScrollFrame { public int id; public Rect position, view, visible; public Vector2 scroll; }
        sealed class ScrollState { public Vector2 scroll; public bool apply; }
        static readonly List<ScrollFrame> scrolls = new List<ScrollFrame>();
        static readonly Dictionary<int, ScrollState> scrollStates = new Dictionary<int, ScrollState>();
        static float thumbGrab;

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);

        /// <summary>Shows viewRect through position, scrolled by scrollPosition (clamped to the content), with
        /// scroll bars that can be dragged or clicked; the wheel is taken in EndScrollView.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // Ids are taken in every event, scroll bars shown or not, so the ids after stay the same.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            int hId = GUIUtility.GetControlID(FocusType.Passive), vId = GUIUtility.GetControlID(FocusType.Passive);
            if (scrollStates.TryGetValue(id, out ScrollState st) && st.apply)
            {
                scrollPosition = st.scroll;
                st.apply = false;
            }
            GUISkin s = skin;
            float barW = s.verticalScrollbar.fixedWidth > 0 ? s.verticalScrollbar.fixedWidth : 15f;
            float barH = s.horizontalScrollbar.fixedHeight > 0 ? s.horizontalScrollbar.fixedHeight : 15f;
            bool needV = alwaysShowVertical || viewRect.height > position.height;
            bool needH = alwaysShowHorizontal || viewRect.width > position.width - (needV ? barW : 0);
            if (needH && !needV) needV = viewRect.height > position.height - barH;
            Rect visible = new Rect(position.x, position.y, position.width - (needV ? barW : 0), position.height - (needH ? barH : 0));
            float maxX = Math.Max(0, viewRect.width - visible.width), maxY = Math.Max(0, viewRect.height - visible.height);
            // Not in Layout: GUILayout's scroll views have no size yet there and would lose their position.
            if (Event.current.type != EventType.Layout)
                scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0, maxX), Mathf.Clamp(scrollPosition.y, 0, maxY));
            if (needV)
                scrollPosition.y = Scrollbar(vId, new Rect(visible.xMax, position.y, barW, visible.height), scrollPosition.y, visible.height, viewRect.height, true, s.verticalScrollbar, s.verticalScrollbarThumb);
            if (needH)
                scrollPosition.x = Scrollbar(hId, new Rect(position.x, visible.yMax, visible.width, barH), scrollPosition.x, visible.width, viewRect.width, false, s.horizontalScrollbar, s.horizontalScrollbarThumb);
            scrolls.Add(new ScrollFrame { id = id, position = position, view = viewRect, visible = visible, scroll = scrollPosition });
            GUIClip.Push(visible, -scrollPosition - viewRect.position, false);
            return scrollPosition;
        }

        public static void EndScrollView() => EndScrollView(true);

        /// <summary>The wheel over the view scrolls it (20 units per wheel step of the event's delta); the new
        /// position is what the next BeginScrollView of this view returns.</summary>
        public static void EndScrollView(bool handleScrollWheel)
        {
            if (scrolls.Count == 0) return;
            ScrollFrame f = scrolls[scrolls.Count - 1];
            scrolls.RemoveAt(scrolls.Count - 1);
            GUIClip.Pop();
            Event ev = Event.current;
            if (handleScrollWheel && ev.type == EventType.ScrollWheel && f.position.Contains(ev.mousePosition))
            {
                float maxX = Math.Max(0, f.view.width - f.visible.width), maxY = Math.Max(0, f.view.height - f.visible.height);
                Vector2 s = f.scroll + ev.delta * 20f;
                scrollStates[f.id] = new ScrollState { scroll = new Vector2(Mathf.Clamp(s.x, 0, maxX), Mathf.Clamp(s.y, 0, maxY)), apply = true };
                ev.Use();
            }
        }

        static float Scrollbar(int id, Rect bar, float value, float visibleSize, float total, bool vertical, GUIStyle barStyle, GUIStyle thumbStyle)
        {
            Event ev = Event.current;
            Vector2 m = ev.mousePosition;
            float len = vertical ? bar.height : bar.width, start = vertical ? bar.y : bar.x, at = vertical ? m.y : m.x;
            float range = Math.Max(0, total - visibleSize);
            float thumbLen = total > 0 ? Mathf.Clamp(len * visibleSize / total, Math.Min(len, 12f), len) : len;
            Rect Thumb()
            {
                float p = start + (range > 0 ? (len - thumbLen) * value / range : 0);
                return vertical ? new Rect(bar.x, p, bar.width, thumbLen) : new Rect(p, bar.y, thumbLen, bar.height);
            }
            Rect thumb = Thumb();
            switch (ev.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && ev.button == 0 && bar.Contains(m))
                    {
                        if (thumb.Contains(m))
                        {
                            GUIUtility.hotControl = id;
                            thumbGrab = at - (vertical ? thumb.y : thumb.x);
                        }
                        else value = Mathf.Clamp(value + (at < (vertical ? thumb.y : thumb.x) ? -visibleSize : visibleSize), 0, range);
                        ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        if (len > thumbLen) value = Mathf.Clamp((at - thumbGrab - start) / (len - thumbLen) * range, 0, range);
                        ev.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; ev.Use(); }
                    break;
                case EventType.Repaint:
                    barStyle.DrawAs("Scrollbar", bar, GUIContent.none, false, false, false, false);
                    thumbStyle.DrawControl("ScrollbarThumb", Thumb(), GUIContent.none, id, false);
                    break;
            }
            return value;
        }

        // ---- Windows ----

        sealed class WindowFrame { public int id; public Rect rect; }
        static WindowFrame currentWindow;
        /// <summary>Window ids, front first.</summary>
        internal static readonly List<int> windowOrder = new List<int>();
        /// <summary>Each window's rect (in matrix space) and the GUI pass that last showed it.</summary>
        static readonly Dictionary<int, (Rect rect, int pass)> windowRects = new Dictionary<int, (Rect, int)>();
        static Vector2 dragStartMouse, dragStartPos;

        internal static int? CurrentWindowId => currentWindow?.id;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => DoWindow(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => DoWindow(id, clientRect, func, new GUIContent(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => DoWindow(id, clientRect, func, content, skin.window);

        /// <summary>Runs the window's function at once, in window coordinates. Input at a point that a window in
        /// front of this one covered in the last pass does not reach this one; a press on the window brings it
        /// to the front, and a press that nothing in it took stops there.</summary>
        static Rect DoWindow(int id, Rect rect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            if (!windowOrder.Contains(id)) windowOrder.Insert(0, id);
            Event ev = Event.current;
            Vector2 mouse = GUIClip.ToAbs(ev.screenPosition);
            bool covered = false;
            foreach (int other in windowOrder)
            {
                if (other == id) break;
                if (windowRects.TryGetValue(other, out var w) && w.pass >= GUIUtility.pass - 1 && w.rect.Contains(mouse)) { covered = true; break; }
            }
            bool pressHere = ev.type == EventType.MouseDown && !covered && GUIClip.Top.visible.Contains(mouse) && GUIClip.AbsOf(rect).Contains(mouse);
            if (pressHere) BringWindowToFront(id);
            bool oldEnabled = enabled;
            Color oldColor = color, oldBack = backgroundColor, oldContent = contentColor;
            Matrix4x4 oldMatrix = matrix;
            WindowFrame frame = new WindowFrame { id = id, rect = rect }, outer = currentWindow;
            currentWindow = frame;
            (style ?? GUIStyle.none).DrawAs("Window", rect, title, false, false, windowOrder[0] == id, false);
            int oldIds = GUIUtility.BeginIds(id);
            GUIClip.Push(rect, Vector2.zero, covered);
            GUILayoutUtility.BeginRoot(id, true);
            // The window function is called at once, inside the caller's OnGUI, whereas Unity
            // calls window functions after the script's OnGUI returns.
            try { func?.Invoke(id); }
            finally
            {
                RectOffset pad = (style ?? GUIStyle.none).padding;
                GUILayoutUtility.EndRoot(new Rect(pad.left, pad.top, rect.width - pad.horizontal, rect.height - pad.vertical));
                GUIClip.Pop();
                GUIUtility.EndIds(oldIds);
                currentWindow = outer;
                enabled = oldEnabled; color = oldColor; backgroundColor = oldBack; contentColor = oldContent; matrix = oldMatrix;
            }
            if (pressHere && GUIClip.AbsOf(frame.rect).Contains(mouse)) ev.Use();
            windowRects[id] = (GUIClip.AbsOf(frame.rect), GUIUtility.pass);
            return frame.rect;
        }

        public static void DragWindow() => DragWindow(new Rect(0, 0, 10000, 10000));

        /// <summary>A press inside position (window coordinates) drags the window until the release.</summary>
        public static void DragWindow(Rect position)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            WindowFrame w = currentWindow;
            if (w == null) return;
            Event ev = Event.current;
            switch (ev.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (position.Contains(ev.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        dragStartMouse = GUIClip.ToAbs(ev.screenPosition);
                        dragStartPos = w.rect.position;
                        ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        w.rect.position = dragStartPos + (GUIClip.ToAbs(ev.screenPosition) - dragStartMouse);
                        ev.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; ev.Use(); }
                    break;
            }
        }

        public static void BringWindowToFront(int windowID)
        {
            windowOrder.Remove(windowID);
            windowOrder.Insert(0, windowID);
        }

        public static void FocusWindow(int windowID) => BringWindowToFront(windowID);
        /// <summary>
        /// The body is empty in this stub, so nothing changes, whereas Unity's UnfocusWindow takes
        /// focus away from every window.
        /// </summary>
        public static void UnfocusWindow() { }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// This stub keeps a plain string and never reads or writes the system clipboard, which
        /// Unity's systemCopyBuffer does.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";

        static int nextId;
        /// <summary>Counts the event passes, so windows know which rects are current.</summary>
        internal static int pass;

        /// <summary>Ids run in call order from a base per script and per window, so every event of a frame gives
        /// a control the same id as long as the same controls are called.</summary>
        public static int GetControlID(FocusType focus) => ++nextId;
        /// <summary>
        /// Every overload ignores its focus type, hint and rect in this stub and only takes the
        /// next number, whereas in Unity the hint and focus type take part in giving the ID, and
        /// FocusType.Keyboard controls can receive keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus, Rect position) => ++nextId;
        public static int GetControlID(int hint, FocusType focus) => ++nextId;
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++nextId;

        internal static int BeginIds(int windowId)
        {
            int old = nextId;
            nextId = ((windowId & 0x3FF) | 0x400) << 20;
            return old;
        }

        internal static void EndIds(int old) => nextId = old;

        /// <summary>A point of the current GUI space on the screen (top-left origin), and back.</summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUIClip.ToScreen(guiPoint);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUIClip.ToAbs(screenPoint) - GUIClip.Top.origin;

        static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();
        static float lastDownTime = -10f;
        static Vector2 lastDownPos;
        static int lastDownButton = -1, clicks;

        /// <summary>Runs the OnGUI of the scripts for this frame: a Layout event before every event, the
        /// frame's input events in order, then Repaint. Input goes to the front script first (lowest
        /// GUI.depth, then the last called) and stops at the script that uses it.</summary>
        internal static void RunOnGUI(List<MonoBehaviour> scripts, Func<MonoBehaviour, bool> runs)
        {
            List<Event> events = FrameEvents();
            events.Add(new Event { type = EventType.Repaint, screenPosition = ScreenMouse(), modifiers = Modifiers() });
            foreach (Event e in events)
            {
                Event layout = e.Copy();
                layout.type = EventType.Layout;
                Dispatch(scripts, runs, layout);
                if (e.type == EventType.Repaint) GUIRecord.Items.Clear();
                Dispatch(scripts, runs, e);
                if (e.type == EventType.Repaint) GUIRecord.Finish();
                // A release ends any press, also one whose control was not called again.
                if (e.type == EventType.MouseUp) hotControl = 0;
            }
            Event.current = null;
        }

        static void Dispatch(List<MonoBehaviour> scripts, Func<MonoBehaviour, bool> runs, Event template)
        {
            pass++;
            bool input = template.type != EventType.Layout && template.type != EventType.Repaint;
            List<MonoBehaviour> order = scripts.Where(runs).Select((mb, i) => (mb, i))
                .OrderByDescending(p => depths.TryGetValue(p.mb, out int d) ? d : 0).ThenBy(p => p.i).Select(p => p.mb).ToList();
            if (input) order.Reverse();
            foreach (MonoBehaviour mb in order)
            {
                if (!runs(mb)) continue;
                Event ev = template.Copy();
                Event.current = ev;
                GUI.ResetState();
                GUI.depth = depths.TryGetValue(mb, out int depth) ? depth : 0;
                nextId = (mb.GetInstanceID() & 0x3FF) << 20;
                GUILayoutUtility.BeginRoot(mb.GetInstanceID(), false);
                try { mb.Send("OnGUI"); }
                finally
                {
                    GUILayoutUtility.EndRoot(new Rect(0, 0, Screen.width, Screen.height));
                    depths[mb] = GUI.depth;
                    GUI.ResetState();
                }
                if (input && ev.type == EventType.Used) break;
            }
        }

        static Vector2 ScreenMouse() => new Vector2(Engine.mousePosition.x, Screen.height - Engine.mousePosition.y);

        static EventModifiers Modifiers()
        {
            HashSet<KeyCode> h = Engine.heldBefore;
            // Numeric and FunctionKey are never set in this stub, whereas Unity sets them for
            // keypad keys and for function and arrow keys.
            EventModifiers m = EventModifiers.None;
            if (h.Contains(KeyCode.LeftShift) || h.Contains(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (h.Contains(KeyCode.LeftControl) || h.Contains(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (h.Contains(KeyCode.LeftAlt) || h.Contains(KeyCode.RightAlt) || h.Contains(KeyCode.AltGr)) m |= EventModifiers.Alt;
            if (h.Contains(KeyCode.LeftCommand) || h.Contains(KeyCode.RightCommand) || h.Contains(KeyCode.LeftWindows) || h.Contains(KeyCode.RightWindows)) m |= EventModifiers.Command;
            if (h.Contains(KeyCode.CapsLock)) m |= EventModifiers.CapsLock;
            return m;
        }

        /// <summary>The frame's input as events. The host gives only the state at the end of the frame, so the
        /// order is: a drag by the buttons held since the last frame, the wheel, the release of those buttons,
        /// text typed without a key press of its own, then the presses in order (a button pressed and released
        /// within the frame gives both events), then key releases.</summary>
        static List<Event> FrameEvents()
        {
            var events = new List<Event>();
            Vector2 pos = ScreenMouse();
            EventModifiers mods = Modifiers();
            Event Make(EventType t) => new Event { type = t, screenPosition = pos, modifiers = mods };
            HashSet<KeyCode> held = Engine.heldBefore;
            var before = new HashSet<KeyCode>(held.Where(k => !Engine.down.Contains(k)));
            before.UnionWith(Engine.up);

            if (Engine.mouseDelta != Vector2.zero)
                for (int b = 0; b < 3; b++)
                    if (before.Contains(KeyCode.Mouse0 + b))
                    {
                        Event drag = Make(EventType.MouseDrag);
                        drag.button = b;
                        drag.delta = new Vector2(Engine.mouseDelta.x, -Engine.mouseDelta.y);
                        events.Add(drag);
                        break;
                    }
            if (Engine.scroll != 0)
            {
                Event wheel = Make(EventType.ScrollWheel);
                wheel.delta = new Vector2(0, -Engine.scroll * 3f);
                events.Add(wheel);
            }
            for (int b = 0; b < 3; b++)
            {
                KeyCode k = KeyCode.Mouse0 + b;
                if (before.Contains(k) && (Engine.framePresses.Any(p => p.key == k) || !held.Contains(k))) events.Add(MouseUp(Make, b));
            }

            string rest = Engine.frameText ?? "";
            foreach ((KeyCode key, char ch) in Engine.framePresses)
            {
                int i = ch != '\0' && key < KeyCode.Mouse0 ? rest.IndexOf(ch) : -1;
                if (i >= 0) rest = rest.Remove(i, 1);
            }
            foreach (char ch in rest)
            {
                Event typed = Make(EventType.KeyDown);
                typed.character = ch;
                events.Add(typed);
            }

            var presses = Engine.framePresses;
            for (int i = 0; i < presses.Count; i++)
            {
                KeyCode key = presses[i].key;
                if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse2)
                {
                    int b = key - KeyCode.Mouse0;
                    Event down = Make(EventType.MouseDown);
                    down.button = b;
                    float now = Time.unscaledTime;
                    clicks = b == lastDownButton && now - lastDownTime <= 0.3f && (pos - lastDownPos).magnitude <= 6f ? clicks + 1 : 1;
                    lastDownTime = now; lastDownPos = pos; lastDownButton = b;
                    down.clickCount = clicks;
                    events.Add(down);
                    bool pressedAgain = presses.Skip(i + 1).Any(p => p.key == key);
                    if (pressedAgain || !held.Contains(key)) events.Add(MouseUp(Make, b));
                }
                else if (key < KeyCode.Mouse0)
                {
                    Event kd = Make(EventType.KeyDown);
                    kd.keyCode = key;
                    kd.character = presses[i].character;
                    events.Add(kd);
                }
            }
            foreach (KeyCode key in Engine.up.Concat(presses.Select(p => p.key).Where(k => !held.Contains(k))).Distinct())
                if (key < KeyCode.Mouse0)
                {
                    Event ku = Make(EventType.KeyUp);
                    ku.keyCode = key;
                    events.Add(ku);
                }
            return events;
        }

        static Event MouseUp(Func<EventType, Event> make, int button)
        {
            Event up = make(EventType.MouseUp);
            up.button = button;
            up.clickCount = Math.Max(1, clicks);
            return up;
        }
    }

    /// <summary>What the last Repaint drew, for the host's screen print and for tests (not part of Unity).</summary>
    public static class GUIRecord
    {
        public sealed class Item
        {
            /// <summary>Window, Label, Box, Button, Toolbar (one per cell), Draw (GUIStyle.Draw), DrawTexture,
            /// DrawTextureWithTexCoords, Scrollbar or ScrollbarThumb.</summary>
            public string Kind;
            /// <summary>On the screen in pixels, top-left origin, after GUI.matrix and every offset.</summary>
            public Rect Rect;
            /// <summary>The part of Rect that the windows, groups and scroll views around it and the screen show.</summary>
            public Rect Visible;
            public string Text;
            public Color Color;
            /// <summary>The style state's text colour (white for textures).</summary>
            public Color TextColor;
            /// <summary>The texture's name, or the content image's name; null if none.</summary>
            public string Texture;
            public bool Clipped;
            /// <summary>A window in front of this item's window covers the item's centre.</summary>
            public bool Covered;
            public bool Enabled;
            /// <summary>The id of the window it was drawn in, or null.</summary>
            public int? Window;
            internal int order;

            /// <summary>The centre of the visible part in Input coordinates (bottom-left origin), to move the mouse to.</summary>
            public Vector2 InputPoint => new Vector2(Visible.center.x, Screen.height - Visible.center.y);

            public override string ToString()
            {
                var f = CultureInfo.InvariantCulture;
                string s = Kind + " \"" + (Text ?? "").Replace("\n", "\\n") + "\" " + string.Format(f, "({0:0.#}, {1:0.#}, {2:0.#}, {3:0.#})", Rect.x, Rect.y, Rect.width, Rect.height);
                if (!string.IsNullOrEmpty(Texture)) s += " tex=" + Texture;
                if (Color != UnityEngine.Color.white) s += string.Format(f, " color=({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", Color.r, Color.g, Color.b, Color.a);
                if (!string.IsNullOrEmpty(Text) && TextColor != UnityEngine.Color.black) s += string.Format(f, " text=({0:0.##}, {1:0.##}, {2:0.##})", TextColor.r, TextColor.g, TextColor.b);
                if (Window != null) s += " win=" + Window;
                if (!Enabled) s += " disabled";
                if (Clipped) s += " clipped";
                else if (Covered) s += " covered";
                return s;
            }
        }

        public static readonly List<Item> Items = new List<Item>();

        internal static void Add(string kind, Rect local, string text, Color textColor, Texture texture)
        {
            GUIClip.Frame f = GUIClip.Top;
            Rect abs = GUIClip.AbsOf(local);
            Rect screen = GUIClip.ScreenOf(abs);
            Rect visible = GUIClip.Intersect(GUIClip.ScreenOf(GUIClip.Intersect(abs, f.visible)), new Rect(0, 0, Screen.width, Screen.height));
            Items.Add(new Item
            {
                Kind = kind, Rect = screen, Visible = visible, Text = text ?? "", Color = GUI.color, TextColor = textColor,
                Texture = texture == null ? null : texture.name, Clipped = visible.width <= 0 || visible.height <= 0,
                Enabled = GUI.enabled, Window = GUI.CurrentWindowId, order = Items.Count
            });
        }

        static int Z(Item i) => i.Window == null ? int.MaxValue : GUI.windowOrder.IndexOf(i.Window.Value) is int z && z >= 0 ? z : int.MaxValue - 1;

        /// <summary>Marks the items that windows in front of theirs hide.</summary>
        internal static void Finish()
        {
            List<Item> windows = Items.Where(i => i.Kind == "Window").ToList();
            foreach (Item item in Items)
                item.Covered = !item.Clipped && windows.Any(w => w.Window != item.Window && Z(w) < Z(item) && w.Visible.Contains(item.Visible.center));
        }

        /// <summary>The item showing the text: an exact match first, else one containing it (ignoring case); among
        /// several, the visible, uncovered one in the frontmost window, drawn last. Null if none.</summary>
        public static Item FindItem(string text, string kind = null)
        {
            IEnumerable<Item> Pick(Func<Item, bool> match) => Items.Where(i => (kind == null || i.Kind == kind) && match(i))
                .OrderBy(i => i.Clipped).ThenBy(i => i.Covered).ThenBy(Z).ThenByDescending(i => i.order);
            return Pick(i => i.Text == text).FirstOrDefault()
                ?? Pick(i => !string.IsNullOrEmpty(text) && i.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).FirstOrDefault();
        }

        /// <summary>Where to put the mouse (Input coordinates) to click the item showing the text; null if none is visible.</summary>
        public static Vector2? Find(string text)
        {
            Item i = FindItem(text);
            return i == null || i.Clipped ? (Vector2?)null : i.InputPoint;
        }

        /// <summary>One line per item, in drawing order.</summary>
        public static IEnumerable<string> Lines() => Items.Select(i => i.ToString()).ToList();
    }
}
