using UnityEngine;

namespace RadialHub
{
    // Every size the window is built from. Feel free to change the numbers.
    //
    // Two regions sit side by side, like a file manager:
    //   PRESETS (left column) — pick a profile: All presets / Unsaved / Active, search, Save.
    //   ENTRIES / WHEELS (right column) — shortcuts and groups of the preset selected on the left.
    // Editing a wheel's shortcuts (name, order, keys, linking) lives in the right column.
    internal static class Ui
    {
        // Window, and the width of the preset column at its left.
        public const float PresetsW = 316f;
        /// <summary>
        /// 1316 is the 316-wide preset column plus 1000 for the right column. The right column's
        /// widest row ends at 846 + 144 = 990 (absolute 1306), which leaves a 10px margin.
        /// </summary>
        public const float W = 1316f;
        /// <summary>
        /// Footer buttons start at y 700 and are 44 tall, so they end at 744 and leave 16px below
        /// them.
        /// </summary>
        public const float H = 760f;

        // Height of the shared title row; panel content begins at y 36.
        public const float TitleH = 28f;
        // Right-hand gutter each scroll list reserves for its vertical scrollbar.
        public const float ScrollbarW = 18f;

        // Corner rounding for buttons, input boxes, info panels and the help-dot badge.
        public const int ButtonRadius = 2;
        public const int InputRadius = 5;
        public const int HelpRadius = 5;
        public const int ThumbRadius = 5;

        // Every list (preset tree, entry tree, wheel tree) lines its rows up the same way: RowH
        // is a row's height, RowStep the fixed vertical distance between rows, RowFirstY its offset
        // inside the list viewport. Indent is the extra indent added per nesting level.
        // RowDelBodyGap / RowDelW are the delete-icon slot each tree row reserves on its right edge.
        public const float RowH = 33f;
        /// <summary>
        /// RowStep minus RowH (35 - 33) leaves a 2px gap between rows, and RowFirstY repeats that
        /// gap above the first row.
        /// </summary>
        public const float RowStep = 35f;
        public const float RowFirstY = 2f;
        public const float Indent = 28f;
        public const float RowTextGap = 4f;
        public const float RowRightGap = 18f;
        public const float RowDelBodyGap = 6f;
        public const float RowDelW = 28f;

        // Places a rect in the right-hand column, offset by the preset column's width.
        static Rect Sh(float x, float y, float w, float h) => new Rect(x + PresetsW, y, w, h);

        public static readonly Vector2 TitlePos = new Vector2(12, 5);

        // --- PRESETS column (left) ---
        public static readonly Rect PresetHeading = new Rect(14, 36, 250, 22);
        public static readonly Rect PresetHelp    = new Rect(272, 34, 20, 20);

        public static readonly Rect ViewAll        = new Rect(14, 64, 84, 28);

        // Unsaved / Active sit immediately to the right of "All presets", same line, same height.
        public static readonly Rect ViewUnsaved    = new Rect(102, 64, 92, 28);
        /// <summary>
        /// 198 + 106 = 304 matches the right edge of PresetSearch, PresetTree and PresetSave, so
        /// the filter row lines up with the column.
        /// </summary>
        public static readonly Rect ViewActive     = new Rect(198, 64, 106, 28);

        public static readonly Rect PresetSearch  = new Rect(14, 98, 290, 30);
        // Everything under the button/search filter rows down to the footer.
        public static readonly Rect PresetTree    = new Rect(14, 136, 290, 500);
        public static readonly Rect NewPreset     = new Rect(14, 700, 140, 44);
        public static readonly Rect PresetSave    = new Rect(162, 700, 142, 44);

        // --- ENTRIES / WHEELS column (right) ---
        public static readonly Rect ListHeading = Sh(14, 36, 440, 22);
        public static readonly Rect ListHelp    = Sh(462, 34, 20, 20);

        // 4px gap between the Entries / Wheels buttons.
        public static readonly Rect TabEntries = Sh(14, 64, 110, 28);
        public static readonly Rect TabWheels  = Sh(128, 64, 110, 28);

        /// <summary>
        /// 14 + 468 = 482 is the list column's right edge, which ListHelp (462 + 20) also ends on.
        /// </summary>
        public static readonly Rect ListSearch  = Sh(14, 98, 468, 30);
        // Everything under the tab/search filter rows down to the footer.
        public static readonly Rect ListView    = Sh(14, 136, 468, 500);

