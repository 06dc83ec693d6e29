/*
 * Runs an in-game IMGUI editor for the radial wheels and the presets that can be copied onto them.
 * DoOpen loads copies of every wheel and preset into two EntryTree lists. Each OnGUI pass scales
 * the GUI matrix, routes key events to key capture or to the focused text field, and then draws
 * the main window. DrawEditor rebuilds the visible rows, draws the presets, the entries or wheels,
 * the form and the bottom bar, then turns the mouse release into a drop or a click. Edits set
 * either the wheels' dirty flag or a preset's unsaved flag. Nothing reaches disk until Save writes
 * the wheels or SavePresets writes the presets. The static Open, Notify and UpdateGameUiBlock
 * entry points depend on the instance that Awake stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace RadialHub
{
    // The editor window: create and edit wheels (radial menus) and the shortcuts, groups and
    // groups inside groups on them, plus the presets that can be copied onto them. Wheels are written
    // to config\RadialHub when you press Save, presets when you press 'Save presets'.
    //
    // The window is laid out for 1316 × 760 pixels and drawn with that size multiplied by UiScale()
    // (Plugin.EditorScale, and never larger than the screen). While the window is open the mouse
    // cursor is shown, and mouse buttons over it do not reach the game. Built-in presets are
    // read-only. Typed letters are accepted only once (the old input system delivers the same letter
    // both through OnGUI and through Input.inputString).
    [DefaultExecutionOrder(32000)]
    class RadialEditor : MonoBehaviour
    {
        /// <summary>
        /// Names the text field that owns the caret; None means typed characters are ignored.
        /// GetFocusText and SetFocusText map each value to the string it edits. FocusIsValid
        /// decides for each value whether that field may still take input.
        /// </summary>
        enum TextTarget
        {
            None, Name, Keys, Search, ModId, PresetSearch, LinkSearch, EntrySearch, WheelSearch
        }

        // One visible line of a list: the entries of the active wheel or the presets.
        class Row
        {
            public Entry entry;
            public List<Entry> parent;   // the list the entry is in
            /// <summary>
            /// Position of the entry in parent when the rows were built. DeleteRow and PerformDrop
            /// remove by this index, so it holds only until that list changes; DrawEditor rebuilds
            /// every row on each pass.
            /// </summary>
            public int index;
            /// <summary>
            /// Nesting level, with 0 for the top level. It sets the indent, and in the presets list
            /// depth 0 marks a preset's own node.
            /// </summary>
            public int depth;
            public EntryTree tree;
            /// <summary>
            /// Preset file the row comes from, or null for a wheel entry. A bundled preset here
            /// makes the row read-only, and MarkOwner uses it to decide what becomes unsaved.
            /// </summary>
            public Preset preset;
        }

        // One list of the editor: its tree, scroll position and the delete confirmation that
        // belongs to it.
        class EntryTree
        {
            public bool isPresets;                  // true: the Presets list, false: the entries of the active wheel
            public List<Entry> root = new List<Entry>();
            /// <summary>
            /// Groups shown open in this list. Lookups go through the HashSet's equality for Entry,
            /// and DoOpen and SelectWheel do not clear it for the wheel list.
            /// </summary>
            public readonly HashSet<Entry> expanded = new HashSet<Entry>();
            /// <summary>
            /// Flattened visible lines. BuildRows fills it at the start of every DrawEditor pass,
            /// so it never lists children of closed groups or lines hidden by a search.
            /// </summary>
            public readonly List<Row> rows = new List<Row>();
            public Vector2 scroll;
            /// <summary>
            /// One-shot request: the next DrawTree scrolls the selected row into view and clears
            /// the flag.
            /// </summary>
            public bool scrollToSelected;
            /// <summary>
            /// DrawTree sets this when the cursor is over any row. When it stays false,
            /// ResolveRelease treats a release inside the list area as a drop on the empty space
            /// below the rows.
            /// </summary>
            public bool overAnyRow;
            public Entry pendingDelete; // first click of a two-click delete
        }

        /// <summary>
        /// A destination offered by the move panels. title is the button text (a path such as
        /// "Tools  &gt;  Maps"), list receives the moved entries, and group is the group opened
        /// afterwards (null for the top level).
        /// </summary>
        class Target
        {
            public string title;
            public List<Entry> list;
            public Entry group;
        }

        // One wheel in the editor. data is the file it belongs to, node is its name and icon shown in
        // the Wheels list, oldPath is the file it was read from (so a rename can delete it on save).
        class EditWheel
        {
            public Wheel data;
            /// <summary>
            /// An Entry, so the wheel form can reuse the Name and Keys text fields and the icon
            /// picker. Save copies its label, icon and keys into data.
            /// </summary>
            public Entry node;
            public string oldPath;
        }

        /// <summary>
        /// Set in Awake. Until then, Open, Notify and UpdateGameUiBlock do nothing.
        /// </summary>
        static RadialEditor instance;

        Entry selected;                      // entry or preset shown in the form
        EntryTree selectedTree;              // the tree the selection lives in
        EntryTree multiTree;                 // the tree the multi-selection lives in

        // Multi-selection: every command below works on all selected lines at once.
        Rect linkRect;                                                       // the mod shortcut window
        Entry rangeAnchor;                   // the clicked line Shift-clicking extends the selection from
        bool multiDeletePending;             // first click of a two-click multi delete

        bool dirty;                                                   // the wheels have unsaved changes
        /// <summary>
        /// Armed by a first Close click with unsaved changes, or by Save and close while presets
        /// are unsaved. The next Close click then closes without saving.
        /// </summary>
        bool confirmDiscard;
        /// <summary>
        /// Whether the move list is shown under the form. Selection changes, drops and a finished
        /// move reset it.
        /// </summary>
        bool showMove;

        bool capturing;                      // next key press is recorded as the entry's keys
        /// <summary>
        /// Scroll position shared by the single-entry and the multi-selection move panels.
        /// </summary>
        Vector2 moveScroll;

        // The 'Wheels' list of the Entries tab: the wheels and their icons, click one to edit its
        // name, icon and open key on the right.
        EditWheel currentWheel;              // the wheel shown in the Entries list and on the right

        // first click of a two-click wheel delete
        EditWheel pendingDeleteWheel;

        // Drag a wheel in this list to change the order it is in (the first one stays first, it is the
        // main wheel); drag a preset from the Presets list onto a wheel to add it there.
        bool wheelDragging;
        /// <summary>
        /// The wheel being dragged. It stays null until the pointer has moved more than 6 pixels
        /// from wheelDragStart with a movable wheel.
        /// </summary>
        EditWheel wheelDragFrom;
        Vector2 wheelDragStart;
        EditWheel evDropWheel;               // wheel under the cursor during a preset drag (wheel list only)
        int listView;                        // 0: entries of the active wheel , 1: the wheels
        Vector2 wheelScroll;
        bool scrollToWheel;                  // once, after selecting a wheel

        /// <summary>
        /// While true, the editor window is drawn disabled and the picker window is drawn above it.
        /// </summary>
        bool pickerOpen;
        /// <summary>
        /// Entry whose icon the picker sets. This can be a wheel's node, and MarkEntry then falls
        /// through to the wheels' dirty flag.
        /// </summary>
        Entry pickerTarget;
        int pickerTab;                                                 // 0 own icons, 1 preset icons, 2 game icons
        /// <summary>
        /// Search text and tab that pickerItems was last built for. Setting either one to a value
        /// that cannot match forces a rebuild on the next layout event.
        /// </summary>
        string lastSearch;
        Vector2 pickerScroll;
        /// <summary>
        /// Filled from GameIcons.All the first time the game tab is built, and read again while it
        /// is still empty.
        /// </summary>
        List<GameIcons.Icon> gameIcons;

        int presetView;                      // preset list filter: 0 all, 1 unsaved, 2 mods installed

        bool linkOpen;
        int linkMode;                        // 0: mods installed, 1: shortcuts of the selected entry's mods
        int linkTab;                         // only in mode 1: 0 the mod list, 1 its shortcuts
        Vector2 linkScroll;
        /// <summary>
        /// Entry that receives the chosen shortcut in mode 1.
        /// </summary>
        Entry linkEntry;
        /// <summary>
        /// Preset whose mod id list gets the picked mod in mode 0.
        /// </summary>
        Preset linkPreset;

        /// <summary>
        /// The three window ids are derived from WindowId, so the editor, picker and link windows
        /// never share an id.
        /// </summary>
        const int LinkId = WindowId + 2;

        // Drag and drop. Dropping is resolved when the button is released, using the row the cursor is
        // over in that frame; the zone of that row tells the drop position.
        enum DropPos { None, Before, Inside, After, NewPreset }
        Row evDropRow;                       // row under the cursor during a drag
        Row releasedRow;                     // row the mouse button was released on
        DropPos evDropPos;
        bool usedEvent;                      // an event was consumed during layout; Event.Use() once after it
        Entry dragEntry;                     // the grabbed line
        Row dragSource;                      // the row it was grabbed from
        bool dragging;
        /// <summary>
        /// Where the press began. A row drag starts only after the pointer moves more than 6 pixels
        /// from here.
        /// </summary>
        Vector2 dragStart;

        // Text editing state (see Update).
        TextTarget focus;
        Entry focusEntry;                    // the entry the focused field belongs to: prevents typing a letter into the next field during a backspace key repeat
        /// <summary>
        /// Character indices into the focused text; caret is where typing goes and anchor is the
        /// other end of the selection. When they are equal there is no selection. Both are clamped
        /// before use, because the text can change under them.
        /// </summary>
        int caret;
        int anchor;
        /// <summary>
        /// Horizontal pixel offset of the focused field's text. TextBox keeps the caret visible
        /// with it, and SetFocus resets it.
        /// </summary>
        float scrollX;
        /// <summary>
        /// Used with lastClickTarget to turn two clicks in the same kind of field within 0.35
        /// seconds into select-all.
        /// </summary>
        float lastClickTime;
        TextTarget lastClickTarget;

        /// <summary>
        /// Cleared at the start of each repaint and set by HelpIcon while the pointer is over a
        /// help icon. DrawTooltip draws it last, so it lies above the other controls.
        /// </summary>
        string hoverTip;
        string pickerHover;

        /// <summary>
        /// A copy of GUI.skin made by BuildSkin. skinKey is the SkinKey value it was built for.
        /// </summary>
        GUISkin skin;
        string skinKey;
        GUIStyle rowStyle, rowSelStyle, rowGroupStyle, rowGroupSelStyle, headingStyle, errorStyle, wrapStyle, statusStyle, helpStyle, tipBoxStyle;
        /// <summary>
        /// Every texture that Solid and Rounded create, so BuildSkin can destroy the old set before
        /// making a new one.
        /// </summary>
        readonly List<Texture2D> skinTextures = new List<Texture2D>();
        Texture2D accentTex, panelTex, titleBarTex;
        GUIStyle titleStyle, inputTextStyle, btnSelStyle;
        Texture2D selectionTex, caretTex;
        /// <summary>
        /// Message shown in the bottom bar. Texts starting with "Could not", "Cannot" or "Warning:"
        /// are drawn in the error style.
        /// </summary>
        string status = "";

        /// <summary>
        /// In unscaled layout units. GUI.Window returns the moved rect each pass, and UpdateUiBlock
        /// divides the mouse position by the scale before testing against it.
        /// </summary>
        Rect windowRect;
        Rect pickerRect;

        const int WindowId = 5392545;
        const int PickerId = WindowId + 1;

        const float EditorW = 1000, EditorH = 660;

        // Whether the editor is shown.
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Whether the pointer is over one of the editor's windows, as UpdateUiBlock found it this
        /// frame. Stored, because it is read from input callbacks where no IMGUI state exists.
        /// </summary>
        public static bool MouseOverWindow { get; private set; }

        /// <summary>
        /// While the editor is open every key but Escape is kept from the game and the other mods,
        /// as KeyGate.FilterButton does for the game's buttons: typing in the editor must not act in
        /// the game. The editor itself reads keys from IMGUI events, not through Input.
        /// </summary>
        public static bool BlocksKeys(KeyCode key)
        {
            return IsOpen && key != KeyCode.Escape;
        }

        // Shows a message in the editor's status line.
        public static void Notify(string message)
        {
            // The message is dropped when no instance exists yet.
            if (instance != null) instance.status = message;
        }
        /// <summary>
        /// The static entry points use the instance that woke last.
        /// </summary>
        void Awake() { instance = this; }

        public static void Open(string wheelName = null)
        {
            // DoOpen falls back to the main wheel, then the first wheel, when the name is null or
            // matches no wheel.
            if (instance != null) instance.DoOpen(wheelName);
        }

        // Factor applied to OnGUI: everything keeps its layout size (1316 × 760 pixels) and is drawn
        // multiplied by it, so the window has the same proportions on any monitor and EditorScale sets
        // how large it is on that monitor (never larger than the monitor itself).
        static float UiScale()
        {
            // The 20 pixels keep a 10 pixel margin on each side. Worked example on a 3840 × 2160
            // screen with EditorScale 1.5: want = max(1, 2160 / 1080) × 1.5 = 3. fit then caps
            // that so the scaled window stays inside the screen, and the result never drops below
            // 0.4.
            float byHeight = (Screen.height - 20) / Ui.H; // keep the window fully on screen
            float byWidth = (Screen.width - 20) / Ui.W;
            float fit = Mathf.Min(byHeight, byWidth);
            float want = Mathf.Max(1f, Screen.height / 1080f) * Plugin.EditorScale.Value; // bigger than the main UI by default
            return Mathf.Max(0.4f, Mathf.Min(want, fit));
        }
        /// <summary>
        /// At least 30 pixels, otherwise 2.1 times the font size: font size 18 gives 37.8. Here
        /// only DrawDragLabel uses it.
        /// </summary>
        static float RowH() { return Mathf.Max(30f, Plugin.EditorFontSize.Value * 2.1f); }

        /// <summary>
        /// Resets nearly every piece of editor state, so nothing from an earlier session carries
        /// over. LoadWheels must run before the entriesTree lines because it points
        /// entriesTree.root at the chosen wheel's entries. The window is centred in unscaled units,
        /// since OnGUI multiplies by the scale. For example, a 1920 pixel wide screen at scale 2
        /// gives w = 960 and x = (960 − Ui.W) / 2.
        /// </summary>
        void DoOpen(string wheelName)
        {
            RadialMenu.Instance.ClearIconCache();
            listView = 0;
            entrySearch = "";
            wheelSearch = "";
            wheelScroll = Vector2.zero;
            wheelDragging = false;
            wheelDragFrom = null;
            evDropWheel = null;
            LoadWheels(wheelName);
            entriesTree.expanded.Clear();
            entriesTree.pendingDelete = null;
            entriesTree.scroll = Vector2.zero;
            // Presets are reloaded from disk, so presets left unsaved in an earlier session are
            // gone; LoadPresetNodes then builds one top-level node per preset.
            presets = Presets.LoadAll();
            LoadPresetNodes();
            presetsTree.expanded.Clear();
            presetsTree.pendingDelete = null;
            presetsTree.scroll = Vector2.zero;
            presetView = 0;
            presetSearch = "";
            selected = null;
            selectedTree = null;
            dirty = false;
            confirmDiscard = false;
            showMove = false;
            capturing = false;
            pickerOpen = false;
            linkOpen = false;
            multi.Clear();
            rangeAnchor = null;
            multiDeletePending = false;
            dragItems.Clear();
            focus = TextTarget.None;
            focusEntry = null;
            dragging = false;
            dragEntry = null;
            dragSource = null;
            status = "";

            float s = UiScale();
            float w = Screen.width / s, h = Screen.height / s;
            windowRect = new Rect((w - Ui.W) / 2f, (h - Ui.H) / 2f, Ui.W, Ui.H);
            IsOpen = true;
        }

        /// <summary>
        /// Resets only what controls input: focus, capture, the picker and link windows, and the
        /// mouse block. Selection, trees and unsaved edits stay until the next DoOpen replaces
        /// them.
        /// </summary>
        void Close()
        {
            IsOpen = false;
            MouseOverWindow = false;
            focus = TextTarget.None;
            pickerOpen = false;
            linkOpen = false;
            capturing = false;
            // Gives mouse buttons back to the game immediately instead of waiting for the next
            // UpdateUiBlock.
            GameUiBlocker.Set(false);
            // the rest belongs to the next Open
        }

        /// <summary>
        /// Releases the mouse block if the component is disabled or destroyed while the editor is
        /// open, so the game does not stay blocked.
        /// </summary>
        void OnDisable() { GameUiBlocker.Set(false); }
        void OnDestroy() { GameUiBlocker.Set(false); }

        // Updates whether mouse buttons reach the game.
        public static void UpdateGameUiBlock()
        {
            if (instance != null) instance.UpdateUiBlock();
        }

        // While the cursor is over any of this tool's windows, or while a press that is blocked is
        // still held, no mouse buttons reach the game.
        void UpdateUiBlock()
        {
            // When closed, mouse buttons are released and the pointer never counts as over the
            // window.
            if (!IsOpen) { MouseOverWindow = false; GameUiBlocker.Set(false); return; }
            float s = UiScale();
            Vector3 m = Input.mousePosition;
            // Input measures y from the bottom and IMGUI from the top, and windowRect is in
            // unscaled units. For example, at scale 2 on a 1080 pixel high screen, mouse (400,
            // 1000) becomes (200, 40).
            Vector2 pos = new Vector2(m.x / s, (Screen.height - m.y) / s);
            bool over = windowRect.Contains(pos) || (pickerOpen && pickerRect.Contains(pos)) || (linkOpen && linkRect.Contains(pos));
            MouseOverWindow = over;
            // Once a press was blocked, holding a mouse button keeps the block even after the
            // pointer leaves the window. A drag that started in the editor therefore does not end
            // as a click in the game.
            bool drag = GameUiBlocker.Blocking && (Input.GetMouseButton(0) || Input.GetMouseButton(1));
            GameUiBlocker.Set(over || drag);
        }

        // Deep copy: the entry data is plain strings, floats and bools, so a serializer round trip
        // copies it completely.
        static List<Entry> Clone(List<Entry> list)
        {
            // Serializing a null list yields JSON null, which deserializes to null, so the result
            // is an empty list rather than null.
            return JsonConvert.DeserializeObject<List<Entry>>(JsonConvert.SerializeObject(list)) ?? new List<Entry>();
        }

        // Rows of the presets list. The list top level is an index of all presets (built-in and
        // your own) alphabetically, and its children are that preset's entries: selecting a preset
        // shows it, dragging it onto the entries list adds a clone, deleting its top-level row
        // deletes the preset file.

        // A top-level row of the presets list is a group holding the preset's entries.
        Entry NodeFor(Preset p)
        {
            // children is the preset's own entries list, not a copy, so edits under this node
            // change the preset directly. presetOfTop maps the node back to its file.
            Entry n = new Entry { label = p.name, icon = p.icon ?? "", children = p.entries };
            presetOfTop[n] = p;
            return n;
        }

        void LoadPresetNodes()
        {
            // New node objects are made each time, so nodes from an earlier load no longer map to
            // any preset.
            presetOfTop.Clear();
            presetsTree.root = new List<Entry>();
            foreach (Preset p in presets) presetsTree.root.Add(NodeFor(p));
        }

        // The preset file a top-level node of the presets list stands for, or null for any other node.
        Preset TopPresetOf(Entry e)
        {
            Preset p;
            return e != null && presetOfTop.TryGetValue(e, out p) ? p : null;
        }

        // The preset file that contains an entry, or null when the entry is a wheel entry.
        Preset OwnerPreset(Entry e)
        {
            // Walks the whole tree of every preset. It finds entries that have no visible row,
            // such as ones inside a closed group or hidden by a search.
            foreach (Entry top in presetsTree.root)
                if (ContainsEntry(top, e)) return TopPresetOf(top);
            return null;
        }

        // The preset file behind the entry opened in the Presets tab, or null.
        Preset SelectedTopPreset()
        {
            // Non-null only while a top-level node of the presets list is selected, because
            // presetOfTop knows only those nodes.
            if (selected == null || selectedTree == null || !selectedTree.isPresets) return null;
            return TopPresetOf(selected);
        }


        // Entries that belong to a built-in preset can be copied, but not moved, renamed,
        // recorded or deleted:
        // a new update would restore the original file without the change.
        bool IsReadOnlyEntry(Entry e)
        {
            // Decided from the row built in this pass. An entry with no visible row, or a row
            // without a preset, gives false.
            Row r = e == null ? null : FindRow(e);
            return r != null && r.preset != null && r.preset.bundled;
        }

        // Whether a preset should show in the list for the chosen filter: Unsaved = not written to
        // disk yet, Active mods = its mod is installed, in both cases also matching
        // the search box.
        bool PresetVisible(Entry top)
        {
            Preset p = TopPresetOf(top);
            // Nodes that are not presets are always shown. The Active mods filter needs both a mod
            // id and that mod being loaded.
            if (p == null) return true;
            if (presetView == 1 && !p.unsaved) return false;
            if (presetView == 2 && !(Presets.HasMod(p) && Presets.ModsActive(p.mod))) return false;
            // The search is trimmed and lowercased, and it matches the preset's name or the name
            // of any entry inside it.
            string q = (presetSearch ?? "").Trim().ToLowerInvariant();
            return q.Length == 0 || MatchesSearch(top, q);
        }

        // Whether an entry or any entry inside it matches the search.
        static bool MatchesSearch(Entry e, string q)
        {
            // q must already be lowercased; a null label counts as empty.
            if ((e.label ?? "").ToLowerInvariant().Contains(q)) return true;
            if (e.IsGroup()) foreach (Entry c in e.children) if (MatchesSearch(c, q)) return true;
            return false;
        }

        // Rebuild the display rows of both lists (children of collapsed groups are not
        // included). The presets list is an index, so its top level is alphabetical; the
        // entries list keeps the order of the wheel.
        void BuildRows()
        {
            // Sorting is skipped while the Name field has focus, so a preset being renamed keeps
            // its place while letters are typed. It is sorted once the field loses focus.
            if (focus != TextTarget.Name)
                presetsTree.root.Sort((a, b) => string.Compare(NameOf(a), NameOf(b), StringComparison.OrdinalIgnoreCase));
            BuildRows(entriesTree);
            BuildRows(presetsTree);
        }

        // Whether the entries list is filtered by its search box (its groups are then shown open).
        bool Searching(EntryTree t)
        {
            // Only the entries list has a filtering search; the presets list filters at its top
            // level in PresetVisible.
            return !t.isPresets && !string.IsNullOrWhiteSpace(entrySearch);
        }

        void BuildRows(EntryTree t)
        {
            t.rows.Clear();
            AddRows(t, t.root, 0, null);
        }

        // preset is the file that the current level comes from, and follows the nodes into the
        // groups below it.
        void AddRows(EntryTree t, List<Entry> list, int depth, Preset preset, bool showAll = false)
        {
            // The presets list passes an empty query, so below its top level nothing is filtered
            // by name.
            string q = t.isPresets ? "" : (entrySearch ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < list.Count; i++)
            {
                Entry e = list[i];
                Preset nodePreset = preset;
                if (t.isPresets && depth == 0)
                {
                    if (!PresetVisible(e)) continue; // filtered out by the list filter or the search box
                    nodePreset = TopPresetOf(e);
                }
                bool matched = q.Length > 0 && (e.label ?? "").ToLowerInvariant().Contains(q);
                // While searching, show whole matching groups, and every child of a matching group.
                if (q.Length > 0 && !showAll && !MatchesSearch(e, q)) continue;
                t.rows.Add(new Row { entry = e, parent = list, index = i, depth = depth, tree = t, preset = nodePreset });
                // While searching, groups are walked whether open or closed, so matches inside
                // closed groups appear.
                if (e.IsGroup() && (t.expanded.Contains(e) || q.Length > 0))
                    AddRows(t, e.children, depth + 1, nodePreset, showAll || matched);
            }
        }

        /// <summary>
        /// Searches the entries rows first, then the presets rows. The result is null for any entry
        /// without a visible row in this pass.
        /// </summary>
        Row FindRow(Entry e)
        {
            foreach (Row r in entriesTree.rows) if (r.entry == e) return r;
            foreach (Row r in presetsTree.rows) if (r.entry == e) return r;
            return null;
        }

        // Is target anywhere in the tree rooted at top (top itself included)?
        static bool ContainsEntry(Entry top, Entry target)
        {
            // A null target is never found; a group's own node counts as inside itself.
            if (target == null) return false;
            if (top == target) return true;
            if (top.IsGroup()) foreach (Entry c in top.children) if (ContainsEntry(c, target)) return true;
            return false;
        }

        /// <summary>
        /// Counts descendants, not the entry itself. For children A, B and group G holding C: (1+0)
        /// + (1+0) + (1+1) = 4.
        /// </summary>
        static int CountAll(Entry e)
        {
            int n = 0;
            if (e.IsGroup()) foreach (Entry c in e.children) n += 1 + CountAll(c);
            return n;
        }

        static string NameOf(Entry e)
        {
            return string.IsNullOrEmpty(e.label) ? "(no name)" : e.label;
        }

        static string Short(string text, int max)
        {
            // max must be at least 3. Short("Teleport to base", 10) gives "Telepor...", 10
            // characters in all.
            return text.Length > max ? text.Substring(0, max - 3) + "..." : text;
        }

        // A preset entry changed: its owning preset is unsaved now. A wheel entry: the wheel
        // files are unsaved now.
        void MarkOwner(Row row)
        {
            // A null row, as from AddEntry with nothing selected, falls through to the wheels'
            // dirty flag.
            if (row != null && row.preset != null) { row.preset.unsaved = true; return; }
            dirty = true;
        }

        void MarkEntry(Entry e)
        {
            // Uses the visible row when there is one; otherwise it goes by where the entry sits
            // among the presets, and everything else counts as a wheel change.
            Row r = FindRow(e);
            if (r != null) { MarkOwner(r); return; }
            Preset p = OwnerPreset(e);
            if (p != null) { p.unsaved = true; return; }
            dirty = true;
        }

        void MarkSelected()
        {
            if (selected != null) MarkEntry(selected);
        }

        // Where the Add buttons put a new entry, as shown in the list heading.
        string AddWhere()
        {
            Row r = selected == null ? null : FindRow(selected);
            string where = selected == null ? "to the top level"
                : selected.IsGroup() ? "inside '" + Short(NameOf(selected), 20) + "'"
                : "right after '" + Short(NameOf(selected), 20) + "'";
            if (r == null || !r.tree.isPresets) return where;
            return where + " (preset)";
        }

        /// <summary>
        /// Placement rules: inside the selected group (which is then opened), right after the
        /// selected line in its parent list, or at the end of the wheel's top level when nothing
        /// with a row is selected.
        /// </summary>
        void AddEntry(Entry e)
        {
            Row r = selected == null ? null : FindRow(selected);
            if (r != null && r.preset != null && r.preset.bundled)
            {
                status = "Built-in presets are read-only.";
                return;
            }
            // The new line goes into the tree the selection lives in, so adding while a preset
            // line is selected edits that preset.
            EntryTree tree = r != null ? r.tree : entriesTree;
            if (r != null && selected.IsGroup())
            {
                selected.children.Add(e);
                tree.expanded.Add(selected);
            }
            else if (r != null) r.parent.Insert(r.index + 1, e);
            else entriesTree.root.Add(e);
            // When r is null this only sets dirty, which matches the wheel top level the entry
            // went into.
            MarkOwner(r);
            selected = e;
            selectedTree = tree;
            capturing = false;
            showMove = false;
            tree.scrollToSelected = true;
        }

        // Wheels are edited as copies; they are written back on Save.
        void LoadWheels(string startName)
        {
            // Reloads the wheels from disk, then copies each one, so editor changes stay in the
            // copies until Save.
            Wheels.LoadAll();
            wheels.Clear();
            wheelOfNode.Clear();
            deletedWheelFiles.Clear();
            pendingDeleteWheel = null;
            foreach (Wheel w in Wheels.All) AddEditWheel(CopyOf(w));
            currentWheel = null;
            if (!string.IsNullOrEmpty(startName))
                currentWheel = wheels.Find(x => string.Equals(x.data.name, startName, StringComparison.OrdinalIgnoreCase));
            // Falls back to the main wheel, then to the first wheel in the list.
            if (currentWheel == null) currentWheel = MainWheel() ?? wheels[0];
            // The entries list shares the copy's list, so every list edit goes straight into that
            // wheel's copy.
            entriesTree.root = currentWheel.data.entries;
        }

        static Wheel CopyOf(Wheel w)
        {
            Wheel copy = new Wheel { name = w.name, isMain = w.isMain };
            copy.icon = w.icon ?? "";
            copy.groupStyle = w.groupStyle;
            copy.showLastUsed = w.showLastUsed;
            copy.closeMode = w.closeMode;
            copy.order = w.order;
            copy.path = w.path;
            // The main wheel's open key is shown from the OpenKey config value; ApplyMainKey
            // writes it back on Save.
            copy.openKey = w.isMain ? Wheels.KeyTextOf(Plugin.OpenKey.Value) : (w.openKey ?? "");
            // Entries are deep-copied, so editing never touches the loaded wheel objects.
            copy.entries = Clone(w.entries);
            return copy;
        }

        EditWheel AddEditWheel(Wheel data)
        {
            // The node carries the name, icon and open key that the form edits; Save copies them
            // back into data.
            Entry node = new Entry { label = data.name, icon = data.icon ?? "", keys = data.openKey ?? "" };
            EditWheel w = new EditWheel { data = data, node = node, oldPath = data.path };
            wheels.Add(w);
            wheelOfNode[node] = w;
            return w;
        }

        EditWheel WheelOf(Entry e)
        {
            EditWheel w;
            return e != null && wheelOfNode.TryGetValue(e, out w) ? w : null;
        }

        bool IsMainNode(Entry e)
        {
            EditWheel w = WheelOf(e);
            return w != null && w.data.isMain;
        }

        EditWheel MainWheel()
        {
            return wheels.Find(w => w.data.isMain);
        }

        static string WheelName(EditWheel w)
        {
            return w != null ? w.node.label ?? "" : "";
        }

        void SelectWheel(EditWheel w)
        {
            // entriesTree.root is switched to the wheel's own list, and the wheel's node becomes
            // the selection, so DrawForm shows the wheel form.
            currentWheel = w;
            entriesTree.root = w.data.entries;
            entriesTree.pendingDelete = null;
            entriesTree.scroll = Vector2.zero;
            selected = w.node;
            // The node is in neither tree, so there is no selected tree.
            selectedTree = null;
            multi.Clear();
            capturing = false;
            showMove = false;
            focus = TextTarget.None;
            pendingDeleteWheel = null;
        }

        void SwitchList(int view)
        {
            // Pressing the tab that is already shown changes nothing.
            if (listView == view) return;
            listView = view;
            focus = TextTarget.None;
            capturing = false;
            showMove = false;
            entriesTree.pendingDelete = null;
            pendingDeleteWheel = null;
            multi.Clear();
            // The Wheels view always selects the current wheel's node. Going back to Entries drops
            // a wheel node selection, so the form does not keep showing the wheel.
            if (view == 1)
            {
                selected = currentWheel.node;
                selectedTree = null;
                return;
            }
            if (WheelOf(selected) != null)
            {
                selected = null;
                selectedTree = null;
            }
        }

        bool WheelNameTaken(string name, EditWheel except)
        {
            // Names compare without regard to case, and reserved names always count as taken.
            if (Wheels.IsReservedName(name)) return true;
            return wheels.Exists(w => w != except && string.Equals(w.node.label, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Appends " (2)", " (3)" and so on. If "New wheel" and "New wheel (2)" are taken, the
        /// result is "New wheel (3)".
        /// </summary>
        string UniqueWheelName(string name, EditWheel except)
        {
            string result = name;
            int n = 2;
            while (WheelNameTaken(result, except))
            {
                result = name + " (" + n + ")";
                n++;
            }
            return result;
        }

        // A wheel's name is also its file name.
        static string CleanWheelName(string label)
        {
            // Trailing dots and spaces are trimmed after SafeFileName. An empty or all-blank name
            // becomes "New wheel".
            string clean = Presets.SafeFileName(label ?? "").TrimEnd('.', ' ');
            if (!string.IsNullOrWhiteSpace(label) && clean.Length != 0) return clean;
            return "New wheel";
        }

        void AddWheel()
        {
            // An empty path means no earlier file exists, so Save has nothing to delete for it.
            Wheel data = new Wheel { name = UniqueWheelName("New wheel", null), icon = "", openKey = "", groupStyle = false, path = "" };
            EditWheel w = AddEditWheel(data);
            wheelSearch = "";
            SelectWheel(w);
            scrollToWheel = true;
            dirty = true;
            status = "Wheel created. Give it a name and an open key, add its entries in the Entries list, then press Save.";
        }

        void DeleteWheel(EditWheel w)
        {
            // The main wheel is refused on every click.
            if (w.data.isMain)
            {
                status = "The main wheel cannot be deleted.";
                return;
            }
            // First click on a wheel only arms the confirmation; clicking another wheel's x
            // re-arms for that wheel instead.
            if (pendingDeleteWheel != w)
            {
                pendingDeleteWheel = w;
                status = "Click again to remove the wheel '" + Short(WheelName(w), 18) + "' and its " + w.data.entries.Count + " entries. Its file is deleted when you press Save.";
                return;
            }
            // The file is only queued; Save deletes it after the wheels have been written.
            if (!string.IsNullOrEmpty(w.oldPath)) deletedWheelFiles.Add(w.oldPath);
            wheels.Remove(w);
            wheelOfNode.Remove(w.node);
            pendingDeleteWheel = null;
            dirty = true;
            // If the shown wheel was removed, the editor switches to the main wheel, or to the
            // first wheel.
            if (currentWheel == w) SelectWheel(MainWheel() ?? wheels[0]);
            status = "Wheel removed. Press Save to delete its file.";
        }

        // Why a wheel's open key will not work, or null.
        string KeyProblem(EditWheel w)
        {
            string keys = w.node.keys;
            // An empty key is not reported as a problem; the wheel form shows its own note for it.
            if (string.IsNullOrWhiteSpace(keys)) return null;
            List<KeyCode> parsed;
            string error;
            if (!KeyParser.TryParse(keys, out parsed, out error)) return "This key will not work yet: " + error;
            // Normalizing makes differently written key texts comparable, so "ctrl + G" and
            // "LeftControl + G" can be caught as the same key if Normalize maps them alike.
            string normalized = Wheels.Normalize(keys);
            foreach (EditWheel other in wheels)
                if (other != w && Wheels.Normalize(other.node.keys) == normalized)
                    return "The wheel '" + Short(WheelName(other), 20) + "' uses the same key.";
            return null;
        }

        // Whether the focused text field can still be typed into.
        bool FocusIsValid()
        {
            // While keys are being recorded, no field takes typing.
            if (focus == TextTarget.None || capturing) return false;
            // Each search field stays valid only while its window or list view is shown.
            if (focus == TextTarget.Search) return pickerOpen;
            if (focus == TextTarget.LinkSearch) return linkOpen;
            if (focus == TextTarget.PresetSearch) return true;
            if (focus == TextTarget.EntrySearch) return listView == 0;
            if (focus == TextTarget.WheelSearch) return listView == 1;
            if (focus == TextTarget.ModId)
            {
                Preset p = SelectedTopPreset();
                // The mod id field belongs to the preset that was selected when focus was taken;
                // selecting anything else ends it.
                return p != null && !p.bundled && selected == focusEntry;
            }
            // The main wheel's name cannot be typed into.
            if (focus == TextTarget.Name && IsMainNode(selected)) return false;
            // Name and Keys stay valid only for the entry focused at the time, and not for
            // read-only entries. Groups have no keys.
            return selected != null && selected == focusEntry && !IsReadOnlyEntry(selected)
                && (focus != TextTarget.Keys || !selected.IsGroup());
        }

        int MaxLen()
        {
            // Length limits: 60 characters for keys, 120 for mod ids (several ids joined with ;),
            // 40 for names and searches.
            if (focus == TextTarget.Keys) return 60;
            if (focus == TextTarget.ModId) return 120;
            return 40;
        }

        void SetFocus(TextTarget kind, int caretIndex)
        {
            focus = kind;
            // Remembers the entry the field belongs to, so FocusIsValid can end the focus when the
            // selection changes.
            focusEntry = selected;
            capturing = false;
            caret = anchor = caretIndex;
            scrollX = 0f;
        }

        // A character arriving through one route is accepted unless the same one came through the
        // other route shortly before.
        bool AcceptTyped(char c, bool fromInputString)
        {
            // Entries older than 0.35 seconds are dropped first. Example: 'a' arrives from OnGUI
            // at 10.00 s and is recorded; at 10.02 s Update sees 'a' in inputString, finds it in
            // the OnGUI list, removes it and rejects it. The letter is typed once.
            float now = Time.unscaledTime;
            typedFromInput.RemoveAll(t => now - t.time > 0.35f);
            typedFromGui.RemoveAll(t => now - t.time > 0.35f);
            List<TypedChar> other = fromInputString ? typedFromGui : typedFromInput;
            int i = other.FindIndex(t => t.c == c);
            if (i >= 0)
            {
                other.RemoveAt(i);
                return false;
            }
            (fromInputString ? typedFromInput : typedFromGui).Add(new TypedChar { c = c, time = now });
            return true;
        }

        void OnTypedChar(char c, bool fromInputString)
        {
            // Only printable characters, backspace and newline pass; other control characters are
            // ignored.
            if (!(c >= ' ' && c != 127) && c != '\b' && c != '\n') return;
            if (!AcceptTyped(c, fromInputString)) return;
            if (c == '\b') { EditBackspace(); return; }
            // Enter ends editing instead of inserting a line break.
            if (c == '\n') { focus = TextTarget.None; return; }
            EditInsert(c.ToString());
        }

        void ClampCaret(string text)
        {
            caret = Mathf.Clamp(caret, 0, text.Length);
            anchor = Mathf.Clamp(anchor, 0, text.Length);
        }

        /// <summary>
        /// Replaces the selection with the inserted text and cuts the insertion to the room left.
        /// Example: a 38 character name with MaxLen 40 and no selection, pasting "abcdef", gives
        /// room 2, so "ab" is inserted and the caret lands after it.
        /// </summary>
        void EditInsert(string insert)
        {
            string text = GetFocusText();
            ClampCaret(text);
            int from = Mathf.Min(caret, anchor);
            int to = Mathf.Max(caret, anchor);
            string before = text.Substring(0, from);
            string after = text.Substring(to);
            int room = MaxLen() - (before.Length + after.Length);
            if (insert.Length > room) insert = insert.Substring(0, Mathf.Max(0, room));
            caret = anchor = from + insert.Length;
            string result = before + insert + after;
            // Writing only when the text changed keeps a no-op edit from marking anything unsaved.
            if (result != text) SetFocusText(result);
        }

        void EditBackspace()
        {
            string text = GetFocusText();
            ClampCaret(text);
            // With a selection, backspace deletes the selection instead of one character.
            if (caret != anchor) { EditInsert(""); return; }
            if (caret == 0) return;
            SetFocusText(text.Remove(caret - 1, 1));
            caret = anchor = caret - 1;
        }

        void EditDelete()
        {
            string text = GetFocusText();
            ClampCaret(text);
            if (caret != anchor) { EditInsert(""); return; }
            if (caret >= text.Length) return;
            // Forward delete removes the character after the caret, so the caret stays where it
            // is.
            SetFocusText(text.Remove(caret, 1));
        }

        void MoveCaret(int index, bool extendSelection)
        {
            string text = GetFocusText();
            caret = Mathf.Clamp(index, 0, text.Length);
            // With shift held the anchor stays, so the selection grows or shrinks.
            if (!extendSelection) anchor = caret;
        }

        string SelectedText()
        {
            string text = GetFocusText();
            ClampCaret(text);
            int from = Mathf.Min(caret, anchor);
            int to = Mathf.Max(caret, anchor);
            return text.Substring(from, to - from);
        }

        // Typed characters come from Input.inputString here and from key events in HandleTextKeys.
        void Update()
        {
            // Runs only while a field has focus; a field that is no longer valid loses focus here.
            if (!IsOpen || focus == TextTarget.None) return;
            if (!FocusIsValid()) { focus = TextTarget.None; return; }
            string typed = Input.inputString;
            for (int i = 0; i < typed.Length; i++)
            {
                char c = typed[i];
                // A carriage return is treated as Enter.
                OnTypedChar(c == '\r' ? '\n' : c, true);
                // After Enter has ended editing, the remaining characters of this frame go
                // nowhere.
                if (focus == TextTarget.None) break;
            }
        }

        void HandleTextKeys(Event ev)
        {
            // Only key-down events for a field that can still be typed into are handled.
            if (ev.type != EventType.KeyDown || !FocusIsValid()) return;
            bool shift = ev.shift;
            // Command counts as Ctrl, so the copy and paste shortcuts work on macOS too.
            bool ctrl = ev.control || ev.command;
            string text = GetFocusText();
            ClampCaret(text);
            bool hasSelection = caret != anchor;
            int from = Mathf.Min(caret, anchor);
            int to = Mathf.Max(caret, anchor);
            switch (ev.keyCode)
            {
                case KeyCode.Backspace:
                    OnTypedChar('\b', false);
                    ev.Use();
                    return;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    OnTypedChar('\n', false);
                    ev.Use();
                    return;
                case KeyCode.Delete:
                    EditDelete();
                    ev.Use();
                    return;
                case KeyCode.LeftArrow:
                    // With a selection and no shift, the arrow collapses the caret to that end of
                    // the selection instead of moving it.
                    if (hasSelection && !shift) caret = anchor = from;
                    else MoveCaret(caret - 1, shift);
                    ev.Use();
                    return;
                case KeyCode.RightArrow:
                    if (hasSelection && !shift) caret = anchor = to;
                    else MoveCaret(caret + 1, shift);
                    ev.Use();
                    return;
                case KeyCode.Home:
                    MoveCaret(0, shift);
                    ev.Use();
                    return;
                case KeyCode.End:
                    MoveCaret(text.Length, shift);
                    ev.Use();
                    return;
            }
            // Ctrl combinations other than A, C, X and V are ignored, so they never insert a
            // letter.
            if (ctrl)
            {
                if (ev.keyCode == KeyCode.A)
                {
                    anchor = 0;
                    caret = text.Length;
                    ev.Use();
                    return;
                }
                if (ev.keyCode == KeyCode.C)
                {
                    if (hasSelection) GUIUtility.systemCopyBuffer = SelectedText();
                    ev.Use();
                    return;
                }
                if (ev.keyCode == KeyCode.X)
                {
                    if (hasSelection)
                    {
                        GUIUtility.systemCopyBuffer = SelectedText();
                        EditInsert("");
                    }
                    ev.Use();
                    return;
                }
                if (ev.keyCode == KeyCode.V)
                {
                    // Line breaks become spaces and other control characters are dropped, so a
                    // paste stays on one line.
                    string pasted = (GUIUtility.systemCopyBuffer ?? "").Replace("\r", " ").Replace("\n", " ");
                    StringBuilder sb = new StringBuilder();
                    foreach (char c in pasted)
                        if (c >= ' ' && c != 127) sb.Append(c);
                    EditInsert(sb.ToString());
                    ev.Use();
                }
                return;
            }
            // Printable characters take the same duplicate check as those from Input.inputString.
            if (ev.character >= ' ' && ev.character != 127)
            {
                OnTypedChar(ev.character, false);
                ev.Use();
            }
        }

        string GetFocusText()
        {
            switch (focus)
            {
                case TextTarget.Name: return selected.label ?? "";
                case TextTarget.Keys: return selected.keys ?? "";
                case TextTarget.Search: return pickerSearch ?? "";
                case TextTarget.PresetSearch: return presetSearch ?? "";
                case TextTarget.EntrySearch: return entrySearch ?? "";
                case TextTarget.WheelSearch: return wheelSearch ?? "";
                case TextTarget.LinkSearch: return linkSearch ?? "";
                // Callers check FocusIsValid first, and for ModId that requires a selected
                // top-level preset, so the preset lookup is not null here.
                case TextTarget.ModId: return SelectedTopPreset().mod ?? "";
                default: return "";
            }
        }

        void SetFocusText(string value)
        {
            switch (focus)
            {
                case TextTarget.Name:
                    selected.label = value;
                    // Name and key edits mark their owner unsaved; the search fields below change
                    // no data and mark nothing.
                    MarkSelected();
                    return;
                case TextTarget.Keys:
                    selected.keys = value;
                    MarkSelected();
                    return;
                case TextTarget.Search:
                    pickerSearch = value;
                    return;
                case TextTarget.PresetSearch:
                    presetSearch = value;
                    return;
                case TextTarget.EntrySearch:
                    entrySearch = value;
                    return;
                case TextTarget.WheelSearch:
                    wheelSearch = value;
                    return;
                case TextTarget.LinkSearch:
                    linkSearch = value;
                    return;
                case TextTarget.ModId:
                    Preset p = SelectedTopPreset();
                    p.mod = value;
                    // The mod id belongs to the preset file, so the preset becomes unsaved.
                    p.unsaved = true;
                    return;
            }
        }

        void LateUpdate()
        {
            if (!IsOpen) return;
            // The class runs at execution order 32000, so this LateUpdate comes after most other
            // scripts. While the editor is open it unlocks and shows the cursor every frame, even
            // if something else hid it.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        void OnGUI()
        {
            if (!IsOpen) return;
            GUISkin oldSkin = GUI.skin;
            // The skin is ensured before GUI.skin is replaced, so BuildSkin copies the skin that
            // was active before the editor.
            EnsureSkin();
            GUI.skin = skin;
            float s = UiScale();
            Matrix4x4 oldMatrix = GUI.matrix;
            // Everything is drawn at layout size and multiplied by the scale.
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            // Key handling runs before the windows are drawn, so key presses are consumed before
            // any control sees them.
            if (capturing) HandleCapture(Event.current);
            else if (focus != TextTarget.None) HandleTextKeys(Event.current);
            windowRect = GUI.Window(WindowId, windowRect, DrawEditor, "");
            if (pickerOpen)
            {
                pickerRect = GUI.Window(PickerId, pickerRect, DrawPicker, "");
                // Picker and link windows are brought to the front each pass, so they stay above
                // the editor window.
                GUI.BringWindowToFront(PickerId);
            }
            if (linkOpen)
            {
                linkRect = GUI.Window(LinkId, linkRect, DrawLink, "");
                GUI.BringWindowToFront(LinkId);
            }
            // Matrix and skin are restored, so GUI drawn afterwards is not scaled or restyled.
            GUI.matrix = oldMatrix;
            GUI.skin = oldSkin;
        }

        // The skin is rebuilt whenever one of the editor's look settings changes.
        string SkinKey()
        {
            return string.Join("|", new string[]
            {
                Plugin.EditorFontSize.Value.ToString(), Plugin.EditorWindowColor.Value.ToString(), Plugin.EditorPanelColor.Value.ToString(),
                Plugin.EditorTextColor.Value.ToString(), Plugin.EditorButtonColor.Value.ToString(), Plugin.EditorButtonHoverColor.Value.ToString(),
                Plugin.EditorButtonTextColor.Value.ToString(), Plugin.EditorSelectedColor.Value.ToString(), Plugin.EditorInputColor.Value.ToString(),
                Plugin.EditorInputTextColor.Value.ToString(), Plugin.EditorAccentColor.Value.ToString(), Plugin.EditorErrorColor.Value.ToString(),
                Plugin.EditorTitleBarColor.Value.ToString(), Plugin.EditorTitleTextColor.Value.ToString()
            });
        }

        void EnsureSkin()
        {
            string key = SkinKey();
            // The key string is rebuilt every pass, but the skin is rebuilt only when a look
            // setting changed or no skin exists.
            if (skin != null && key == skinKey) return;
            skinKey = key;
            BuildSkin();
        }

        Texture2D Solid(Color c)
        {
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            // HideAndDontSave keeps the texture out of saved scenes and from being unloaded with
            // them; BuildSkin destroys it explicitly.
            tex.hideFlags = HideFlags.HideAndDontSave;
            skinTextures.Add(tex);
            return tex;
        }

        // A small texture with rounded corners, used as a 9-slice background.
        Texture2D Rounded(Color c, int radius)
        {
            // Size is 2 × radius + 1, so only the centre pixel stretches in a 9-slice with border
            // equal to the radius. For radius 4, pixel (0,0) has its centre 4.95 from the corner
            // centre, so its alpha is clamp(4 − 4.95 + 0.5) = 0. The centre pixel (4,4) is fully
            // opaque.
            if (radius <= 0) return Solid(c);
            int size = radius * 2 + 1;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float dx = px < radius ? radius - px : px > size - radius ? px - (size - radius) : 0f;
                    float dy = py < radius ? radius - py : py > size - radius ? py - (size - radius) : 0f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // The 0.5 makes the edge fade over about one pixel for smooth corners.
                    float alpha = Mathf.Clamp01(radius - dist + 0.5f);
                    tex.SetPixel(x, y, new Color(c.r, c.g, c.b, c.a * alpha));
                }
            }
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            skinTextures.Add(tex);
            return tex;
        }

        static void SetTextColor(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        void Paint(GUIStyle style, Color normal, Color hover, Color active, Color on, Color text, int radius = 0)
        {
            // The border equals the radius, so the rounded corners keep their size as the style
            // stretches.
            style.border = new RectOffset(radius, radius, radius, radius);
            style.normal.background = Rounded(normal, radius);
            style.hover.background = Rounded(hover, radius);
            style.active.background = Rounded(active, radius);
            style.focused.background = Rounded(normal, radius);
            Texture2D onTex = Rounded(on, radius);
            style.onNormal.background = onTex;
            style.onHover.background = onTex;
            style.onActive.background = onTex;
            style.onFocused.background = onTex;
            SetTextColor(style, text);
        }

        void BuildSkin()
        {
            // Old textures and the old skin are destroyed first, so repeated rebuilds do not pile
            // up objects.
            foreach (Texture2D tex in skinTextures)
                if (tex != null) Destroy(tex);
            skinTextures.Clear();
            if (skin != null) Destroy(skin);
            skin = Instantiate(GUI.skin);
            skin.hideFlags = HideFlags.HideAndDontSave;

            Color window = Plugin.EditorWindowColor.Value;
            Color panel = Plugin.EditorPanelColor.Value;
            Color text = Plugin.EditorTextColor.Value;
            Color button = Plugin.EditorButtonColor.Value;
            Color buttonHover = Plugin.EditorButtonHoverColor.Value;
            Color buttonText = Plugin.EditorButtonTextColor.Value;
            Color selectedColor = Plugin.EditorSelectedColor.Value;
            Color input = Plugin.EditorInputColor.Value;
            Color inputText = Plugin.EditorInputTextColor.Value;
            Color accent = Plugin.EditorAccentColor.Value;
            Color error = Plugin.EditorErrorColor.Value;
            Color titleBar = Plugin.EditorTitleBarColor.Value;
            Color titleText = Plugin.EditorTitleTextColor.Value;
            Color selectedHover = Color.Lerp(selectedColor, Color.white, 0.15f);

            Paint(skin.window, window, window, window, window, text, 0);
            // The top padding leaves room for the title bar drawn by DrawHeader.
            skin.window.padding = new RectOffset(10, 10, 36, 10);
            Paint(skin.box, panel, panel, panel, panel, text, 0);
            Paint(skin.button, button, buttonHover, selectedColor, selectedColor, buttonText, Ui.ButtonRadius);
            Paint(skin.textField, input, input, input, input, inputText, Ui.InputRadius);
            // A focused text field is drawn slightly lighter than the others.
            skin.textField.focused.background = Rounded(Color.Lerp(input, Color.white, 0.12f), Ui.InputRadius);
            SetTextColor(skin.label, text);
            Color thumb = Color.Lerp(button, accent, 0.5f);
            Paint(skin.verticalScrollbar, panel, panel, panel, panel, text, 0);
            Paint(skin.verticalScrollbarThumb, thumb, accent, accent, accent, text, Ui.ThumbRadius);
            Paint(skin.horizontalScrollbar, panel, panel, panel, panel, text, 0);
            Paint(skin.horizontalScrollbarThumb, thumb, accent, accent, accent, text, Ui.ThumbRadius);
            skin.textField.clipping = TextClipping.Clip;
            skin.textField.wordWrap = false;
            skin.verticalScrollbar.fixedWidth = Ui.ScrollbarW;
            skin.horizontalScrollbar.fixedHeight = 18f;

            int fontSize = Plugin.EditorFontSize.Value;
            // Font size is set on the base styles before the styles below copy them, because a
            // copied GUIStyle keeps the values it had when it was made.
            foreach (GUIStyle style in new GUIStyle[] { skin.window, skin.box, skin.button, skin.textField, skin.label, skin.toggle })
                style.fontSize = fontSize;

            rowStyle = new GUIStyle(skin.button) { alignment = TextAnchor.MiddleLeft };
            rowSelStyle = new GUIStyle(rowStyle);
            Paint(rowSelStyle, selectedColor, selectedHover, selectedColor, selectedColor, buttonText, Ui.ButtonRadius);
            rowGroupStyle = new GUIStyle(rowStyle);
            SetTextColor(rowGroupStyle, accent);
            rowGroupSelStyle = new GUIStyle(rowSelStyle);
            SetTextColor(rowGroupSelStyle, Color.white);
            btnSelStyle = new GUIStyle(skin.button);
            Paint(btnSelStyle, selectedColor, selectedHover, selectedColor, selectedColor, buttonText, Ui.ButtonRadius);
            headingStyle = new GUIStyle(skin.label) { fontStyle = FontStyle.Bold };
            SetTextColor(headingStyle, accent);
            titleStyle = new GUIStyle(skin.label) { fontStyle = FontStyle.Bold };
            SetTextColor(titleStyle, titleText);
            errorStyle = new GUIStyle(skin.label) { wordWrap = true };
            SetTextColor(errorStyle, error);
            wrapStyle = new GUIStyle(skin.label) { wordWrap = true };
            statusStyle = new GUIStyle(skin.label) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            helpStyle = new GUIStyle(skin.button) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, padding = new RectOffset(0, 0, 0, 0) };
            Paint(helpStyle, button, buttonHover, selectedColor, selectedColor, accent, Ui.HelpRadius);
            tipBoxStyle = new GUIStyle(skin.box) { wordWrap = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 6, 6) };
            Color tipBack = Color.Lerp(panel, accent, 0.25f);
            Paint(tipBoxStyle, tipBack, tipBack, tipBack, tipBack, text, 3);
            accentTex = Solid(accent);
            panelTex = Solid(panel);
            titleBarTex = Solid(titleBar);
            inputTextStyle = new GUIStyle(skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                clipping = TextClipping.Overflow,
                padding = new RectOffset(Mathf.Max(3, skin.textField.padding.left), 0, 0, 0)
            };
            SetTextColor(inputTextStyle, inputText);
            selectionTex = Solid(new Color(accent.r, accent.g, accent.b, 0.45f));
            caretTex = Solid(inputText);
        }

        void DrawHeader(string title, float width)
        {
            // The header is only drawn, never hit-tested, so only repaint events need it.
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(new Rect(0f, 0f, width, Ui.TitleH), titleBarTex);
            GUI.Label(new Rect(Ui.TitlePos.x, Ui.TitlePos.y - 1f, width - 24f, 22f), title, titleStyle);
        }

        // Records the next key press (with the modifiers held) as the selected entry's keys.
        void HandleCapture(Event ev)
        {
            if (ev.type != EventType.KeyDown || ev.keyCode == KeyCode.None) return;
            KeyCode key = ev.keyCode;
            // Escape and lone modifier keys (the KeyCode range from RightShift to LeftCommand) are
            // ignored, so holding Ctrl waits for the main key.
            if (key == KeyCode.Escape || (key >= KeyCode.RightShift && key <= KeyCode.LeftCommand)) return;
            if (selected == null || selected.IsGroup() || IsReadOnlyEntry(selected))
            {
                capturing = false;
                return;
            }
            List<string> parts = new List<string>();
            // The left-hand names are used whichever side was held, in the order Ctrl, Alt, Shift.
            // Ctrl+Shift+F6 becomes "LeftControl + LeftShift + F6".
            if (ev.control) parts.Add("LeftControl");
            if (ev.alt) parts.Add("LeftAlt");
            if (ev.shift) parts.Add("LeftShift");
            parts.Add(ev.keyCode.ToString());
            selected.keys = string.Join(" + ", parts.ToArray());
            MarkSelected();
            capturing = false;
            ev.Use();
        }

        bool AnyUnsaved
        {
            get { return dirty || presets.Exists(p => p.unsaved); }
        }

        void DrawEditor(int id)
        {
            Event ev = Event.current;
            // Per-event drag results are cleared before drawing, so they describe only the rows
            // drawn for this event.
            if (ev.type == EventType.Repaint) hoverTip = null;
            evDropRow = null;
            evDropPos = DropPos.None;
            releasedRow = null;
            usedEvent = false;
            evDropWheel = null;
            entriesTree.overAnyRow = false;
            presetsTree.overAnyRow = false;
            DrawHeader("RadialHub editor" + (AnyUnsaved ? "   (unsaved changes)" : ""), windowRect.width);
            // The main window is inert while the picker or link window is open.
            GUI.enabled = !pickerOpen && !linkOpen;
            BuildRows();
            PruneMulti();
            // A selection that is no longer in either list, is not a wheel node and is not in the
            // multi-selection is dropped.
            if (selected != null && FindRow(selected) == null && WheelOf(selected) == null && !multi.Contains(selected))
                selected = null;
            DrawPresets();
            DrawEntries();
            DrawForm();
            DrawBottomBar();
            // Runs after every list has been drawn, so the drop target reported by any list is
            // known.
            ResolveRelease(ev.mousePosition);
            // Rows only note that they used the event; it is consumed once here, so every row
            // still saw it.
            if (usedEvent) ev.Use();
            GUI.enabled = true;
            DrawDragLabel();
            DrawTooltip();
            // Dragging by the title bar is registered last, so it does not take events from the
            // controls.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, Ui.TitleH));
        }

        // Where a drag would drop on a row: a group's row takes the line inside on its middle, every
        // row takes it before or after on its upper or lower part.
        DropPos ZoneFor(Rect rect, Vector2 mouse, Row row)
        {
            if (dragEntry == null || dragSource == null || !rect.Contains(mouse)) return DropPos.None;
            bool sameTree = row.tree == dragSource.tree;
            // A line cannot be dropped on itself or into its own subtree.
            if (sameTree && AnyContains(dragItems, row.entry)) return DropPos.None;
            if (row.preset != null && row.preset.bundled) return DropPos.None;
            if (sameTree && AnyInBundled(dragItems)) return DropPos.None;
            // Whole presets are not reordered inside the presets list; that list is sorted by
            // name.
            if (sameTree && row.tree.isPresets && dragItems.Exists(x => presetsTree.root.Contains(x))) return DropPos.None;
            // f is the fraction down the row. On a 40 pixel group row, 8 pixels down gives 0.2
            // (Before), 20 pixels gives 0.5 (Inside), and 36 pixels gives 0.9 (After).
            float f = (mouse.y - rect.y) / rect.height;
            DropPos pos;
            if (row.entry.IsGroup()) pos = f < 0.25f ? DropPos.Before : f > 0.75f ? DropPos.After : DropPos.Inside;
            else pos = f < 0.5f ? DropPos.Before : DropPos.After;
            // Next to a top-level preset only a new preset can be made, and only from groups
            // coming from the other list.
            if (row.tree.isPresets && row.depth == 0 && pos != DropPos.Inside)
            {
                if (!dragItems.TrueForAll(x => x.IsGroup()) || sameTree) return DropPos.None;
                return DropPos.NewPreset;
            }
            return pos;
        }

        // Inside one list the line is moved, from one list to the other it is copied.
        void PerformDrop(Entry moving, Row source, Row target, DropPos pos)
        {
            // More than one dragged line takes the multi-line path.
            if (dragItems.Count > 1) { PerformDropMulti(source, target, pos); return; }
            if (pos == DropPos.NewPreset) { CreatePresetFrom(moving); return; }
            bool copy = source.tree != target.tree;
            List<Entry> list;
            int index;
            if (pos == DropPos.Inside)
            {
                list = target.entry.children;
                index = list.Count;
            }
            else
            {
                list = target.parent;
                index = target.index + (pos == DropPos.After ? 1 : 0);
            }
            Entry item = moving;
            if (copy) item = Presets.CloneEntry(moving);
            else
            {
                // In the same list, removing the source first shifts later positions. Example:
                // source at 1 dropped after the line at 3 gives index 4, reduced to 3, so after
                // the removal the line lands right after its target.
                if (source.parent == list && source.index < index) index--;
                source.parent.RemoveAt(source.index);
            }
            // The clamp keeps the insert inside the list after the removal.
            list.Insert(Mathf.Clamp(index, 0, list.Count), item);
            if (pos == DropPos.Inside) target.tree.expanded.Add(target.entry);
            MarkOwner(target);
            // A move changes both the target's and the source's owner, which can be two different
            // presets.
            if (!copy) MarkOwner(source);
            AfterDrop(item, target.tree);
        }

        // Dropped below the rows: to the top level of the entries, or as new presets.
        void DropOnEmptyArea(Entry moving, Row source, EntryTree target)
        {
            List<Entry> items = dragItems.Count <= 1 ? new List<Entry> { moving } : new List<Entry>(dragItems);
            if (target.isPresets)
            {
                // Lines from the presets list itself dropped below its rows change nothing.
                if (source.tree == presetsTree) return;
                int created = 0;
                foreach (Entry e in items)
                {
                    if (e.IsGroup())
                    {
                        CreatePresetFrom(e);
                        created++;
                    }
                }
                // A single new preset gets its message from CreatePresetFrom.
                if (created > 1) status = created + " presets created. Press 'Save presets' to keep them.";
                return;
            }
            bool copy = source.tree != target;
            List<Entry> added = new List<Entry>();
            foreach (Entry e in items)
            {
                if (copy) added.Add(Presets.CloneEntry(e));
                else
                {
                    // Marked before removal, because once removed the entry's owner can no longer
                    // be found.
                    MarkEntry(e);
                    RemoveFromParent(source.tree.root, e);
                    added.Add(e);
                }
            }
            entriesTree.root.AddRange(added);
            // Lines dropped below the entries always end up at the wheel's top level, so the
            // wheels are unsaved.
            dirty = true;
            AfterDropMulti(added, entriesTree);
        }

        void AfterDrop(Entry item, EntryTree tree)
        {
            multi.Clear();
            // The dropped line becomes the only selection and the anchor for later Shift+clicks.
            selected = item;
            selectedTree = tree;
            rangeAnchor = item;
            capturing = false;
            showMove = false;
            tree.pendingDelete = null;
            tree.scrollToSelected = true;
        }

        void AfterDropMulti(List<Entry> items, EntryTree tree)
        {
            // An empty drop changes no selection; a single line takes the single-line path.
            if (items.Count == 0) return;
            if (items.Count == 1) { AfterDrop(items[0], tree); return; }
            multi.Clear();
            foreach (Entry e in items) multi.Add(e);
            multiTree = tree;
            selected = items[0];
            selectedTree = tree;
            rangeAnchor = items[0];
            capturing = false;
            showMove = false;
            multiDeletePending = false;
            tree.pendingDelete = null;
            tree.scrollToSelected = true;
        }

        // The selected lines in list order; lines inside a selected group are not listed again.
        static void CollectInOrder(List<Entry> level, HashSet<Entry> set, List<Entry> into)
        {
            foreach (Entry e in level)
            {
                if (set.Contains(e)) into.Add(e);
                else if (e.IsGroup()) CollectInOrder(e.children, set, into);
            }
        }

        // Dragging the whole multi-selection, or one line of it: every selected line moves together
        // (or is copied, across lists).
        List<Entry> BuildDragItems(Entry e, Row row)
        {
            List<Entry> items = new List<Entry>();
            // The whole selection moves only when it has at least two lines, contains the grabbed
            // line and is in the same list.
            if (multi.Count > 1 && multi.Contains(e) && row.tree == multiTree)
                CollectInOrder(row.tree.root, multi, items);
            if (items.Count == 0) items.Add(e);
            return items;
        }

        bool IsBeingDragged(Entry e)
        {
            return dragging && AnyContains(dragItems, e);
        }

        static bool AnyContains(List<Entry> tops, Entry target)
        {
            foreach (Entry top in tops) if (ContainsEntry(top, target)) return true;
            return false;
        }

        bool AnyInBundled(List<Entry> items)
        {
            foreach (Entry e in items)
            {
                // Goes by structure, so lines with no visible row are checked too.
                Preset p = OwnerPreset(e);
                if (p != null && p.bundled) return true;
            }
            return false;
        }

        static bool RemoveFromParent(List<Entry> level, Entry item)
        {
            // Removes the first match, searching this level before the groups inside it.
            int i = level.IndexOf(item);
            if (i >= 0)
            {
                level.RemoveAt(i);
                return true;
            }
            foreach (Entry e in level)
                if (e.IsGroup() && RemoveFromParent(e.children, item)) return true;
            return false;
        }

        // Marks the owner of an entry by where it is in the trees, not by its visible row.
        void MarkByStructure(Entry e)
        {
            Preset p = OwnerPreset(e);
            if (p != null) { p.unsaved = true; return; }
            dirty = true;
        }

        // Drops selected lines that are no longer in their tree; one line left is a single selection.
        void PruneMulti()
        {
            if (multi.Count == 0) return;
            EntryTree tree = multiTree;
            if (tree == null) { multi.Clear(); return; }
            // Removes lines that are no longer under the root of the multi-selection's tree.
            multi.RemoveWhere(x => !tree.root.Exists(top => ContainsEntry(top, x)));
            if (multi.Count < 2)
            {
                // The loop only picks the one line left, if any, as the single selection.
                foreach (Entry e in multi)
                {
                    selected = e;
                    selectedTree = tree;
                }
                multi.Clear();
                multiDeletePending = false;
                return;
            }
            // Keeps the form's selection inside the multi-selection by picking one of its lines.
            if (selected == null || !multi.Contains(selected))
            {
                foreach (Entry e in multi)
                {
                    selected = e;
                    selectedTree = tree;
                    return;
                }
            }
        }

        // A plain click selects one line (and opens or closes a group), Ctrl+click adds or removes a
        // line, Shift+click selects the range from the last clicked line.
        void ClickRow(Row row, bool ctrl, bool shift)
        {
            Entry e = row.entry;
            EntryTree t = row.tree;
            capturing = false;
            showMove = false;
            t.pendingDelete = null;
            multiDeletePending = false;
            bool sameTree = selected != null && selectedTree == t;
            // Shift+click selects every visible row between the anchor and the clicked row,
            // including children of open groups.
            if (shift && sameTree && rangeAnchor != null)
            {
                int from = t.rows.FindIndex(r => r.entry == rangeAnchor);
                int to = t.rows.IndexOf(row);
                if (from >= 0 && to >= 0)
                {
                    multi.Clear();
                    for (int i = Mathf.Min(from, to); i <= Mathf.Max(from, to); i++) multi.Add(t.rows[i].entry);
                    selected = e;
                    selectedTree = t;
                    multiTree = t;
                    // A range of one line falls back to a single selection.
                    if (multi.Count < 2) multi.Clear();
                    return;
                }
            }
            if (ctrl && sameTree)
            {
                // The first Ctrl+click in a list seeds the multi-selection with the current
                // selection.
                if (multi.Count == 0)
                {
                    multi.Add(selected);
                    multiTree = t;
                }
                // Ctrl+click toggles: a selected line is removed, otherwise it is added and
                // becomes the anchor.
                if (multi.Remove(e))
                {
                    if (selected == e) selected = null;
                }
                else
                {
                    multi.Add(e);
                    selected = e;
                    rangeAnchor = e;
                }
                selectedTree = t;
                // Fewer than two lines left collapses to a single selection of the remaining line.
                if (multi.Count < 2)
                {
                    foreach (Entry left in multi) selected = left;
                    multi.Clear();
                    return;
                }
                if (selected == null)
                {
                    foreach (Entry first in multi)
                    {
                        selected = first;
                        break;
                    }
                }
                return;
            }
            multi.Clear();
            selected = e;
            selectedTree = t;
            rangeAnchor = e;
            // A plain click on a group toggles it: HashSet.Add returns false when the group was
            // already open, and it is then closed.
            if (!ctrl && e.IsGroup() && !t.expanded.Add(e)) t.expanded.Remove(e);
        }

        void PerformDropMulti(Row source, Row target, DropPos pos)
        {
            List<Entry> items = new List<Entry>(dragItems);
            if (pos == DropPos.NewPreset)
            {
                foreach (Entry e in items)
                    if (e.IsGroup()) CreatePresetFrom(e);
                // The count in the message is of all dragged lines.
                status = items.Count + " presets created. Press 'Save presets' to keep them.";
                return;
            }
            bool copy = source.tree != target.tree;
            List<Entry> moved = new List<Entry>();
            foreach (Entry e in items)
            {
                if (copy) moved.Add(Presets.CloneEntry(e));
                else
                {
                    // Each line is marked before removal, while its owner can still be found.
                    MarkEntry(e);
                    RemoveFromParent(source.tree.root, e);
                    moved.Add(e);
                }
            }
            List<Entry> list;
            int index;
            if (pos == DropPos.Inside)
            {
                list = target.entry.children;
                index = list.Count;
            }
            else
            {
                list = target.parent;
                // The target position is looked up after the removals, because removing moved
                // lines can shift it.
                index = list.IndexOf(target.entry) + (pos == DropPos.After ? 1 : 0);
            }
            list.InsertRange(Mathf.Clamp(index, 0, list.Count), moved);
            if (pos == DropPos.Inside) target.tree.expanded.Add(target.entry);
            MarkOwner(target);
            AfterDropMulti(moved, target.tree);
            status = (copy ? "Copied " : "Moved ") + moved.Count + " lines.";
        }

        void DrawMultiForm()
        {
            EntryTree tree = multiTree;
            List<Entry> items = new List<Entry>();
            CollectInOrder(tree.root, multi, items);
            // Selecting whole presets, or lines of built-in presets, locks delete and move.
            bool hasPresets = tree.isPresets && items.Exists(x => tree.root.Contains(x));
            bool hasBundled = AnyInBundled(items);
            bool locked = hasPresets || hasBundled;
            GUI.Label(Ui.FormHeading, multi.Count + " LINES SELECTED", headingStyle);
            GUI.Label(Ui.MultiNote,
                "Ctrl+click adds or removes a line, Shift+click selects everything from the last clicked line, a plain click selects just one line.\n\n" +
                "Drag any selected line to move all of them: inside one list they are moved, from one list to the other (or onto a wheel in the Wheels list) they are copied.\n\n" +
                (hasBundled ? "Some of these lines belong to built-in presets. Those are read-only, so they can only be copied."
                    : hasPresets ? "Whole presets stay where they are. Delete a preset with the x on its own line." : ""),
                wrapStyle);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !locked;
            if (GUI.Button(Ui.MultiDelete, multiDeletePending ? "Click again to delete" : "Delete selected"))
            {
                if (!multiDeletePending)
                {
                    multiDeletePending = true;
                    int total = 0;
                    // Counts each line plus everything inside it. Two lines, one of them a group
                    // with 3 entries inside, give 1 + 0 + 1 + 3 = 5.
                    foreach (Entry e in items) total += 1 + CountAll(e);
                    status = "Click again to delete " + items.Count + " selected line(s) and everything inside them (" + total + " in all).";
                }
                else
                {
                    foreach (Entry e in items)
                    {
                        MarkEntry(e);
                        RemoveFromParent(tree.root, e);
                        tree.expanded.Remove(e);
                    }
                    status = "Deleted " + items.Count + " line(s).";
                    multi.Clear();
                    selected = null;
                    multiDeletePending = false;
                    showMove = false;
                    // The enabled state is restored before the early return.
                    GUI.enabled = wasEnabled;
                    return;
                }
            }
            if (GUI.Button(Ui.MoveButton, showMove ? "Hide the move list" : "Move selected to another group..."))
                showMove = !showMove;
            GUI.enabled = wasEnabled;
            if (GUI.Button(Ui.MultiClear, "Clear selection"))
            {
                multi.Clear();
                multiDeletePending = false;
                showMove = false;
                return;
            }
            if (showMove && !locked) DrawMovePanelMulti(items, tree);
        }

        void DrawMovePanelMulti(List<Entry> items, EntryTree tree)
        {
            List<Target> targets = new List<Target>();
            // The top level is offered only for wheel entries; presets have no top level for
            // lines.
            if (!tree.isPresets) targets.Add(new Target { title = "Top level", list = tree.root });
            CollectTargetsMulti(tree.root, "", new HashSet<Entry>(items), targets);
            float width = Ui.MovePanel.width - Ui.ScrollbarW;
            moveScroll = GUI.BeginScrollView(Ui.MovePanel, moveScroll, new Rect(0f, 0f, width, Mathf.Max(Ui.MovePanel.height, targets.Count * 30f)), false, true);
            if (targets.Count == 0)
                GUI.Label(new Rect(0f, 0f, width, 40f), "There is no group to move these lines to.", wrapStyle);
            Target chosen = null;
            for (int i = 0; i < targets.Count; i++)
                if (GUI.Button(new Rect(0f, i * 30f, width, 28f), targets[i].title)) chosen = targets[i];
            GUI.EndScrollView();
            // The move happens after the scroll view is closed.
            if (chosen == null) return;
            foreach (Entry e in items)
            {
                MarkEntry(e);
                RemoveFromParent(tree.root, e);
            }
            chosen.list.AddRange(items);
            if (chosen.group != null) tree.expanded.Add(chosen.group);
            // Marks the owner at the new place; the old place was marked before removal.
            foreach (Entry e in items) MarkByStructure(e);
            showMove = false;
            status = "Moved " + items.Count + " lines to: " + Short(chosen.title, 30);
        }

        void CollectTargetsMulti(List<Entry> level, string prefix, HashSet<Entry> moving, List<Target> into)
        {
            foreach (Entry e in level)
            {
                // Only groups can receive lines. Groups being moved are skipped together with
                // everything inside them, and read-only groups too.
                if (!e.IsGroup() || moving.Contains(e)) continue;
                Preset p = OwnerPreset(e);
                if (p != null && p.bundled) continue;
                string title = prefix + NameOf(e);
                into.Add(new Target { title = title, list = e.children, group = e });
                CollectTargetsMulti(e.children, title + "  >  ", moving, into);
            }
        }

        // One list with its rows: icon, name, delete button; rows can be clicked and dragged.
        void DrawTree(EntryTree t, Rect view)
        {
            Event ev = Event.current;
            float width = view.width - Ui.ScrollbarW;
            // The list background leaves the scrollbar's column free.
            if (ev.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(view.x, view.y, width, view.height), panelTex);
            if (t.scrollToSelected)
            {
                int i = t.rows.FindIndex(r => r.entry == selected);
                // Scrolls so the selected row sits 70 pixels below the top of the view.
                if (i >= 0) t.scroll.y = Mathf.Max(0f, Ui.RowFirstY + i * Ui.RowStep - 70f);
                t.scrollToSelected = false;
            }
            float contentHeight = Mathf.Max(view.height, Ui.RowFirstY + t.rows.Count * Ui.RowStep + 4f);
            t.scroll = GUI.BeginScrollView(view, t.scroll, new Rect(0f, 0f, width, contentHeight), false, true);
            Row toDelete = null;
            for (int i = 0; i < t.rows.Count; i++)
            {
                Row row = t.rows[i];
                Entry e = row.entry;
                bool editable = row.preset == null || !row.preset.bundled;
                // One control id per row; the ids match across events only because the rows are
                // visited in the same order each time.
                int id = GUIUtility.GetControlID(FocusType.Passive);
                float y = Ui.RowFirstY + i * Ui.RowStep;
                float indent = row.depth * Ui.Indent;
                float deleteX = width - Ui.RowDelW - Ui.RowRightGap;
                Rect rowRect = new Rect(0f, y, width, Ui.RowStep);
                Rect iconRect = new Rect(indent, y, Ui.RowH, Ui.RowH);
                float labelX = indent + Ui.RowH + Ui.RowTextGap;
                Rect labelRect = new Rect(labelX, y, Mathf.Max(20f, deleteX - Ui.RowDelBodyGap - labelX), Ui.RowH);
                Rect deleteRect = new Rect(deleteX, y, Ui.RowDelW, Ui.RowH);
                // The hit area ends before the delete button, so clicking x does not start a drag
                // or select the row.
                Rect hitRect = new Rect(indent, y, labelRect.xMax - indent, Ui.RowH);
                if (GUI.enabled)
                {
                    switch (ev.GetTypeForControl(id))
                    {
                        case EventType.MouseDown:
                            // Press only makes the row hot. MouseUp decides between click and drop
                            // through releasedRow.
                            if (ev.button == 0 && hitRect.Contains(ev.mousePosition))
                            {
                                GUIUtility.hotControl = id;
                                dragStart = ev.mousePosition;
                                dragging = false;
                                dragEntry = null;
                                dragSource = null;
                                usedEvent = true;
                            }
                            break;
                        case EventType.MouseDrag:
                            if (GUIUtility.hotControl == id)
                            {
                                // A drag starts after 6 pixels of movement, so small jitter while
                                // clicking stays a click.
                                if (!dragging && (ev.mousePosition - dragStart).magnitude > 6f)
                                {
                                    dragging = true;
                                    dragEntry = e;
                                    dragSource = row;
                                    dragItems = BuildDragItems(e, row);
                                }
                                usedEvent = true;
                            }
                            break;
                        case EventType.MouseUp:
                            if (GUIUtility.hotControl == id)
                            {
                                GUIUtility.hotControl = 0;
                                releasedRow = row;
                                usedEvent = true;
                            }
                            break;
                    }
                }
                DropPos zone = DropPos.None;
                if (rowRect.Contains(ev.mousePosition)) t.overAnyRow = true;
                // Drop zones are worked out only on drag, release and repaint events, the ones
                // where the pointer position matters.
                if (dragging && (ev.type == EventType.MouseDrag || ev.type == EventType.MouseUp || ev.type == EventType.Repaint))
                    zone = ZoneFor(rowRect, ev.mousePosition, row);
                if (zone != DropPos.None)
                {
                    evDropRow = row;
                    evDropPos = zone;
                }
                if (ev.type == EventType.Repaint)
                {
                    bool isSelected = e == selected || multi.Contains(e);
                    bool isTop = t.isPresets && row.depth == 0;
                    GUIStyle style = e.IsGroup() ? (isSelected ? rowGroupSelStyle : rowGroupStyle) : (isSelected ? rowSelStyle : rowStyle);
                    // The label shows "* " for an unsaved preset, an open or closed marker for
                    // groups, then the child count or the linked mod shortcut.
                    string label = (isTop && row.preset != null && row.preset.unsaved ? "* " : "")
                        + (e.IsGroup() ? (t.expanded.Contains(e) || Searching(t) ? "[-]  " : "[+]  ") : "")
                        + NameOf(e)
                        + (e.IsGroup() ? "   (" + e.children.Count + ")" : e.link != null ? "   (" + ModShortcuts.DisplayFor(e) + ")" : "");
                    bool modMissing = isTop && row.preset != null && Presets.HasMod(row.preset) && !Presets.ModsActive(row.preset.mod);
                    Color oldColor = GUI.color;
                    // Lines being dragged are faded; presets whose mod is not loaded are faded
                    // less.
                    if (dragging && IsBeingDragged(e)) GUI.color = new Color(1f, 1f, 1f, 0.45f);
                    else if (modMissing) GUI.color = new Color(1f, 1f, 1f, 0.55f);
                    DrawIcon(iconRect, e.icon);
                    bool hover = !dragging && GUI.enabled && hitRect.Contains(ev.mousePosition);
                    style.Draw(labelRect, new GUIContent(label), hover, GUIUtility.hotControl == id, false, false);
                    GUI.color = oldColor;
                    if (zone == DropPos.Before)
                        GUI.DrawTexture(new Rect(rowRect.x, rowRect.y - 2f, rowRect.width, 3f), accentTex);
                    else if (zone == DropPos.After)
                        GUI.DrawTexture(new Rect(rowRect.x, rowRect.yMax - 1f, rowRect.width, 3f), accentTex);
                    else if (zone == DropPos.Inside)
                    {
                        GUI.DrawTexture(new Rect(rowRect.x, rowRect.y, rowRect.width, 2f), accentTex);
                        GUI.DrawTexture(new Rect(rowRect.x, rowRect.yMax - 2f, rowRect.width, 2f), accentTex);
                        GUI.DrawTexture(new Rect(rowRect.x, rowRect.y, 2f, rowRect.height), accentTex);
                        GUI.DrawTexture(new Rect(rowRect.xMax - 2f, rowRect.y, 2f, rowRect.height), accentTex);
                    }
                }
                // Read-only rows get no delete button. The delete runs after the loop, so the rows
                // list is not changed while being walked.
                if (editable && GUI.Button(deleteRect, t.pendingDelete == e ? "?" : "x")) toDelete = row;
            }
            GUI.EndScrollView();
            Vector2 mouse = ev.mousePosition;
            if (dragging && ev.type == EventType.MouseDrag && view.Contains(mouse))
            {
                // While dragging, the list scrolls by 18 pixels per drag event when the pointer is
                // within 28 pixels of its top or bottom.
                if (mouse.y < view.y + 28f) t.scroll.y = Mathf.Max(0f, t.scroll.y - 18f);
                else if (mouse.y > view.yMax - 28f) t.scroll.y += 18f;
            }
            if (toDelete != null) DeleteRow(toDelete);
        }

        // Handles the release of a row: a drop when dragging, a click otherwise.
        void ResolveRelease(Vector2 mouse)
        {
            if (releasedRow == null) return;
            Row source = releasedRow;
            if (dragging && dragEntry != null)
            {
                // Order of drop targets: a row's zone, then a wheel (only for preset drags in the
                // Wheels view), then the empty space below a list's rows.
                if (evDropRow != null) PerformDrop(dragEntry, source, evDropRow, evDropPos);
                else if (listView == 1 && evDropWheel != null && source.tree == presetsTree) DropOnWheel(dragEntry, evDropWheel);
                else
                {
                    // The empty areas leave out the scrollbar column.
                    Rect entriesArea = new Rect(Ui.ListView.x, Ui.ListView.y, Ui.ListView.width - Ui.ScrollbarW, Ui.ListView.height);
                    Rect presetsArea = new Rect(Ui.PresetTree.x, Ui.PresetTree.y, Ui.PresetTree.width - Ui.ScrollbarW, Ui.PresetTree.height);
                    if (listView == 0 && !entriesTree.overAnyRow && entriesArea.Contains(mouse))
                        DropOnEmptyArea(dragEntry, source, entriesTree);
                    else if (!presetsTree.overAnyRow && presetsArea.Contains(mouse))
                        DropOnEmptyArea(dragEntry, source, presetsTree);
                }
            }
            else if (!dragging)
            {
                Event ev = Event.current;
                // Without a drag, the release is a click with the held modifiers.
                ClickRow(source, ev.control || ev.command, ev.shift);
            }
            // Drag state is cleared after any release.
            dragging = false;
            dragEntry = null;
            dragSource = null;
            dragItems = new List<Entry>();
        }

        void DrawEntries()
        {
            if (GUI.Button(Ui.TabEntries, "Entries", listView == 0 ? btnSelStyle : skin.button)) SwitchList(0);
            if (GUI.Button(Ui.TabWheels, "Wheels", listView == 1 ? btnSelStyle : skin.button)) SwitchList(1);
            if (listView == 1)
            {
                DrawWheels();
                return;
            }
            GUI.Label(Ui.ListHeading, "Entries of '" + Short(WheelName(currentWheel), 14) + "'  -  new ones go " + AddWhere(), headingStyle);
            HelpIcon(Ui.ListHelp, "The entries of the wheel '" + WheelName(currentWheel) + "'. Use the 'Wheels' button to see all wheels and to pick another one.\n" +
                "Click a group to open or close it.\n" +
                "Drag an entry to reorder it. Drop it on the middle of a group to move it inside, on the top or bottom edge of a row to place it there, or on the empty space below the list to move it to the top level.\n" +
                "You can also drop presets from the Presets list here.\n" +
                "New entries are added inside the selected group, or right after the selected entry.\n" +
                "Ctrl+click selects several lines (Shift+click a whole range); dragging one of them moves or copies all of them.\n" +
                "The search box filters the list by name.");
            TextBox(TextTarget.EntrySearch, entrySearch ?? "", Ui.ListSearch, "Search entries...");
            DrawTree(entriesTree, Ui.ListView);
            // Explains an empty list: either nothing matches the search or the wheel has no
            // entries.
            if (entriesTree.rows.Count == 0)
            {
                string text = !string.IsNullOrWhiteSpace(entrySearch)
                    ? "No entry matches the search."
                    : "This wheel has no entries yet. Press '+ Add shortcut' or '+ Add group', or drag a preset here.";
                GUI.Label(new Rect(Ui.ListView.x + 8f, Ui.ListView.y + 8f, Ui.ListView.width - Ui.ScrollbarW - 16f, 120f), text, wrapStyle);
            }
        }

        void DrawWheels()
        {
            GUI.Label(Ui.ListHeading, "Wheels  -  your radial menus", headingStyle);
            HelpIcon(Ui.ListHelp, "Every wheel is a radial menu with its own open key. Click a wheel to edit its name, icon and key on the right; its entries are then shown under the 'Entries' button.\n" +
                "Each wheel is stored in its own file in config\\RadialHub (the main wheel in entries.json). Nothing is written until you press Save.\n" +
                "The main wheel (the one opened with the OpenKey of the config) cannot be renamed or deleted, and it always stays first.\n" +
                "Drag a wheel up or down to change its position (clear the search box first).\n" +
                "Drag a preset from the Presets list onto a wheel to add it to that wheel.\n" +
                "Use '+ Add wheel' to create a new one.");
            TextBox(TextTarget.WheelSearch, wheelSearch ?? "", Ui.ListSearch, "Search wheels...");
            DrawWheelList(Ui.ListView);
        }

        void DrawWheelList(Rect view)
        {
            Event ev = Event.current;
            float width = view.width - Ui.ScrollbarW;
            Vector2 mouse = ev.mousePosition;
            bool overView = view.Contains(mouse);
            if (ev.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(view.x, view.y, width, view.height), panelTex);
            string q = (wheelSearch ?? "").Trim().ToLowerInvariant();
            bool filtered = q.Length > 0;
            // A search shows only matching wheels and, through movable below, turns off
            // reordering.
            List<EditWheel> shown = wheels.FindAll(w => !filtered || WheelName(w).ToLowerInvariant().Contains(q));
            if (scrollToWheel)
            {
                int i = shown.IndexOf(currentWheel);
                if (i >= 0) wheelScroll.y = Mathf.Max(0f, Ui.RowFirstY + i * Ui.RowStep - 70f);
                scrollToWheel = false;
            }
            float contentHeight = Mathf.Max(view.height, Ui.RowFirstY + shown.Count * Ui.RowStep + 4f);
            wheelScroll = GUI.BeginScrollView(view, wheelScroll, new Rect(0f, 0f, width, contentHeight), false, true);
            int insertAt = -1;
            if (wheelDragging && overView)
                insertAt = Mathf.Clamp(Mathf.RoundToInt((ev.mousePosition.y - Ui.RowFirstY) / Ui.RowStep), 1, wheels.Count);
            bool presetDrag = dragging && dragSource != null && dragSource.tree != null && dragSource.tree.isPresets;
            EditWheel clicked = null;
            EditWheel toDelete = null;
            EditWheel moved = null;
            int movedTo = -1;
            for (int i = 0; i < shown.Count; i++)
            {
                EditWheel w = shown[i];
                int id = GUIUtility.GetControlID(FocusType.Passive);
                float y = Ui.RowFirstY + i * Ui.RowStep;
                float deleteX = width - Ui.RowDelW - Ui.RowRightGap;
                Rect rowRect = new Rect(0f, y, width, Ui.RowStep);
                Rect iconRect = new Rect(0f, y, Ui.RowH, Ui.RowH);
                float labelX = 37f;
                Rect labelRect = new Rect(labelX, y, Mathf.Max(20f, deleteX - Ui.RowDelBodyGap - labelX), Ui.RowH);
                Rect deleteRect = new Rect(deleteX, y, Ui.RowDelW, Ui.RowH);
                Rect hitRect = new Rect(0f, y, labelRect.xMax, Ui.RowH);
                // The main wheel and any filtered list are not movable, because a filtered index
                // would not match the wheels list.
                bool movable = !filtered && !w.data.isMain;
                if (GUI.enabled)
                {
                    switch (ev.GetTypeForControl(id))
                    {
                        case EventType.MouseDown:
                            if (ev.button == 0 && hitRect.Contains(ev.mousePosition))
                            {
                                GUIUtility.hotControl = id;
                                wheelDragStart = ev.mousePosition;
                                wheelDragging = false;
                                wheelDragFrom = null;
                                usedEvent = true;
                            }
                            break;
                        case EventType.MouseDrag:
                            if (GUIUtility.hotControl == id)
                            {
                                if (!wheelDragging && movable && (ev.mousePosition - wheelDragStart).magnitude > 6f)
                                {
                                    wheelDragging = true;
                                    wheelDragFrom = w;
                                }
                                usedEvent = true;
                            }
                            break;
                        case EventType.MouseUp:
                            if (GUIUtility.hotControl == id)
                            {
                                GUIUtility.hotControl = 0;
                                usedEvent = true;
                                if (wheelDragging)
                                {
                                    // Release after a drag moves the wheel; release without one
                                    // selects it.
                                    moved = wheelDragFrom;
                                    movedTo = insertAt;
                                }
                                else clicked = w;
                                wheelDragging = false;
                                wheelDragFrom = null;
                            }
                            break;
                    }
                }
                // A preset drag from the Presets list marks the wheel row under the pointer as its
                // target.
                if (presetDrag && rowRect.Contains(ev.mousePosition)
                    && (ev.type == EventType.MouseDrag || ev.type == EventType.MouseUp || ev.type == EventType.Repaint))
                    evDropWheel = w;
                if (ev.type == EventType.Repaint)
                {
                    bool isCurrent = w == currentWheel;
                    string key = string.IsNullOrWhiteSpace(w.node.keys) ? "no key" : w.node.keys;
                    string label = WheelName(w) + "   (" + key + ")";
                    GUIStyle style = isCurrent ? rowSelStyle : rowStyle;
                    Color oldColor = GUI.color;
                    if (wheelDragging && w == wheelDragFrom) GUI.color = new Color(1f, 1f, 1f, 0.45f);
                    DrawWheelIcon(iconRect, w.node.icon);
                    bool hover = !wheelDragging && !dragging && GUI.enabled && hitRect.Contains(ev.mousePosition);
                    style.Draw(labelRect, new GUIContent(label), hover, GUIUtility.hotControl == id, false, false);
                    GUI.color = oldColor;
                    if (evDropWheel == w)
                    {
                        GUI.DrawTexture(new Rect(rowRect.x, rowRect.y, rowRect.width, 2f), accentTex);
                        GUI.DrawTexture(new Rect(rowRect.x, rowRect.yMax - 2f, rowRect.width, 2f), accentTex);
                        GUI.DrawTexture(new Rect(rowRect.x, rowRect.y, 2f, rowRect.height), accentTex);
                        GUI.DrawTexture(new Rect(rowRect.xMax - 2f, rowRect.y, 2f, rowRect.height), accentTex);
                    }
                }
                // The main wheel has no delete button.
                if (!w.data.isMain && GUI.Button(deleteRect, pendingDeleteWheel == w ? "?" : "x")) toDelete = w;
            }
            if (ev.type == EventType.Repaint && wheelDragging && insertAt >= 1)
                GUI.DrawTexture(new Rect(0f, Ui.RowFirstY + insertAt * Ui.RowStep - 2f, width, 3f), accentTex);
            GUI.EndScrollView();
            if ((wheelDragging || presetDrag) && ev.type == EventType.MouseDrag && view.Contains(mouse))
            {
                if (mouse.y < view.y + 28f) wheelScroll.y = Mathf.Max(0f, wheelScroll.y - 18f);
                else if (mouse.y > view.yMax - 28f) wheelScroll.y += 18f;
            }
            // Move, select and delete run after the scroll view ends, so the list is not changed
            // while it is drawn.
            if (moved != null && movedTo >= 1) MoveWheel(moved, movedTo);
            if (clicked != null) SelectWheel(clicked);
            if (toDelete != null) DeleteWheel(toDelete);
            if (shown.Count == 0)
                GUI.Label(new Rect(view.x + 8f, view.y + 8f, view.width - Ui.ScrollbarW - 16f, 60f), "No wheel matches the search.", wrapStyle);
        }

        // The main wheel stays first, so a wheel is never moved before index 1.
        void MoveWheel(EditWheel w, int insertAt)
        {
            int from = wheels.IndexOf(w);
            if (from < 1) return;
            // Dropping a wheel on its own slot or just below it changes nothing. Example: with
            // [Main, A, B, C], moving A (index 1) to 3 removes A, lowers 3 to 2, and gives [Main,
            // B, A, C].
            if (insertAt == from || insertAt == from + 1) return;
            wheels.RemoveAt(from);
            if (insertAt > from) insertAt--;
            wheels.Insert(Mathf.Clamp(insertAt, 1, wheels.Count), w);
            dirty = true;
            status = "Moved the wheel '" + Short(WheelName(w), 18) + "'. Press Save to keep the new order.";
        }

        void DropOnWheel(Entry moving, EditWheel target)
        {
            List<Entry> items = dragItems.Count <= 1 ? new List<Entry> { moving } : new List<Entry>(dragItems);
            // Every dragged line is cloned onto the end of that wheel; the shown wheel does not
            // change.
            foreach (Entry e in items) target.data.entries.Add(Presets.CloneEntry(e));
            dirty = true;
            status = "Added " + (items.Count == 1 ? "'" + Short(NameOf(moving), 18) + "'" : items.Count + " lines") + " to the wheel '" + Short(WheelName(target), 18) + "'.";
        }

        static void DrawWheelIcon(Rect r, string id)
        {
            GUI.Box(r, GUIContent.none);
            Sprite sprite = string.IsNullOrEmpty(id) ? null : RadialMenu.Instance.LoadIcon(id);
            // Without an icon, or when loading fails, the default editor icon is drawn.
            if (sprite == null) sprite = NativeRadial.DefaultEditorIcon();
            if (sprite != null) DrawSprite(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), sprite);
        }

        void DrawPresets()
        {
            Event ev = Event.current;
            GUI.Label(Ui.PresetHeading, "Presets", headingStyle);
            HelpIcon(Ui.PresetHelp, "Ready-made groups for popular mods. They are listed alphabetically; click one to see what is inside.\n" +
                "Drag a preset onto the Entries list to add a copy of it there (drop it on a group to put it inside).\n" +
                "To make your own preset: drag a group from the Entries list onto this list, or press '+ New preset'. Your presets can be edited here like the entries, and are stored in config\\RadialHub\\presets after 'Save presets'. Built-in presets (resources\\presets next to RadialHub.dll) are read-only.\n" +
                "All: every preset.   Unsaved: new or changed presets.   Active mods: presets for mods that are installed.");
            // The filter buttons only change presetView; BuildRows applies it on the next pass.
            if (GUI.Button(Ui.ViewAll, "All", presetView == 0 ? btnSelStyle : skin.button)) presetView = 0;
            if (GUI.Button(Ui.ViewUnsaved, "Unsaved", presetView == 1 ? btnSelStyle : skin.button)) presetView = 1;
            if (GUI.Button(Ui.ViewActive, "Active mods", presetView == 2 ? btnSelStyle : skin.button)) presetView = 2;
            TextBox(TextTarget.PresetSearch, presetSearch ?? "", Ui.PresetSearch, "Search presets...");
            DrawTree(presetsTree, Ui.PresetTree);
            if (presetsTree.rows.Count == 0)
            {
                string text = presetView == 1 ? "No unsaved presets."
                    : presetView == 2 ? "No presets for the mods you have installed."
                    : !string.IsNullOrWhiteSpace(presetSearch) ? "No preset matches the search."
                    : "No presets yet. Put preset files in resources\\presets (next to RadialHub.dll), press '+ New preset', or drag a group from the Entries list onto this list.";
                GUI.Label(new Rect(Ui.PresetTree.x + 8f, Ui.PresetTree.y + 8f, Ui.PresetTree.width - Ui.ScrollbarW - 16f, 120f), text, wrapStyle);
            }
            // A group dragged from the entries onto the presets list becomes a new preset.
            if (ev.type == EventType.Repaint && dragging && dragEntry != null && dragEntry.IsGroup() && dragSource != null && dragSource.tree != presetsTree
                && Ui.PresetTree.Contains(ev.mousePosition)
                && (evDropPos == DropPos.NewPreset || (evDropRow == null && !presetsTree.overAnyRow)))
            {
                Rect r = Ui.PresetTree;
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), accentTex);
                GUI.DrawTexture(new Rect(r.x, r.yMax - 2f, r.width, 2f), accentTex);
                GUI.DrawTexture(new Rect(r.x, r.y, 2f, r.height), accentTex);
                GUI.DrawTexture(new Rect(r.xMax - 2f, r.y, 2f, r.height), accentTex);
            }
        }

        // Puts a preset node in the list and selects it.
        void AddPresetNode(Preset preset)
        {
            presets.Add(preset);
            Entry node = NodeFor(preset);
            presetsTree.root.Add(node);
            // Clears the search and leaves the Active mods filter, so the new node is sure to
            // show.
            presetSearch = "";
            if (presetView == 2) presetView = 0;
            selected = node;
            selectedTree = presetsTree;
            presetsTree.scrollToSelected = true;
            focus = TextTarget.None;
        }

        void CreatePresetFrom(Entry group)
        {
            // The presets list is passed along with the group to Presets.FromGroup.
            Preset p = Presets.FromGroup(group, presets);
            AddPresetNode(p);
            status = "Preset '" + Short(p.name, 20) + "' created. Press 'Save presets' to keep it.";
        }

        // Bottom-bar button that creates an empty preset (a group called "New preset") and selects it.
        // It is saved like every other preset, with the save button.
        void CreateEmptyPreset()
        {
            Preset p = Presets.FromGroup(new Entry { label = "New preset", icon = "", children = new List<Entry>() }, presets);
            AddPresetNode(p);
            status = "Empty preset created. Add entries to it, then press 'Save presets'.";
        }

        void DeletePresetNode(Entry node)
        {
            Preset p = TopPresetOf(node);
            // Built-in presets are refused.
            if (p == null || p.bundled)
            {
                status = "Built-in presets cannot be deleted.";
                return;
            }
            // A preset never written to disk (empty path) goes on the first click; a saved one
            // needs a second click.
            if (!string.IsNullOrEmpty(p.path) && presetsTree.pendingDelete != node)
            {
                presetsTree.pendingDelete = node;
                status = "Click again to delete the preset '" + Short(NameOf(node), 18) + "' from disk.";
                return;
            }
            try
            {
                Presets.Delete(p);
            }
            catch (Exception ex)
            {
                // When deleting fails, the preset stays in the list.
                status = "Could not delete the preset: " + ex.Message;
                return;
            }
            if (ContainsEntry(node, selected)) selected = null;
            presets.Remove(p);
            presetsTree.root.Remove(node);
            presetOfTop.Remove(node);
            presetsTree.expanded.Remove(node);
            presetsTree.pendingDelete = null;
            status = "Preset '" + Short(p.name, 20) + "' removed.";
        }

        /// <summary>
        /// Compares names without regard to case, skipping except. "Tools" with "Tools" and "Tools
        /// (2)" taken gives "Tools (3)".
        /// </summary>
        string UniquePresetName(string name, Preset except)
        {
            string result = name;
            int n = 2;
            while (presets.Exists(p => p != except && string.Equals(p.name, result, StringComparison.OrdinalIgnoreCase)))
            {
                result = name + " (" + n + ")";
                n++;
            }
            return result;
        }

        // Writes new and changed presets; a renamed preset's old file is deleted.
        void SavePresets()
        {
            int saved = 0;
            string error = null;
            foreach (Entry node in presetsTree.root)
            {
                Preset p = TopPresetOf(node);
                // Only your own unsaved presets are written.
                if (p == null || !p.unsaved || p.bundled) continue;
                string oldPath = p.path;
                // The node's label is made into a safe file name that no other preset uses.
                p.name = UniquePresetName(Presets.SafeFileName(node.label), p);
                p.icon = node.icon ?? "";
                // The node shows the name actually used.
                node.label = p.name;
                ModShortcuts.RefreshFallbacks(p.entries);
                string message;
                // Presets that fail are skipped; the others are still written and the last error
                // is shown.
                if (Presets.Save(p, out message))
                {
                    saved++;
                    // After a rename the old file is deleted, but only once the new one was saved.
                    if (!string.IsNullOrEmpty(oldPath) && !string.Equals(oldPath, p.path, StringComparison.OrdinalIgnoreCase) && File.Exists(oldPath))
                        File.Delete(oldPath);
                }
                else error = message;
            }
            presetsTree.pendingDelete = null;
            status = error != null ? "Could not save a preset: " + error : "Saved " + saved + " preset(s) to config\\RadialHub\\presets.";
        }

        // Mode 0 lists the installed mods (to pick a preset's mod id), mode 1 also their shortcut settings.
        void OpenLink(int mode, Entry entry, Preset preset)
        {
            linkMode = mode;
            linkEntry = entry;
            linkPreset = preset;
            linkSearch = "";
            linkScroll = Vector2.zero;
            focus = TextTarget.None;
            capturing = false;
            linkFilter.Clear();
            linkTab = 0;
            if (mode == 1)
            {
                linkShortcuts = ModShortcuts.ReadAll();
                // The filter starts with the entry's linked mod, or else the mod ids of the preset
                // that holds it.
                if (entry != null && entry.link != null && !string.IsNullOrEmpty(entry.link.mod))
                    linkFilter.Add(entry.link.mod);
                else
                {
                    Preset owner = entry == null ? null : OwnerPreset(entry);
                    if (owner != null) linkFilter.AddRange(Presets.ModIdList(owner.mod));
                }
                // With a filter, the window opens directly on its shortcuts.
                if (linkFilter.Count > 0) linkTab = 1;
            }
            else linkShortcuts = new List<ModShortcut>();
            float s = UiScale();
            float w = Screen.width / s, h = Screen.height / s;
            float width = Mathf.Min(760f, w - 40f);
            float height = Mathf.Min(560f, h - 40f);
            // Centred in unscaled units and shifted 20 pixels, so it does not cover the editor
            // exactly.
            linkRect = new Rect((w - width) / 2f + 20f, (h - height) / 2f + 20f, width, height);
            linkOpen = true;
        }

        static string ModNameOf(string id)
        {
            // Linear lookup among the loaded mods; an unknown id is returned as it is.
            foreach (KeyValuePair<string, string> mod in Presets.LoadedMods())
                if (mod.Key == id) return mod.Value;
            return id;
        }

        void ApplyLink(Entry e, ModShortcut s)
        {
            if (e == null) return;
            e.link = new EntryLink { mod = s.modId, section = s.section, key = s.key };
            // The keys are copied as a fallback, except for mouse shortcuts.
            if (s.keys.Count > 0 && !s.isMouse) e.keys = ModShortcuts.Join(s.keys);
            // Only an empty or default name is replaced by the setting's key name.
            if (string.IsNullOrWhiteSpace(e.label) || e.label == "New shortcut") e.label = s.key;
            Preset owner = OwnerPreset(e);
            // A preset of your own without a mod id takes the linked mod's id.
            if (owner != null && !owner.bundled && string.IsNullOrWhiteSpace(owner.mod))
            {
                owner.mod = s.modId;
                owner.unsaved = true;
            }
            MarkEntry(e);
            status = "Linked '" + Short(NameOf(e), 18) + "' to " + Short(s.modName, 20) + " > " + Short(s.key, 24) + ".";
        }

        void DrawLink(int id)
        {
            DrawHeader(linkMode == 0 ? "Installed mods" : "Link to a mod shortcut", linkRect.width);
            GUILayout.BeginHorizontal();
            // The link window uses automatic layout, unlike the main window.
            if (linkMode == 1) linkTab = GUILayout.Toolbar(linkTab, new string[] { "Mods", "Shortcuts" }, GUILayout.Width(260f));
            else GUILayout.Label("Click a mod to use its id.", GUILayout.Width(260f));
            GUILayout.Space(10f);
            GUILayout.Label("Search:", GUILayout.Width(60f));
            TextBox(TextTarget.LinkSearch, linkSearch ?? "", GUILayout.Width(220f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(90f)))
            {
                linkOpen = false;
                focus = TextTarget.None;
            }
            GUILayout.EndHorizontal();

            string q = (linkSearch ?? "").Trim().ToLowerInvariant();
            bool showShortcuts = linkMode == 1 && linkTab == 1;
            if (showShortcuts)
            {
                GUILayout.BeginHorizontal();
                string mods = linkFilter.Count == 0 ? "all installed mods" : string.Join(", ", linkFilter.ConvertAll<string>(ModNameOf).ToArray());
                GUILayout.Label("Shortcut settings of: " + mods, wrapStyle, GUILayout.ExpandWidth(true));
                if (linkFilter.Count > 0 && GUILayout.Button("Show all mods", GUILayout.Width(150f))) linkFilter.Clear();
                GUILayout.EndHorizontal();
            }
            linkScroll = GUILayout.BeginScrollView(linkScroll, false, true, GUILayout.ExpandHeight(true));
            string pickedMod = null;
            ModShortcut pickedShortcut = null;
            int count = 0;
            if (!showShortcuts)
            {
                foreach (KeyValuePair<string, string> mod in Presets.LoadedMods())
                {
                    // Search covers both the mod name and its id.
                    if (q.Length > 0 && !(mod.Value + " " + mod.Key).ToLowerInvariant().Contains(q)) continue;
                    count++;
                    if (GUILayout.Button(mod.Value + "  (" + mod.Key + ")", rowStyle, GUILayout.Height(30f))) pickedMod = mod.Key;
                }
                if (count == 0) GUILayout.Label("No installed mod matches.", wrapStyle);
            }
            else
            {
                foreach (ModShortcut s in linkShortcuts)
                {
                    if (linkFilter.Count > 0 && !linkFilter.Contains(s.modId)) continue;
                    if (q.Length > 0 && !(s.modName + " " + s.section + " " + s.key + " " + s.description).ToLowerInvariant().Contains(q)) continue;
                    count++;
                    string label = (linkFilter.Count == 1 ? "" : s.modName + " > ") + s.key + "  (" + Short(s.Action, 70) + ")   [" + s.Current + "]"
                        + (s.isMouse ? "   mouse button: not supported yet" : "");
                    bool wasEnabled = GUI.enabled;
                    // Mouse-button shortcuts are listed but cannot be picked.
                    GUI.enabled = wasEnabled && !s.isMouse;
                    if (GUILayout.Button(label, rowStyle, GUILayout.Height(30f))) pickedShortcut = s;
                    GUI.enabled = wasEnabled;
                }
                if (count == 0)
                    GUILayout.Label("No key settings found" + (linkFilter.Count > 0 ? " for this mod" : "") + ". Some mods keep their keys in their own files instead of a BepInEx config; for those, type the keys with 'Record keys'.", wrapStyle);
            }
            GUILayout.EndScrollView();
            GUILayout.Label(count + (showShortcuts ? " key setting(s). Click one to link the entry to it." : " mod(s). " + (linkMode == 1 ? "Click a mod to see its shortcuts." : "")), wrapStyle);
            if (pickedMod != null)
            {
                if (linkMode == 0 && linkPreset != null)
                {
                    // Mode 0 appends the picked id to the preset's ;-separated list, without
                    // duplicates.
                    List<string> ids = new List<string>(Presets.ModIdList(linkPreset.mod));
                    if (!ids.Contains(pickedMod)) ids.Add(pickedMod);
                    linkPreset.mod = string.Join(";", ids.ToArray());
                    linkPreset.unsaved = true;
                    linkOpen = false;
                }
                else
                {
                    // In mode 1 a picked mod narrows the list to that mod's shortcuts.
                    linkFilter.Clear();
                    linkFilter.Add(pickedMod);
                    linkTab = 1;
                    linkSearch = "";
                    linkScroll = Vector2.zero;
                }
            }
            if (pickedShortcut != null)
            {
                ApplyLink(linkEntry, pickedShortcut);
                linkOpen = false;
            }
            GUI.DragWindow(new Rect(0f, 0f, 10000f, Ui.TitleH));
        }

        float CursorX(string text, int index)
        {
            // A 4000 pixel wide rect keeps text from wrapping, so positions are measured along one
            // line.
            Rect r = new Rect(0f, 0f, 4000f, 30f);
            return inputTextStyle.GetCursorPixelPosition(r, new GUIContent(text), Mathf.Clamp(index, 0, text.Length)).x;
        }

        int IndexAt(string text, float x)
        {
            Rect r = new Rect(0f, 0f, 4000f, 30f);
            return Mathf.Clamp(inputTextStyle.GetCursorStringIndex(r, new GUIContent(text), new Vector2(x, 10f)), 0, text.Length);
        }

        void TextBox(TextTarget kind, string text, params GUILayoutOption[] options)
        {
            // Takes its rect from automatic layout, for the picker and link windows.
            TextBox(kind, text, GUILayoutUtility.GetRect(new GUIContent(text ?? ""), GUI.skin.textField, options), null);
        }

        // A text field of its own: typing goes through Update and HandleTextKeys, so it does not
        // depend on Unity's keyboard focus.
        void TextBox(TextTarget kind, string text, Rect rect, string hint = null)
        {
            text = text ?? "";
            GUIStyle style = GUI.skin.textField;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event ev = Event.current;
            bool focused = focus == kind;
            // Only the focused field is scrolled; the others draw from their start.
            float offset = focused ? scrollX : 0f;
            if (GUI.enabled)
            {
                switch (ev.GetTypeForControl(id))
                {
                    case EventType.MouseDown:
                        if (ev.button == 0 && rect.Contains(ev.mousePosition))
                        {
                            // The click position is adjusted by the current scroll to find the
                            // character under the pointer.
                            int index = IndexAt(text, ev.mousePosition.x - rect.x + offset);
                            bool doubleClick = lastClickTarget == kind && Time.unscaledTime - lastClickTime < 0.35f;
                            lastClickTime = Time.unscaledTime;
                            lastClickTarget = kind;
                            SetFocus(kind, index);
                            // A second click in the same kind of field within 0.35 seconds selects
                            // all.
                            if (doubleClick)
                            {
                                anchor = 0;
                                caret = text.Length;
                            }
                            GUIUtility.hotControl = id;
                            ev.Use();
                        }
                        else if (ev.button == 0 && focus == kind && ev.type == EventType.MouseDown)
                            focus = TextTarget.None;
                        break;
                    case EventType.MouseDrag:
                        if (GUIUtility.hotControl == id)
                        {
                            // Dragging while pressed moves the caret and leaves the anchor, so it
                            // selects.
                            caret = IndexAt(text, ev.mousePosition.x - rect.x + scrollX);
                            ev.Use();
                        }
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl == id)
                        {
                            GUIUtility.hotControl = 0;
                            ev.Use();
                        }
                        break;
                }
            }
            // Everything below only draws.
            if (ev.type != EventType.Repaint) return;
            bool hover = GUI.enabled && rect.Contains(ev.mousePosition);
            style.Draw(rect, GUIContent.none, hover, false, false, focused);
            if (focused)
            {
                ClampCaret(text);
                float caretX = CursorX(text, caret);
                float visible = Mathf.Max(10f, rect.width - 10f);
                // Keeps the caret in view. For a 200 pixel field (190 visible) with the caret at
                // 250 pixels and scroll 0, scroll becomes 60.
                if (caretX - scrollX > visible) scrollX = caretX - visible;
                // Moving left scrolls back to leave 4 pixels before the caret.
                if (caretX - scrollX < 0f) scrollX = Mathf.Max(0f, caretX - 4f);
                offset = scrollX;
            }
            // The group clips text that scrolls outside the field.
            GUI.BeginGroup(rect);
            Rect textRect = new Rect(-offset, 0f, 4000f, rect.height);
            if (focused && caret != anchor)
            {
                float from = CursorX(text, Mathf.Min(caret, anchor)) - offset;
                float to = CursorX(text, Mathf.Max(caret, anchor)) - offset;
                GUI.DrawTexture(new Rect(from, 3f, Mathf.Max(1f, to - from), rect.height - 6f), selectionTex);
            }
            inputTextStyle.Draw(textRect, new GUIContent(text), false, false, false, false);
            if (text.Length == 0 && !focused && !string.IsNullOrEmpty(hint))
            {
                Color oldColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.45f);
                inputTextStyle.Draw(textRect, new GUIContent(hint), false, false, false, false);
                GUI.color = oldColor;
            }
            // The caret shows for half a second and hides for half a second.
            if (focused && (int)(Time.unscaledTime * 2f) % 2 == 0)
                GUI.DrawTexture(new Rect(CursorX(text, caret) - offset, 4f, 1.5f, rect.height - 8f), caretTex);
            GUI.EndGroup();
        }

        void HelpIcon(Rect r, string tip)
        {
            if (Event.current.type != EventType.Repaint) return;
            // While another window is open, help icons do not react.
            bool hover = !pickerOpen && !linkOpen && r.Contains(Event.current.mousePosition);
            helpStyle.Draw(r, new GUIContent("?"), hover, false, false, false);
            if (hover) hoverTip = tip;
        }

        void DrawTooltip()
        {
            // No tooltip during a drag or while another window is open.
            if (Event.current.type != EventType.Repaint || dragging || pickerOpen || linkOpen || string.IsNullOrEmpty(hoverTip)) return;
            GUIContent content = new GUIContent(hoverTip);
            float height = tipBoxStyle.CalcHeight(content, 380f);
            Vector2 mouse = Event.current.mousePosition;
            // The 380 pixel box is kept inside the window horizontally.
            float x = Mathf.Max(4f, Mathf.Min(mouse.x + 16f, windowRect.width - 380f - 8f));
            float y = mouse.y + 22f;
            // With no room below the pointer, the box is placed above it, but never over the title
            // bar.
            if (y + height > windowRect.height - 8f) y = mouse.y - height - 8f;
            GUI.Label(new Rect(x, Mathf.Max(26f, y), 380f, height), content, tipBoxStyle);
        }

        void DrawDragLabel()
        {
            if (Event.current.type != EventType.Repaint) return;
            Vector2 mouse = Event.current.mousePosition;
            if (wheelDragging && wheelDragFrom != null)
            {
                GUI.Label(new Rect(mouse.x + 14f, mouse.y + 10f, 280f, RowH()), "Moving wheel:  " + Short(WheelName(wheelDragFrom), 24), tipBoxStyle);
                return;
            }
            if (!dragging || dragEntry == null) return;
            string prefix = listView == 1 && evDropWheel != null ? "Add to '" + Short(WheelName(evDropWheel), 14) + "':  " : "Moving:  ";
            GUI.Label(new Rect(mouse.x + 14f, mouse.y + 10f, 280f, RowH()),
                prefix + (dragItems.Count > 1 ? dragItems.Count + " lines" : Short(NameOf(dragEntry), 28)), tipBoxStyle);
        }

        // A group with entries needs a second click to be deleted.
        void DeleteRow(Row row)
        {
            EntryTree t = row.tree;
            Entry e = row.entry;
            // A top-level preset row deletes the preset file instead.
            if (t.isPresets && row.depth == 0)
            {
                DeletePresetNode(e);
                return;
            }
            // Empty groups and shortcuts are deleted on the first click.
            if (e.IsGroup() && e.children.Count > 0 && t.pendingDelete != e)
            {
                t.pendingDelete = e;
                status = "Click again to delete the group '" + Short(NameOf(e), 18) + "' and its " + CountAll(e) + " entries.";
                return;
            }
            // If the deleted line held the selection, the selection is cleared.
            if (ContainsEntry(e, selected)) selected = null;
            t.expanded.Remove(e);
            row.parent.RemoveAt(row.index);
            t.pendingDelete = null;
            MarkOwner(row);
        }

        // The right side of the window: the form of the selected wheel, entry, preset or lines.
        void DrawForm()
        {
            // The form follows the selection in this order: wheel node, multi-selection, nothing,
            // one line.
            EditWheel wheel = WheelOf(selected);
            if (wheel != null)
            {
                DrawWheelForm(wheel);
                return;
            }
            if (multi.Count > 1 && multiTree != null)
            {
                DrawMultiForm();
                return;
            }
            if (selected == null)
            {
                GUI.Label(new Rect(Ui.FormHeading.x, Ui.FormHeading.y, Ui.FormHeading.width, 60f), "Select an entry or a preset in a list, or add a new shortcut or group with the buttons at the bottom.", wrapStyle);
                return;
            }
            Entry e = selected;
            Row row = FindRow(e);
            // A built-in preset's lines show the form with every control disabled.
            bool readOnly = row != null && row.preset != null && row.preset.bundled;
            bool isPreset = row != null && row.tree.isPresets && row.depth == 0;
            Preset preset = isPreset ? row.preset : null;
            GUI.Label(Ui.FormHeading, (isPreset ? "PRESET" : e.IsGroup() ? "GROUP" : "SHORTCUT") + (readOnly ? "   (built-in preset: read-only)" : ""), headingStyle);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !readOnly;

            GUI.Label(Ui.NameLabel, "Name");
            HelpIcon(Ui.NameHelp, isPreset
                ? "The name of the preset. It is also the file name and the name of the group you get when you add the preset to the Entries list."
                : "The name shown in the middle of the wheel while you point at this tile.");
            TextBox(TextTarget.Name, e.label ?? "", Ui.NameBox, null);

            GUI.Label(Ui.IconLabel, "Icon");
            HelpIcon(Ui.IconHelp, "Pick an icon from your icons folder, the icons that come with the mod, or the game's items. 'Clear icon' removes it.");
            DrawIcon(Ui.IconPreview, e.icon);
            if (GUI.Button(Ui.ChooseIcon, "Choose icon...")) OpenPicker(e);
            if (GUI.Button(Ui.ClearIcon, "Clear icon"))
            {
                e.icon = "";
                MarkEntry(e);
            }

            if (isPreset)
            {
                // A preset's mod id field, plus the line that says whether the preset is saved and
                // whether the mod is installed.
                GUI.Label(Ui.KeysLabel, "Mod id");
                HelpIcon(Ui.KeysHelp, "The BepInEx id (GUID) of the mod this preset is for, for example  com.author.modname.\n" +
                    "The preset is listed under 'Active mods' only while that mod is installed. Several ids can be separated with ;\n" +
                    "'Pick installed mod...' lists the mods that are installed right now. (The ids are also in the BepInEx log: Loading [Name Version] (id).)");
                TextBox(TextTarget.ModId, preset.mod ?? "", Ui.KeysBox, null);
                if (GUI.Button(Ui.RecordKeys, "Pick installed mod...")) OpenLink(0, null, preset);
                string saved = preset.bundled ? "Built-in preset. " : preset.unsaved ? "Not saved yet. " : "Saved in your config. ";
                string mod = !Presets.HasMod(preset) ? "No mod id set." : Presets.ModsActive(preset.mod) ? "The mod is installed." : "The mod is not installed.";
                GUI.Label(Ui.KeysInfo, saved + mod, wrapStyle);
                GUI.Label(Ui.WhenLabel, "This preset contains " + e.children.Count + (e.children.Count == 1 ? " entry." : " entries."));
            }
            else if (e.IsGroup())
            {
                string info = "This group contains " + e.children.Count + (e.children.Count == 1 ? " entry." : " entries.");
                GUI.Label(Ui.GroupInfo, info);
                float infoWidth = skin.label.CalcSize(new GUIContent(info)).x;
                HelpIcon(new Rect(Ui.GroupInfo.x + infoWidth + 8f, Ui.GroupInfo.y - 2f, 20f, 20f),
                    "While a group is selected, new entries are added inside it.\nClick the group in the list to open or close it. Drag entries onto it to move them in, or out of it to move them back to another level.");
            }
            else
            {
                GUI.Label(Ui.KeysLabel, "Keys");
                HelpIcon(Ui.KeysHelp, "The keys pressed when this tile is chosen, for example   X   or   ctrl + F6.\nUse 'Record keys' and press the combination instead of typing it.");
                TextBox(TextTarget.Keys, e.keys ?? "", Ui.KeysBox, null);
                if (GUI.Button(Ui.RecordKeys, capturing ? "Press the keys...  (click to cancel)" : "Record keys"))
                {
                    capturing = !capturing;
                    focus = TextTarget.None;
                }
                List<KeyCode> parsed;
                string error;
                if (e.link != null)
                    GUI.Label(Ui.KeysInfo, ModShortcuts.LinkInfo(e), wrapStyle);
                else if (KeyParser.TryParse(e.keys, out parsed, out error))
                    GUI.Label(Ui.KeysInfo, "Keys understood: " + string.Join(" + ", parsed.ConvertAll(k => k.ToString()).ToArray()), wrapStyle);
                else
                    GUI.Label(Ui.KeysInfo, "These keys will not work yet: " + error, errorStyle);
                if (GUI.Button(Ui.LinkButton, e.link != null ? "Change link..." : "Link to mod shortcut...")) OpenLink(1, e, null);
                if (e.link != null && GUI.Button(Ui.Unlink, "Remove link"))
                {
                    e.link = null;
                    MarkEntry(e);
                }
                HelpIcon(Ui.LinkHelp, "Takes the key from another mod's settings, so it follows when you change that key there.\n" +
                    "The keys above stay as a fallback: they are used if the mod is not installed or the setting is gone, and they are refreshed whenever you save.\n" +
                    "Only mods that keep their keys in a normal BepInEx config are listed.");

                GUI.Label(Ui.WhenLabel, "When to send the keys");
                HelpIcon(Ui.WhenHelp, "Native wheel only.\n" +
                    "Default: follows the SendDuringCloseAnimation setting in the config.\n" +
                    "While closing: sent while the wheel is still fading out. Fast, but the game ignores gameplay keys such as sitting at that moment.\n" +
                    "After it closed: sent once the wheel is gone. Always works.");
                // A null early value maps to 0 (default), true to 1 and false to 2.
                int mode = !e.early.HasValue ? 0 : e.early.Value ? 1 : 2;
                int chosen = mode;
                if (GUI.Button(Ui.ModeDefault, "Default (see config)", mode == 0 ? btnSelStyle : skin.button)) chosen = 0;
                if (GUI.Button(Ui.ModeEarly, "While closing", mode == 1 ? btnSelStyle : skin.button)) chosen = 1;
                if (GUI.Button(Ui.ModeLate, "After it closed", mode == 2 ? btnSelStyle : skin.button)) chosen = 2;
                if (chosen != mode)
                {
                    e.early = chosen == 0 ? (bool?)null : chosen == 1;
                    MarkEntry(e);
                }
            }

            // Top-level presets have no move panel.
            if (row != null && !isPreset && GUI.Button(Ui.MoveButton, showMove ? "Hide the move list" : "Move to another group..."))
                showMove = !showMove;
            if (showMove && row != null && !isPreset) DrawMovePanel(row, e);
            GUI.enabled = wasEnabled;
        }

        static string CloseDescription(CloseMode mode)
        {
            switch (mode)
            {
                case CloseMode.ReleaseToUse:
                    return "hold the key to keep the wheel open; releasing it uses the tile under the cursor.";
                case CloseMode.HoldOpen:
                    return "stays open while the key is held. A click sends the shortcut without closing (hold it to keep it pressed). Releasing the key closes the wheel and uses the tile under the cursor.";
                default:
                    // Every mode other than the two above gets the toggle text.
                    return "tap the key to open; the wheel stays open until you pick a tile, press the key again or Esc.";
            }
        }

        void DrawWheelForm(EditWheel w)
        {
            Entry node = w.node;
            bool isMain = w.data.isMain;
            GUI.Label(Ui.FormHeading, isMain ? "MAIN WHEEL" : "WHEEL", headingStyle);

            GUI.Label(Ui.NameLabel, "Name");
            HelpIcon(Ui.NameHelp, isMain
                ? "The main wheel is always called Main and cannot be renamed. It is stored in entries.json."
                : "The name of the wheel. It is also the file name: config\\RadialHub\\<name>.json");
            bool wasEnabled = GUI.enabled;
            // The main wheel's name field is drawn disabled.
            GUI.enabled = wasEnabled && !isMain;
            TextBox(TextTarget.Name, node.label ?? "", Ui.NameBox, null);
            GUI.enabled = wasEnabled;

            GUI.Label(Ui.IconLabel, "Icon");
            HelpIcon(Ui.IconHelp, "The icon of this wheel: it is shown on the first tile of the wheel (the tile that opens this editor). 'Clear icon' brings back the default picture: resources\\icons\\main.png if that file exists, otherwise a gear.");
            DrawWheelIcon(Ui.IconPreview, node.icon);
            if (GUI.Button(Ui.ChooseIcon, "Choose icon...")) OpenPicker(node);
            if (GUI.Button(Ui.ClearIcon, "Clear icon"))
            {
                node.icon = "";
                // The node is in neither tree, so the wheels are marked dirty directly.
                dirty = true;
            }

            GUI.Label(Ui.KeysLabel, "Open key");
            HelpIcon(Ui.KeysHelp, (isMain
                ? "The key that opens the main wheel. It is the OpenKey setting of the config; saving here changes that setting.\n"
                : "The key that opens this wheel, for example   G   or   LeftAlt + G.\n")
                + "Use 'Record keys' and press the combination instead of typing it. If two wheels could open with the same keys, the one with more modifiers (Alt, Ctrl, Shift) wins.");
            TextBox(TextTarget.Keys, node.keys ?? "", Ui.KeysBox, null);
            if (GUI.Button(Ui.RecordKeys, capturing ? "Press the keys...  (click to cancel)" : "Record keys"))
            {
                capturing = !capturing;
                focus = TextTarget.None;
            }
            List<KeyCode> parsed;
            string error;
            string problem = KeyProblem(w);
            if (problem != null)
                GUI.Label(Ui.KeysInfo, problem, errorStyle);
            else if (string.IsNullOrWhiteSpace(node.keys))
                GUI.Label(Ui.KeysInfo, isMain ? "No key set: the main wheel cannot be opened." : "No open key yet: this wheel cannot be opened until you set one.", wrapStyle);
            else if (KeyParser.TryParse(node.keys, out parsed, out error))
                GUI.Label(Ui.KeysInfo, "Opens with: " + string.Join(" + ", parsed.ConvertAll(k => k.ToString()).ToArray()), wrapStyle);

            if (isMain)
            {
                GUI.Label(new Rect(Ui.WhenLabel.x, Ui.WhenLabel.y, 476f, 120f),
                    "The main wheel cannot be renamed or deleted. You can change its icon and its open key (saved to the OpenKey setting of the config).\n\n" +
                    "Its first page has " + Plugin.Slots.Value + " slots (the Slots setting of the config). Closing: " + CloseDescription(Plugin.WheelCloseMode.Value) + " (the CloseMode setting of the config).",
                    wrapStyle);
                return;
            }

            GUI.Label(Ui.WhenLabel, "First page");
            HelpIcon(Ui.WhenHelp, "Main wheel style: the first page works like the first page of the main wheel: it has as many slots as the Slots setting of the config (empty ones stay empty).\n" +
                "Group style: the first page works like a group: it shows only as many tiles as the wheel has entries.");
            // Switch marks the wheels dirty itself when the value changes.
            w.data.groupStyle = Switch(Ui.ModeDefault, "Main wheel style", Ui.ModeEarly, "Group style", w.data.groupStyle == true);

            GUI.Label(Ui.CloseLabel, "Closing");
            HelpIcon(Ui.CloseHelp, "How this wheel opens and closes.\n" +
                "As Main: uses the CloseMode setting of the config (the one of the main wheel).\n" +
                "Toggle: " + CloseDescription(CloseMode.Toggle) + "\n" +
                "Release: " + CloseDescription(CloseMode.ReleaseToUse) + "\n" +
                "Hold open: " + CloseDescription(CloseMode.HoldOpen));
            // Button index is the enum value plus one, with 0 for null (like the main wheel).
            int close = w.data.closeMode.HasValue ? (int)w.data.closeMode.Value + 1 : 0;
            int chosenClose = close;
            string[] labels = { "As Main", "Toggle", "Release", "Hold open" };
            Rect[] buttons = { Ui.Close0, Ui.Close1, Ui.Close2, Ui.Close3 };
            for (int i = 0; i < buttons.Length; i++)
                if (GUI.Button(buttons[i], labels[i], close == i ? btnSelStyle : skin.button)) chosenClose = i;
            if (chosenClose != close)
            {
                w.data.closeMode = chosenClose == 0 ? (CloseMode?)null : (CloseMode)(chosenClose - 1);
                dirty = true;
            }

            GUI.Label(Ui.LastUsedLabel, "Last used tile");
            HelpIcon(Ui.LastUsedHelp, "Show: the last slot of this wheel's first page shows the entry you used last from this wheel (native wheel only). Picking it does the same again. It is remembered until the game is closed.\n" +
                "The main wheel has no such switch here: its tile is the ShowLastUsedTile setting of the config.");
            w.data.showLastUsed = Switch(Ui.LastUsedHide, "Hide", Ui.LastUsedShow, "Show", w.data.showLastUsed);
            // The note describes the closing mode that applies, including the one taken from the
            // main wheel.
            CloseMode effective = Wheels.EffectiveClose(w.data);
            string note = (w.data.closeMode.HasValue ? "Closing: " : "Closing like the main wheel (" + effective + "): ") + CloseDescription(effective);
            GUI.Label(Ui.WheelNote, note, wrapStyle);
        }

        /// <summary>
        /// Two buttons for one switch of a wheel: the one for the current value is drawn selected. A
        /// click on the other marks the wheels changed. Returns the value after this event.
        /// </summary>
        bool Switch(Rect offRect, string offLabel, Rect onRect, string onLabel, bool value)
        {
            bool chosen = value;
            if (GUI.Button(offRect, offLabel, value ? skin.button : btnSelStyle)) chosen = false;
            if (GUI.Button(onRect, onLabel, value ? btnSelStyle : skin.button)) chosen = true;
            if (chosen != value) dirty = true;
            return chosen;
        }

        void DrawMovePanel(Row row, Entry moving)
        {
            EntryTree t = row.tree;
            List<Target> targets = new List<Target>();
            // The top level is offered only to wheel entries not already there.
            if (!t.isPresets && row.parent != t.root) targets.Add(new Target { title = "Top level", list = t.root });
            CollectTargets(t.root, "", moving, row.parent, targets);
            float width = Ui.MovePanel.width - Ui.ScrollbarW;
            moveScroll = GUI.BeginScrollView(Ui.MovePanel, moveScroll, new Rect(0f, 0f, width, Mathf.Max(Ui.MovePanel.height, targets.Count * 30f)), false, true);
            if (targets.Count == 0)
                GUI.Label(new Rect(0f, 0f, width, 40f), "There is no other group to move this entry to.", wrapStyle);
            Target chosen = null;
            for (int i = 0; i < targets.Count; i++)
                if (GUI.Button(new Rect(0f, i * 30f, width, 28f), targets[i].title)) chosen = targets[i];
            GUI.EndScrollView();
            if (chosen == null) return;
            // The old owner is marked through the row and the new one through where the entry sits
            // now.
            row.parent.Remove(moving);
            chosen.list.Add(moving);
            if (chosen.group != null) t.expanded.Add(chosen.group);
            MarkOwner(row);
            MarkByStructure(moving);
            showMove = false;
            status = "Moved '" + Short(NameOf(moving), 18) + "' to: " + Short(chosen.title, 30);
        }

        void CollectTargets(List<Entry> level, string prefix, Entry moving, List<Entry> current, List<Target> into)
        {
            foreach (Entry e in level)
            {
                // Skips the moving entry with its subtree and read-only groups; the current parent
                // is not offered but its subgroups are.
                if (!e.IsGroup() || e == moving) continue;
                Preset p = OwnerPreset(e);
                if (p != null && p.bundled) continue;
                string title = prefix + NameOf(e);
                if (e.children != current) into.Add(new Target { title = title, list = e.children, group = e });
                CollectTargets(e.children, title + "  >  ", moving, current, into);
            }
        }

        void DrawBottomBar()
        {
            bool wasEnabled = GUI.enabled;
            if (GUI.Button(Ui.NewPreset, "+ New preset")) CreateEmptyPreset();
            int unsaved = presets.FindAll(p => p.unsaved).Count;
            // Save presets is enabled only while a preset is unsaved; the count is shown on the
            // button.
            GUI.enabled = wasEnabled && unsaved > 0;
            if (GUI.Button(Ui.PresetSave, unsaved > 0 ? "Save presets (" + unsaved + ")" : "Save presets")) SavePresets();
            GUI.enabled = wasEnabled;
            if (listView == 1)
            {
                if (GUI.Button(Ui.AddWheel, "+ Add wheel")) AddWheel();
            }
            else
            {
                // Add buttons are disabled while a read-only line is selected.
                GUI.enabled = wasEnabled && !IsReadOnlyEntry(selected);
                if (GUI.Button(Ui.AddShortcut, "+ Add shortcut"))
                    AddEntry(new Entry { label = "New shortcut", icon = "", keys = "" });
                if (GUI.Button(Ui.AddGroup, "+ Add group"))
                    AddEntry(new Entry { label = "New group", icon = "", children = new List<Entry>() });
                GUI.enabled = wasEnabled;
            }
            DrawMessageBox();
            HelpIcon(Ui.SaveHelp, "'Save' writes all wheels (and their order): the main wheel to entries.json, every other wheel to its own file (Name.json) in config\\RadialHub. The previous version of a file is kept next to it as .bak.\n" +
                "'Save presets' writes new and changed presets to config\\RadialHub\\presets. Nothing is written until you press a Save button.");
            if (GUI.Button(Ui.Save, "Save")) Save(false);
            if (GUI.Button(Ui.SaveClose, "Save and close")) Save(true);
            if (GUI.Button(Ui.CloseBtn, confirmDiscard ? "Discard changes?" : "Close"))
            {
                // Closing with unsaved changes needs a second click; Save (with no preset left
                // unsaved) or reopening the editor clears the pending confirmation.
                if (AnyUnsaved && !confirmDiscard)
                {
                    confirmDiscard = true;
                    status = "Unsaved changes. Click again to discard them, or press Save.";
                    return;
                }
                Close();
            }
        }

        static bool IsErrorStatus(string s)
        {
            // Error messages are recognised by how they start.
            return s.StartsWith("Could not", StringComparison.Ordinal) || s.StartsWith("Cannot", StringComparison.Ordinal) || s.StartsWith("Warning:", StringComparison.Ordinal);
        }

        void DrawMessageBox()
        {
            if (string.IsNullOrEmpty(status)) return;
            Rect r = Ui.Message;
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(r, panelTex);
            GUI.Label(new Rect(r.x + 8f, r.y + 4f, r.width - 40f, r.height - 8f), status, IsErrorStatus(status) ? errorStyle : statusStyle);
            // The x clears the message.
            if (GUI.Button(new Rect(r.xMax - 28f, r.y + 4f, 24f, 24f), "x")) status = "";
        }

        // Writes every wheel, deletes the files of removed or renamed wheels and reloads them.
        void Save(bool close)
        {
            try
            {
                foreach (EditWheel w in wheels)
                {
                    // Names are made final before anything else: the main wheel is always Main,
                    // the others are cleaned and made unique. File names and KeyProblem use these
                    // names.
                    if (w.data.isMain) w.node.label = "Main";
                    else w.node.label = UniqueWheelName(CleanWheelName(w.node.label), w);
                }
                int invalid = 0;
                int keyProblems = 0;
                int order = 0;
                foreach (EditWheel w in wheels)
                {
                    // Order numbers follow the list: the main wheel 0, the others 1, 2, ….
                    w.data.order = w.data.isMain ? 0 : ++order;
                    w.data.name = w.node.label;
                    w.data.icon = w.node.icon ?? "";
                    w.data.openKey = w.node.keys ?? "";
                    ModShortcuts.RefreshFallbacks(w.data.entries);
                    invalid += CountInvalid(w.data.entries);
                    if (KeyProblem(w) != null) keyProblems++;
                }
                // The main wheel's key goes to the config before the files are written.
                string mainKeyNote = ApplyMainKey();
                string failed = null;
                foreach (EditWheel w in wheels)
                {
                    string error;
                    // Every wheel is tried; only the first failure is shown. On failure nothing is
                    // deleted and the changes stay unsaved.
                    if (!Wheels.Write(w.data, out error)) failed = failed ?? "'" + w.data.name + "': " + error;
                }
                if (failed != null)
                {
                    status = "Could not save " + failed;
                    Plugin.Log.LogError("Saving the wheels failed: " + failed);
                    return;
                }
                // Paths written in this save are kept. If A is renamed to B and a new wheel takes
                // the name A, A's file is not deleted.
                HashSet<string> kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (EditWheel w in wheels) kept.Add(Path.GetFullPath(w.data.path));
                List<string> old = new List<string>(deletedWheelFiles);
                foreach (EditWheel w in wheels)
                    if (!string.IsNullOrEmpty(w.oldPath)) old.Add(w.oldPath);
                foreach (string path in old)
                    if (!kept.Contains(Path.GetFullPath(path))) Wheels.DeleteFile(path);
                // Each wheel's current file becomes its old path for the next rename.
                foreach (EditWheel w in wheels) w.oldPath = w.data.path;
                deletedWheelFiles.Clear();
                // Reloads the wheels, so the saved files take effect.
                Wheels.LoadAll();
                RadialMenu.Instance.ClearIconCache();
                dirty = false;
                confirmDiscard = false;
                status = "Saved " + wheels.Count + (wheels.Count == 1 ? " wheel" : " wheels") + " at " + DateTime.Now.ToString("HH:mm:ss")
                    + (invalid > 0 ? "  -  " + invalid + " shortcut(s) have keys that will not work yet." : "")
                    + (keyProblems > 0 ? "  -  " + keyProblems + " wheel(s) have an open key problem." : "")
                    + (mainKeyNote != null ? "  " + mainKeyNote : "");
                // Unsaved presets keep the editor open and ask first, as Close does.
                if (close && AnyUnsaved)
                {
                    confirmDiscard = true;
                    status += "  Unsaved presets. Click 'Discard changes?' to close without them, or press Save presets.";
                }
                else if (close) Close();
            }
            catch (Exception ex)
            {
                status = "Could not save: " + ex.Message;
                Plugin.Log.LogError("Saving the wheels failed: " + ex);
            }
        }

        // The main wheel's open key is the OpenKey setting of the config.
        string ApplyMainKey()
        {
            EditWheel main = MainWheel();
            if (main == null) return null;
            List<KeyCode> keys;
            string error;
            if (!KeyParser.TryParse(main.node.keys, out keys, out error))
                return "The key of the main wheel was not changed (" + error + ").";
            // The last parsed key is the main key and the others are modifiers. "LeftControl + F6"
            // gives F6 with LeftControl.
            KeyCode mainKey = keys[keys.Count - 1];
            keys.RemoveAt(keys.Count - 1);
            KeyboardShortcut shortcut = new KeyboardShortcut(mainKey, keys.ToArray());
            // The config is changed only when the text differs, so an unchanged key does not
            // rewrite it.
            if (Wheels.KeyTextOf(shortcut) != Wheels.KeyTextOf(Plugin.OpenKey.Value))
                Plugin.OpenKey.Value = shortcut;
            return null;
        }

        static int CountInvalid(List<Entry> list)
        {
            int n = 0;
            foreach (Entry e in list)
            {
                if (e.IsGroup()) n += CountInvalid(e.children);
                else
                {
                    List<KeyCode> keys;
                    string error;
                    // Each shortcut is checked with ModShortcuts.ResolveKeys, and groups are
                    // walked recursively.
                    if (!ModShortcuts.ResolveKeys(e, out keys, out error)) n++;
                }
            }
            return n;
        }

        static void DrawIcon(Rect r, string id)
        {
            GUI.Box(r, GUIContent.none);
            // An empty icon id draws only the empty box.
            if (string.IsNullOrEmpty(id)) return;
            Sprite sprite = RadialMenu.Instance.LoadIcon(id);
            if (sprite != null) DrawSprite(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), sprite);
        }

        static void DrawSprite(Rect r, Sprite sprite)
        {
            Texture2D tex = sprite.texture;
            if (tex == null) return;
            Rect t = sprite.textureRect;
            // Texture coordinates come from the sprite's rect, so sprites from an atlas draw only
            // their part. A 64 × 64 sprite at (64, 0) in a 256 × 128 texture gives uv (0.25, 0,
            // 0.25, 0.5).
            Rect uv = new Rect(t.x / tex.width, t.y / tex.height, t.width / tex.width, t.height / tex.height);
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
        }

        void OpenPicker(Entry target)
        {
            RefreshFolderIcons();
            pickerTarget = target;
            pickerOpen = true;
            // Opens on the first tab that has icons.
            pickerTab = folderIcons.Count > 0 ? 0 : presetIcons.Count > 0 ? 1 : 2;
            pickerSearch = "";
            lastSearch = null;
            // Clearing lastSearch and lastTab forces a rebuild of the items on the next layout
            // event.
            lastTab = -1;
            pickerScroll = Vector2.zero;
            capturing = false;
            float s = UiScale();
            float w = Screen.width / s, h = Screen.height / s;
            float width = Mathf.Min(920f, w - 40f);
            float height = Mathf.Min(700f, h - 40f);
            pickerRect = new Rect((w - width) / 2f + 30f, (h - height) / 2f + 20f, width, height);
        }

        static List<string> ListImages(string dir)
        {
            List<string> files = new List<string>();
            try
            {
                // A folder that is missing gives an empty list; errors are logged and what was
                // found so far is returned.
                if (!Directory.Exists(dir)) return files;
                foreach (string file in Directory.GetFiles(dir))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") files.Add(Path.GetFileName(file));
                }
                files.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not list the folder " + dir + ": " + ex.Message);
            }
            return files;
        }

        void RefreshFolderIcons()
        {
            presetIcons = ListImages(Presets.IconsDir);
            folderIcons = new List<string>();
            try
            {
                string dir = Path.Combine(RadialMenu.Dir, "icons");
                // The icons folder is created if missing, so the picker can point to it.
                Directory.CreateDirectory(dir);
                foreach (string file in Directory.GetFiles(dir))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") folderIcons.Add(Path.GetFileName(file));
                }
                folderIcons.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not list the icons folder: " + ex.Message);
            }
        }

        void RebuildPickerItems()
        {
            lastSearch = pickerSearch;
            lastTab = pickerTab;
            pickerScroll = Vector2.zero;
            pickerItems.Clear();
            string q = (pickerSearch ?? "").Trim().ToLowerInvariant();
            if (pickerTab == 0)
            {
                foreach (string file in folderIcons)
                    if (q.Length == 0 || file.ToLowerInvariant().Contains(q))
                        pickerItems.Add(new PickerItem { id = file, label = file });
            }
            else if (pickerTab == 1)
            {
                foreach (string file in presetIcons)
                    if (q.Length == 0 || file.ToLowerInvariant().Contains(q))
                        pickerItems.Add(new PickerItem { id = "res:" + file, label = file + "  (preset icon)" });
            }
            else
            {
                // Game icons are read again while the list is still empty.
                if (gameIcons == null || gameIcons.Count == 0) gameIcons = GameIcons.All();
                foreach (GameIcons.Icon icon in gameIcons)
                    if (q.Length == 0 || icon.label.ToLowerInvariant().Contains(q) || icon.id.ToLowerInvariant().Contains(q))
                        pickerItems.Add(new PickerItem { id = "game:" + icon.id, label = icon.label + "  (" + icon.id + ")", sprite = icon.sprite });
            }
        }

        void DrawPicker(int id)
        {
            DrawHeader("Choose an icon", pickerRect.width);
            GUILayout.BeginHorizontal();
            pickerTab = GUILayout.Toolbar(pickerTab, new string[]
            {
                "My icons (" + folderIcons.Count + ")", "Preset icons (" + presetIcons.Count + ")", "Game item icons"
            }, GUILayout.Width(510f));
            GUILayout.Space(10f);
            GUILayout.Label("Search:", GUILayout.Width(60f));
            TextBox(TextTarget.Search, pickerSearch ?? "", GUILayout.Width(160f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(90f))) pickerOpen = false;
            GUILayout.EndHorizontal();
            // Items are rebuilt only in the layout event, so layout and repaint see the same
            // number of items.
            if (Event.current.type == EventType.Layout && (pickerSearch != lastSearch || pickerTab != lastTab))
                RebuildPickerItems();
            if (pickerTab == 0 || pickerTab == 1)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(pickerTab == 0
                    ? "Put PNG or JPG files in:  " + Path.Combine(RadialMenu.Dir, "icons")
                    : "Icons that come with the mod:  " + Presets.IconsDir, GUILayout.ExpandWidth(true));
                if (GUILayout.Button("Rescan folder", GUILayout.Width(140f)))
                {
                    RefreshFolderIcons();
                    lastSearch = null;
                }
                GUILayout.EndHorizontal();
            }
            else if (ObjectDB.instance == null)
            {
                GUILayout.Label("The game's items are not loaded yet. Enter a world first, then reopen this window.", wrapStyle);
            }

            Rect area = GUILayoutUtility.GetRect(10f, 10f, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            // Each cell is 76 pixels (a 72 pixel button and a gap), and 24 pixels are left for the
            // scrollbar. A 700 pixel wide area gives floor(676 / 76) = 8 columns.
            int columns = Mathf.Max(1, Mathf.FloorToInt((area.width - 24f) / 76f));
            int rows = Mathf.Max(1, Mathf.CeilToInt((float)pickerItems.Count / columns));
            Rect content = new Rect(0f, 0f, columns * 76f, rows * 76f);
            if (Event.current.type == EventType.Repaint) pickerHover = null;
            bool overArea = area.Contains(Event.current.mousePosition);
            string picked = null;
            pickerScroll = GUI.BeginScrollView(area, pickerScroll, content, false, true);
            // only the rows in view (plus one on each side) are drawn
            int firstRow = Mathf.Max(0, Mathf.FloorToInt(pickerScroll.y / 76f) - 1);
            int lastRow = Mathf.Min(rows - 1, Mathf.CeilToInt((pickerScroll.y + area.height) / 76f) + 1);
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    int i = row * columns + col;
                    if (i >= pickerItems.Count) break;
                    PickerItem item = pickerItems[i];
                    Rect r = new Rect(col * 76f, row * 76f, 72f, 72f);
                    if (GUI.Button(r, GUIContent.none)) picked = item.id;
                    if (Event.current.type == EventType.Repaint && overArea && r.Contains(Event.current.mousePosition))
                        pickerHover = item.label;
                    Sprite sprite = item.sprite ?? RadialMenu.Instance.LoadIcon(item.id);
                    if (sprite != null) DrawSprite(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f), sprite);
                }
            }
            GUI.EndScrollView();
            GUILayout.Label(string.IsNullOrEmpty(pickerHover) ? pickerItems.Count + " icon(s). Click one to use it." : pickerHover, wrapStyle);
            if (picked != null)
            {
                // A picked icon is set on the target and its owner is marked unsaved.
                if (pickerTarget != null)
                {
                    pickerTarget.icon = picked;
                    MarkEntry(pickerTarget);
                }
                pickerOpen = false;
            }
            GUI.DragWindow(new Rect(0f, 0f, 10000f, Ui.TitleH));
        }

        /// <summary>
        /// sprite is set only for game icons; the others are loaded by id when drawn.
        /// </summary>
        class PickerItem { public string id; public string label; public Sprite sprite; }

        readonly EntryTree entriesTree = new EntryTree();
        readonly EntryTree presetsTree = new EntryTree { isPresets = true };
        readonly Dictionary<Entry, Preset> presetOfTop = new Dictionary<Entry, Preset>(); // presets tab root nodes per preset file
        readonly HashSet<Entry> multi = new HashSet<Entry>(); // extra selected lines (ctrl/shift), the single selection is 'selected'
        List<Entry> dragItems = new List<Entry>(); // the lines being dragged: the multi-selection when it contains the grabbed line

        string entrySearch = "";             // search box of the entries tab
        string wheelSearch = "";             // search box of the wheels tab; results only, drag is off
        string pickerSearch = "";
        readonly List<EditWheel> wheels = new List<EditWheel>(); // every wheel found on disk, in their order in the Wheels list; the main wheel is first
        readonly Dictionary<Entry, EditWheel> wheelOfNode = new Dictionary<Entry, EditWheel>(); // maps a wheel's name/icon node back to the wheel
        readonly List<string> deletedWheelFiles = new List<string>(); // files of wheels removed since the last load
        /// <summary>
        /// -1 matches no tab, so the first picker layout builds the items.
        /// </summary>
        int lastTab = -1;
        List<string> folderIcons = new List<string>();
        List<string> presetIcons = new List<string>();
        readonly List<PickerItem> pickerItems = new List<PickerItem>();
        List<Preset> presets = new List<Preset>(); // presets the presets tab shows (your own plus built-ins), read-only ones included
        string presetSearch = "";            // search box of the presets tab
        string linkSearch = "";
        readonly List<string> linkFilter = new List<string>(); // mods the shortcuts list shows (empty: all of them), several when the preset has several
        List<ModShortcut> linkShortcuts = new List<ModShortcut>();

        // Typed characters waiting to be accepted: the other route of each key press is ignored.
        readonly List<TypedChar> typedFromInput = new List<TypedChar>();
        /// <summary>
        /// Characters from OnGUI key events; Update checks the characters from Input.inputString
        /// against this list.
        /// </summary>
        readonly List<TypedChar> typedFromGui = new List<TypedChar>();
        /// <summary>
        /// A typed character and when it arrived, in unscaled time.
        /// </summary>
        class TypedChar { public char c; public float time; }
    }
}
