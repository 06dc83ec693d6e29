// Stand-in for Unity's automatic IMGUI layout: GUILayout, GUILayoutUtility and GUILayoutOption. As in
// Unity, the Layout event collects the elements of each window (or each script's OnGUI) into vertical
// and horizontal groups and then places them in the window's area; the events that follow take the
// placed rects back in the same order. Elements are sized by their style's CalcSize/CalcHeight and
// the options; a group first gives each element up to its natural size, then shares what is left
// among the elements that stretch (FlexibleSpace, ExpandWidth/ExpandHeight, styles that stretch).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Builds a tree of layout entries under one root per window or script, keeping the roots
    /// between events in a dictionary keyed by that id, with a static stack of open groups and a
    /// stack of root frames marking where each root's groups begin. In the Layout event each call
    /// adds a new entry to the innermost open group; in later events a cursor in each group hands
    /// back the entry collected at the same position. Ending a root in Layout sizes its whole tree
    /// in two passes, all widths before any heights, so that wrapped text knows its width before
    /// its height is measured. Begin and End calls have to nest, and later events have to make the
    /// same calls in the same order as Layout did.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>One element of a layout; rect is in the coordinates its group is drawn in.</summary>
    internal class LayoutEntry
    {
        internal Rect rect = new Rect(0, 0, 1, 1);
        internal float minW, maxW, minH, maxH;
        internal bool stretchW, stretchH;
        /// <summary>How far it stretches without a style (Space, FlexibleSpace, GetRect by size, toolbar).</summary>
        internal bool baseStretchW, baseStretchH;
        readonly GUIStyle style;
        readonly GUIContent content;
        readonly Vector2 size;
        readonly GUILayoutOption[] options;

        internal LayoutEntry(GUIStyle style, GUIContent content, Vector2 size, GUILayoutOption[] options)
        {
            this.style = style;
            this.content = content;
            this.size = size;
            this.options = options;
        }

        internal virtual void CalcWidth()
        {
            float w = style != null && content != null ? style.CalcSize(content).x : size.x;
            minW = maxW = w;
            // Wrapped text may be narrower than its one-line width; it grows in height instead.
            if (style != null && style.wordWrap && !string.IsNullOrEmpty(content?.text)) minW = Math.Min(w, 40f);
            stretchW = style != null ? style.stretchWidth : baseStretchW;
            if (style != null && style.fixedWidth > 0) { minW = maxW = style.fixedWidth; stretchW = false; }
            Constrain(true);
        }

        /// <summary>Runs once the width is set, so wrapped text knows its width.</summary>
        internal virtual void CalcHeight()
        {
            float h = style != null && content != null ? (style.wordWrap ? style.CalcHeight(content, rect.width) : style.CalcSize(content).y) : size.y;
            minH = maxH = h;
            stretchH = style != null ? style.stretchHeight : baseStretchH;
            if (style != null && style.fixedHeight > 0) { minH = maxH = style.fixedHeight; stretchH = false; }
            Constrain(false);
        }

        protected void Constrain(bool horizontal)
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (o == null) continue;
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: if (horizontal) { minW = maxW = o.value; stretchW = false; } break;
                    case GUILayoutOption.Kind.Height: if (!horizontal) { minH = maxH = o.value; stretchH = false; } break;
                    case GUILayoutOption.Kind.MinWidth: if (horizontal) { minW = o.value; maxW = Math.Max(maxW, minW); } break;
                    case GUILayoutOption.Kind.MaxWidth: if (horizontal) { maxW = o.value; minW = Math.Min(minW, maxW); } break;
                    case GUILayoutOption.Kind.MinHeight: if (!horizontal) { minH = o.value; maxH = Math.Max(maxH, minH); } break;
                    case GUILayoutOption.Kind.MaxHeight: if (!horizontal) { maxH = o.value; minH = Math.Min(minH, maxH); } break;
                    case GUILayoutOption.Kind.ExpandWidth: if (horizontal) stretchW = o.value != 0; break;
                    case GUILayoutOption.Kind.ExpandHeight: if (!horizontal) stretchH = o.value != 0; break;
                }
            }
        }

        internal virtual void SetHorizontal(float x, float w) { rect.x = x; rect.width = w; }
        internal virtual void SetVertical(float y, float h) { rect.y = y; rect.height = h; }
    }

    /// <summary>A vertical or horizontal group, or a scroll view (a vertical group whose content starts at 0,0).</summary>
    internal sealed class LayoutGroup : LayoutEntry
    {
        /// <summary>
        /// Every gap between neighbouring elements is this fixed 4 pixels, whatever their styles;
        /// Unity takes the gap between elements from the margins of their styles instead.
        /// </summary>
        const float Spacing = 4f;
        internal readonly bool vertical;
        internal bool scroll, alwaysH, alwaysV;
        internal float barW = 15f, barH = 15f;
        internal Rect viewRect;
        internal readonly List<LayoutEntry> children = new List<LayoutEntry>();
        internal int cursor;

        internal LayoutGroup(bool vertical, GUILayoutOption[] options) : base(null, null, Vector2.zero, options) { this.vertical = vertical; }

        float Gaps => Math.Max(0, children.Count - 1) * Spacing;
        float Most(Func<LayoutEntry, float> f) => children.Count > 0 ? children.Max(f) : 0f;

        internal override void CalcWidth()
        {
            foreach (LayoutEntry c in children) c.CalcWidth();
            if (scroll) { minW = Math.Min(32f, Most(c => c.minW)); maxW = Most(c => c.maxW) + (alwaysV ? barW : 0); }
            else if (vertical) { minW = Most(c => c.minW); maxW = Most(c => c.maxW); }
            else { minW = children.Sum(c => c.minW) + Gaps; maxW = children.Sum(c => c.maxW) + Gaps; }
            stretchW = true;
            Constrain(true);
        }

        internal override void SetHorizontal(float x, float w)
        {
            base.SetHorizontal(x, w);
            if (scroll)
            {
                float inner = w - (alwaysV ? barW : 0);
                foreach (LayoutEntry c in children) c.SetHorizontal(0, c.stretchW ? inner : Mathf.Clamp(inner, c.minW, c.maxW));
                viewRect.width = Math.Max(inner, Most(c => c.minW));
            }
            else if (vertical)
                foreach (LayoutEntry c in children) c.SetHorizontal(x, c.stretchW ? w : Mathf.Clamp(w, c.minW, c.maxW));
            else
            {
                float[] widths = Distribute(w - Gaps, true);
                for (int i = 0; i < children.Count; i++) { children[i].SetHorizontal(x, widths[i]); x += widths[i] + Spacing; }
            }
        }

        internal override void CalcHeight()
        {
            foreach (LayoutEntry c in children) c.CalcHeight();
            if (scroll)
            {
                float inner = children.Sum(c => c.minH) + Gaps;
                bool hBar = alwaysH || viewRect.width > rect.width - (alwaysV ? barW : 0) + 0.01f;
                minH = Math.Min(32f, inner);
                maxH = inner + (hBar ? barH : 0);
                stretchH = true;
            }
            else if (vertical) { minH = children.Sum(c => c.minH) + Gaps; maxH = children.Sum(c => c.maxH) + Gaps; stretchH = children.Any(c => c.stretchH); }
            else { minH = Most(c => c.minH); maxH = Most(c => c.maxH); stretchH = children.Any(c => c.stretchH); }
            Constrain(false);
        }

        internal override void SetVertical(float y, float h)
        {
            base.SetVertical(y, h);
            if (scroll)
            {
                // The content keeps its natural height; the view scrolls over it.
                float cy = 0;
                foreach (LayoutEntry c in children) { c.SetVertical(cy, c.minH); cy += c.minH + Spacing; }
                viewRect.height = Math.Max(0, cy - Spacing);
            }
            else if (vertical)
            {
                float[] heights = Distribute(h - Gaps, false);
                for (int i = 0; i < children.Count; i++) { children[i].SetVertical(y, heights[i]); y += heights[i] + Spacing; }
            }
            else
                foreach (LayoutEntry c in children) c.SetVertical(y, c.stretchH ? h : Mathf.Clamp(h, c.minH, c.maxH));
        }

        /// <summary>Sizes along the group: below the minimum every child gets its minimum; up to the natural
        /// sizes they grow together; beyond that the stretching children share the rest.</summary>
        float[] Distribute(float avail, bool horizontal)
        {
            int n = children.Count;
            var min = new float[n]; var max = new float[n]; var result = new float[n];
            int stretchers = 0;
            for (int i = 0; i < n; i++)
            {
                LayoutEntry c = children[i];
                min[i] = horizontal ? c.minW : c.minH;
                max[i] = Math.Max(min[i], horizontal ? c.maxW : c.maxH);
                if (horizontal ? c.stretchW : c.stretchH) stretchers++;
            }
            float sumMin = min.Sum(), sumMax = max.Sum();
            for (int i = 0; i < n; i++)
            {
                if (avail <= sumMin) result[i] = min[i];
                else if (avail <= sumMax) result[i] = min[i] + (max[i] - min[i]) * (avail - sumMin) / (sumMax - sumMin);
                else result[i] = max[i] + ((horizontal ? children[i].stretchW : children[i].stretchH) ? (avail - sumMax) / stretchers : 0);
            }
            return result;
        }

        internal void Compute(Rect area)
        {
            CalcWidth();
            SetHorizontal(area.x, area.width);
            CalcHeight();
            SetVertical(area.y, area.height);
        }
    }

    public static class GUILayoutUtility
    {
        sealed class RootFrame { public LayoutGroup root; public int depth; public bool layout; }
        static readonly Dictionary<(bool, int), LayoutGroup> roots = new Dictionary<(bool, int), LayoutGroup>();
        static readonly List<RootFrame> frames = new List<RootFrame>();
        static readonly List<LayoutGroup> groups = new List<LayoutGroup>();
        static Rect lastRect = new Rect(0, 0, 1, 1);

        /// <summary>Starts the layout of a window (by id) or of a script's OnGUI (by instance id).</summary>
        internal static void BeginRoot(int key, bool window)
        {
            bool layout = Event.current != null && Event.current.type == EventType.Layout;
            if (layout || !roots.TryGetValue((window, key), out LayoutGroup root))
            {
                root = new LayoutGroup(true, null);
                if (layout) roots[(window, key)] = root;
            }
            root.cursor = 0;
            frames.Add(new RootFrame { root = root, depth = groups.Count, layout = layout });
            groups.Add(root);
        }

        /// <summary>Ends it; in the Layout event, places its elements in area.</summary>
        internal static void EndRoot(Rect area)
        {
            if (frames.Count == 0) return;
            RootFrame f = frames[frames.Count - 1];
            frames.RemoveAt(frames.Count - 1);
            groups.RemoveRange(f.depth, groups.Count - f.depth);
            if (f.layout) f.root.Compute(area);
        }

        static bool Collecting => frames.Count > 0 && frames[frames.Count - 1].layout;

        /// <summary>In Layout a new element; afterwards the element collected at this place.</summary>
        internal static T Take<T>(Func<T> make) where T : LayoutEntry
        {
            // Unity reports a GUI call outside OnGUI with an ArgumentException, not an
            // InvalidOperationException as here.
            if (groups.Count == 0) throw new InvalidOperationException("GUILayout is only usable inside OnGUI.");
            LayoutGroup g = groups[groups.Count - 1];
            T e;
            if (Collecting) { e = make(); g.children.Add(e); }
            else if (g.cursor < g.children.Count && g.children[g.cursor] is T t) { e = t; g.cursor++; }
            else { e = make(); g.cursor++; }
            lastRect = e.rect;
            return e;
        }

        internal static bool CurrentIsVertical => groups.Count == 0 || groups[groups.Count - 1].vertical;

        internal static LayoutGroup BeginGroup(Func<LayoutGroup> make)
        {
            LayoutGroup g = Take(make);
            g.cursor = 0;
            groups.Add(g);
            return g;
        }

        internal static void EndGroup()
        {
            int floor = frames.Count > 0 ? frames[frames.Count - 1].depth + 1 : 1;
            // An End call with no matching Begin returns here without any message; Unity logs an
            // error that the layout group was never begun.
            if (groups.Count <= floor) return;
            lastRect = groups[groups.Count - 1].rect;
            groups.RemoveAt(groups.Count - 1);
        }

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            Take(() => new LayoutEntry(style ?? GUIStyle.none, content ?? GUIContent.none, Vector2.zero, options)).rect;

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            Take(() => new LayoutEntry(null, null, new Vector2(width, height), options)).rect;

        public static Rect GetLastRect() => lastRect;
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);

        /// <summary>One row of buttons, as wide as their texts together unless an option says otherwise.</summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            GUIStyle style = GUI.skin.button;
            float w = 0, h = 0;
            foreach (string t in texts ?? new string[0])
            {
                Vector2 s = style.CalcSize(new GUIContent(t));
                w += s.x;
                h = Math.Max(h, s.y);
            }
            Rect r = GUILayoutUtility.Take(() => new LayoutEntry(null, null, new Vector2(w, h), options) { baseStretchW = true }).rect;
            return GUI.Toolbar(r, selected, texts, style);
        }

        public static void Space(float pixels)
        {
            bool vertical = GUILayoutUtility.CurrentIsVertical;
            GUILayoutUtility.Take(() => new LayoutEntry(null, null, vertical ? new Vector2(0, pixels) : new Vector2(pixels, 0), null));
        }

        public static void FlexibleSpace()
        {
            bool vertical = GUILayoutUtility.CurrentIsVertical;
            GUILayoutUtility.Take(() => new LayoutEntry(null, null, Vector2.zero, null) { baseStretchW = !vertical, baseStretchH = vertical });
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(() => new LayoutGroup(false, options));
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(() => new LayoutGroup(true, options));
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, false, false, options);

        /// <summary>A scroll view filling its place in the layout; its content is laid out top down from 0,0.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            GUISkin skin = GUI.skin;
            LayoutGroup g = GUILayoutUtility.BeginGroup(() => new LayoutGroup(true, options)
            {
                scroll = true,
                barW = skin.verticalScrollbar.fixedWidth > 0 ? skin.verticalScrollbar.fixedWidth : 15f,
                barH = skin.horizontalScrollbar.fixedHeight > 0 ? skin.horizontalScrollbar.fixedHeight : 15f,
            });
            g.alwaysH = alwaysShowHorizontal;
            g.alwaysV = alwaysShowVertical;
            return GUI.BeginScrollView(g.rect, scrollPosition, g.viewRect, alwaysShowHorizontal, alwaysShowVertical);
        }

        public static void EndScrollView()
        {
            GUILayoutUtility.EndGroup();
            GUI.EndScrollView(true);
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1 : 0);
    }
}