        // --- form (entry or wheel editor) ---
        public static readonly Rect FormHeading  = Sh(510, 36, 476, 22);
        public static readonly Rect NameLabel    = Sh(510, 70, 60, 22);
        public static readonly Rect NameHelp     = Sh(556, 68, 20, 20);
        public static readonly Rect NameBox      = Sh(510, 96, 476, 30);

        // Icon editor.
        public static readonly Rect IconLabel    = Sh(510, 144, 60, 22);
        public static readonly Rect IconHelp     = Sh(546, 142, 20, 20);
        public static readonly Rect IconPreview  = Sh(510, 172, 72, 72);
        public static readonly Rect ChooseIcon   = Sh(596, 172, 190, 34);
        public static readonly Rect ClearIcon    = Sh(596, 212, 190, 30);

        // Shortcut editor — keys and the linking controls, shown when an entry is being edited.
        // GroupInfo sits on the same row as the KEYS label.
        public static readonly Rect GroupInfo      = Sh(510, 270, 300, 22);

        public static readonly Rect KeysLabel      = Sh(510, 270, 80, 22);
        public static readonly Rect KeysHelp       = Sh(552, 268, 20, 20);
        public static readonly Rect KeysBox        = Sh(510, 296, 216, 30);
        public static readonly Rect RecordKeys     = Sh(736, 296, 250, 30);
        public static readonly Rect KeysInfo       = Sh(510, 332, 476, 38);
        public static readonly Rect LinkButton     = Sh(510, 372, 250, 30);
        public static readonly Rect Unlink         = Sh(768, 372, 130, 30);
        /// <summary>
        /// Here y 377 centers the 20px dot on the 30px link row (372 + 5).
        /// </summary>
        public static readonly Rect LinkHelp       = Sh(906, 377, 20, 20);

        public static readonly Rect WhenLabel      = Sh(510, 414, 200, 22);
        public static readonly Rect WhenHelp       = Sh(672, 412, 20, 20);
        public static readonly Rect ModeDefault    = Sh(510, 440, 156, 32);
        public static readonly Rect ModeEarly      = Sh(670, 440, 150, 32);
        public static readonly Rect ModeLate       = Sh(824, 440, 163, 32);

        // The entry form's inline "move to a preset" control.
        public static readonly Rect MoveButton     = Sh(510, 484, 270, 32);

        // Close label with its help dot, and four option buttons on one line.
        public static readonly Rect CloseLabel     = Sh(510, 484, 200, 22);
        public static readonly Rect CloseHelp      = Sh(590, 482, 20, 20);
        public static readonly Rect Close0         = Sh(510, 510, 112, 32);
        public static readonly Rect Close1         = Sh(626, 510, 112, 32);
        public static readonly Rect Close2         = Sh(742, 510, 112, 32);
        /// <summary>
        /// Close3 is 16px wider than the others, so its right edge lands at 858 + 128 = 986, the
        /// form's right edge.
        /// </summary>
        public static readonly Rect Close3         = Sh(858, 510, 128, 32);
        public static readonly Rect WheelNote      = Sh(510, 552, 476, 78);

        /// <summary>
        /// MovePanel ends at 524 + 106 = 630, the same bottom as WheelNote, 4px above Message.
        /// </summary>
        public static readonly Rect MovePanel      = Sh(510, 524, 476, 106);

        // Multi-select panel (several rows checked at once).
        public static readonly Rect MultiNote      = Sh(510, 70, 476, 330);
        // Delete and clear buttons on the same row, 10px apart.
        public static readonly Rect MultiDelete    = Sh(510, 440, 230, 32);
        public static readonly Rect MultiClear     = Sh(750, 440, 236, 32);

        // Footer buttons of the list column.
        public static readonly Rect AddShortcut   = Sh(10, 700, 150, 44);
        public static readonly Rect AddGroup      = Sh(168, 700, 130, 44);
        /// <summary>
        /// AddWheel sits at the same x and y as AddShortcut and overlaps it.
        /// </summary>
        public static readonly Rect AddWheel      = Sh(10, 700, 190, 44);

        public static readonly Rect SaveHelp       = Sh(562, 724, 20, 20);
        /// <summary>
        /// Message spans y 634 to 694, between the form's lowest panels and the footer at 700.
        /// </summary>
        public static readonly Rect Message        = Sh(510, 634, 476, 60);
        public static readonly Rect Save           = Sh(590, 700, 90, 44);
        public static readonly Rect SaveClose      = Sh(688, 700, 150, 44);
        /// <summary>
        /// The Save, SaveClose and CloseBtn buttons are 8px apart.
        /// </summary>
        public static readonly Rect CloseBtn       = Sh(846, 700, 144, 44);
    }
}
