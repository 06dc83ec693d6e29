/*
 * Builds two text reports by reflection and writes them into a RadialHub folder under the BepInEx
 * config path. Dump lists the declared fields, properties and methods of ZInput, Console, every
 * game type whose name contains "radial", and the types of Hud fields named that way, into
 * dump.txt. DumpUi records the live values of the radial objects that NativeRadial returns, then
 * walks each active root canvas's transform tree into ui_dump.txt, marking names or texts that
 * hold a keyword. Every step catches its own errors, so a failure shortens or skips a report but
 * never throws to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;

namespace RadialHub
{
    /// <summary>
    /// Writes out reference files describing the game's radial menu: the types involved,
    /// the fields and properties of the live objects with their current values, and the
    /// visible UI hierarchy.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// DeclaredOnly makes each type in the dump show only its own members, so inherited ones
        /// appear only when the base type is dumped too; Static is included because this lists type
        /// shapes, not one object's values.
        /// </summary>
        private const System.Reflection.BindingFlags All =
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Public  | System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.DeclaredOnly;

        public static void Dump()
        {
            try
            {
                var sb = new StringBuilder();
                var asm = typeof(Player).Assembly;

                DumpType(sb, typeof(ZInput));
                DumpType(sb, typeof(Console));

                Type[] types;
                // GetTypes throws when any type in the assembly fails to load; the exception still
                // carries the loaded types, with nulls in place of the failed ones, and those
                // nulls are dropped here.
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

                // The match is a case-insensitive substring, so a name such as RadialBase
                // qualifies.
                foreach (var type in types.Where(t => t.Name.IndexOf("radial", StringComparison.OrdinalIgnoreCase) >= 0))
                    DumpType(sb, type);

                sb.AppendLine();
                sb.AppendLine("=== Hud fields containing 'radial'");
                foreach (var field in typeof(Hud).GetFields(All).Where(f =>
                    f.Name.IndexOf("radial", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    sb.AppendLine("  " + field.FieldType.FullName + " " + field.Name);
                    // The field's type is dumped even when the loop above already dumped it, so
                    // one type can appear twice in the report.
                    DumpType(sb, field.FieldType);
                }

                string folder = Path.Combine(BepInEx.Paths.ConfigPath, "RadialHub");
                // CreateDirectory does nothing when the folder already exists, so repeated dumps
                // simply overwrite the file.
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "dump.txt");
                File.WriteAllText(path, sb.ToString());
                Plugin.Log.LogInfo("Wrote reflection dump: " + path);
            }
            catch (Exception e) { Plugin.Log.LogError("Dump failed: " + e); }
        }

        // The words a tile label or a moved icon might be called.
        private static readonly string[] Keywords = { "radial", "info", "armor", "armour", "weight", "tooltip", "wheel", "emote", "stat" };

        public static void DumpUi()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("RadialHub UI dump, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Lines marked with <<< contain one of: " + string.Join(", ", Keywords));

                // The game's own state for its radial: every field and property, values included.
                var radial = NativeRadial.CurrentRadial();
                // A null filter lists every member, and a null object prints as a single "null"
                // line.
                DumpState(sb, "RadialBase (Hud.m_radialMenu)", radial, null);
                if (radial != null)
                {
                    object selected = null;
                    // Selected is read through Traverse inside its own catch, so a missing or
                    // throwing property leaves selected null instead of ending the dump.
                    try { selected = Traverse.Create(radial).Property("Selected").GetValue(); } catch (Exception) { }
                    DumpState(sb, "RadialBase.Selected (the tile under the cursor)", selected, null);
                }
                DumpState(sb, "RadialData.SO", NativeRadial.CurrentData(), null);
                try
                {
                    // Any exception while reading the mappings abandons only this section; the Hud
                    // and canvas parts still follow.
                    object mapping = Traverse.Create(NativeRadial.CurrentData()).Field("EmoteMappings").GetValue();
                    DumpState(sb, "RadialData.SO.EmoteMappings", mapping, null);
                    if (mapping != null)
                        foreach (var f in mapping.GetType().GetFields(System.Reflection.BindingFlags.Instance |
                                                                      System.Reflection.BindingFlags.Public |
                                                                      System.Reflection.BindingFlags.NonPublic |
                                                                      System.Reflection.BindingFlags.Static))
                        {
                            var list = f.GetValue(mapping) as System.Collections.IEnumerable;
                            // A string is an IEnumerable of characters, so it is skipped rather
                            // than dumped one char at a time.
                            if (list == null || list is string) continue;
                            foreach (var one in list) { DumpState(sb, "EmoteMappings." + f.Name + " (first item)", one, null); break; }
                        }
                }
                catch (Exception) { }
                var hudInstance = Hud.instance;
                // The keyword filter keeps only Hud members whose names contain one of the
                // keywords.
                if (hudInstance != null) DumpState(sb, "Hud fields that look related", hudInstance, Keywords);

                sb.AppendLine();
                sb.AppendLine("=== Visible UI objects: indent = depth, name [components] \"text\" (size @ position)");
                int lines = 0;
                foreach (var canvas in UnityEngine.Object.FindObjectsByType<UnityEngine.Canvas>(UnityEngine.FindObjectsSortMode.None))
                {
                    // Nested canvases are skipped because Walk reaches them through their root's
                    // transform, and inactive canvases are left out with everything under them.
                    if (canvas == null || !canvas.isRootCanvas || !canvas.gameObject.activeInHierarchy) continue;
                    sb.AppendLine();
                    sb.AppendLine("--- canvas '" + canvas.name + "'");
                    // The line counter is shared by all canvases, so the 8000 cap in Walk limits
                    // the whole report, not each canvas.
                    Walk(sb, canvas.transform, 0, ref lines);
                }

                string folder = Path.Combine(BepInEx.Paths.ConfigPath, "RadialHub");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "ui_dump.txt");
                File.WriteAllText(path, sb.ToString());
                Plugin.Log.LogInfo("Wrote UI dump: " + path + " (" + lines + " objects)");
                Plugin.Warn("UI dump written: " + path, true);
            }
            catch (Exception e) { Plugin.Log.LogError("UI dump failed: " + e); }
        }

        private static bool HasKeyword(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (string k in Keywords) if (text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static void Walk(StringBuilder sb, UnityEngine.Transform t, int depth, ref int lines)
        {
            // An inactive object ends the walk for its whole subtree; depth over 16 stops descent,
            // and since the test is lines > 8000, at most 8001 objects are written.
            if (t == null || !t.gameObject.activeInHierarchy || depth > 16 || lines > 8000) return;
            lines++;

            var comps = new System.Collections.Generic.List<string>();
            string text = null;
            foreach (var c in t.GetComponents<UnityEngine.Component>())
            {
                // Transform and CanvasRenderer sit on nearly every UI object, so listing them
                // would add noise to every line.
                if (c == null || c is UnityEngine.Transform || c is UnityEngine.CanvasRenderer) continue;
                comps.Add(c.GetType().Name);
                // Text comes from the first component whose type name contains "Text" and which
                // has a readable string property called text; any error reading it leaves text
                // null.
                if (text == null && c.GetType().Name.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        var prop = c.GetType().GetProperty("text");
                        if (prop != null && prop.PropertyType == typeof(string))
                            text = (string)prop.GetValue(c, null);
                    }
                    catch (Exception) { }
                }
            }
            // Line breaks become separators so each object stays on one line, and text over 70
            // characters is cut, so a 100-character label prints as its first 70 characters plus
            // "...".
            if (text != null) text = text.Replace("\r", " ").Replace("\n", " / ");
            if (text != null && text.Length > 70) text = text.Substring(0, 70) + "...";

            string geometry = "";
            var rt = t as UnityEngine.RectTransform;
            // Size comes from rect, while position is anchoredPosition, which is relative to the
            // anchors, not to the screen.
            if (rt != null)
                geometry = "  (" + UnityEngine.Mathf.RoundToInt(rt.rect.width) + "x" + UnityEngine.Mathf.RoundToInt(rt.rect.height)
                         + " @ " + UnityEngine.Mathf.RoundToInt(rt.anchoredPosition.x) + "," + UnityEngine.Mathf.RoundToInt(rt.anchoredPosition.y) + ")";

            // An object is marked when either its name or its text contains a keyword,
            // case-insensitively.
            bool interesting = HasKeyword(t.name) || HasKeyword(text);
            sb.AppendLine(new string(' ', depth * 2) + t.name
                + (comps.Count > 0 ? " [" + string.Join(", ", comps.ToArray()) + "]" : "")
                + (string.IsNullOrEmpty(text) ? "" : " \"" + text + "\"")
                + geometry + (interesting ? "   <<<" : ""));

            for (int i = 0; i < t.childCount; i++) Walk(sb, t.GetChild(i), depth + 1, ref lines);
        }

        /// <summary>Every instance field and property on an object and the types it derives from, with its value.</summary>
        private static void DumpState(StringBuilder sb, string title, object obj, string[] nameFilter)
        {
            // Without Static this lists only the object's own values; DeclaredOnly keeps each
            // level of the base chain from repeating members of the level below.
            const System.Reflection.BindingFlags InstanceOnly =
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly;

            sb.AppendLine();
            if (obj == null) { sb.AppendLine("=== " + title + ": null"); return; }
            sb.AppendLine("=== " + title + " : " + obj.GetType().FullName);

            // For MonoBehaviour subclasses the walk stops before MonoBehaviour, leaving out
            // Unity's component members; other types are followed up to object.
            for (Type t = obj.GetType(); t != null && t != typeof(object) && t != typeof(UnityEngine.MonoBehaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(InstanceOnly))
                {
                    if (!Wanted(f.Name, nameFilter)) continue;
                    string v;
                    // A getter or field read that throws is written inline as an error, so one bad
                    // member doesn't end the section.
                    try { v = Describe(f.GetValue(obj)); } catch (Exception e) { v = "(error: " + e.Message + ")"; }
                    sb.AppendLine("  field " + f.FieldType.Name + " " + f.Name + " = " + v);
                }
                foreach (var p in t.GetProperties(InstanceOnly))
                {
                    // Indexers and write-only properties are skipped because they cannot be read
                    // without arguments.
                    if (!Wanted(p.Name, nameFilter) || p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
                    string v;
                    try { v = Describe(p.GetValue(obj, null)); } catch (Exception e) { v = "(error: " + e.Message + ")"; }
                    sb.AppendLine("  property " + p.PropertyType.Name + " " + p.Name + " = " + v);
                }
            }
        }

        private static bool Wanted(string name, string[] filter)
        {
            // A null filter admits every name; otherwise any case-insensitive substring match
            // against a keyword is enough.
            if (filter == null) return true;
            foreach (var k in filter) if (name.IndexOf(k, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static string PathOf(UnityEngine.Transform t)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Inserting at the front builds the path root first, e.g. Canvas/Panel/Label for a
            // Label under Panel under Canvas.
            for (; t != null; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts.ToArray());
        }

        private static string Describe(object v)
        {
            if (v == null) return "null";
            Type t = v.GetType();
            if (v is string) return "\"" + (string)v + "\"";
            if (t.IsPrimitive || t.IsEnum || v is UnityEngine.Vector2 || v is UnityEngine.Vector3 || v is UnityEngine.Color)
                return v.ToString();
            // Unity's overloaded null check makes a destroyed object fail this test, so it falls
            // through to the collection and type-name cases.
            var o = v as UnityEngine.Object;
            if (o != null)
            {
                var c = o as UnityEngine.Component;
                var g = o as UnityEngine.GameObject;
                string where = c != null ? "  at " + PathOf(c.transform) : (g != null ? "  at " + PathOf(g.transform) : "");
                return t.Name + " '" + o.name + "'" + where;
            }
            var col = v as System.Collections.ICollection;
            // Collections show only their type and count, never their items.
            if (col != null) return t.Name + " (" + col.Count + " items)";
            // Anything else, structs included, shows just its full type name.
            return t.FullName;
        }

        private static void DumpType(StringBuilder sb, Type t)
        {
            sb.AppendLine();
            // Interfaces and object have no base type, which prints as "-".
            sb.AppendLine("=== " + t.FullName + " : " + (t.BaseType != null ? t.BaseType.FullName : "-"));
            foreach (var f in t.GetFields(All))
                sb.AppendLine("  field " + (f.IsStatic ? "static " : "") + f.FieldType.Name + " " + f.Name);
            foreach (var p in t.GetProperties(All))
                sb.AppendLine("  property " + p.PropertyType.Name + " " + p.Name);
            foreach (var m in t.GetMethods(All))
            {
                // Property accessors, event methods and operators have special names; skipping
                // them avoids repeating the properties already listed.
                if (m.IsSpecialName) continue;
                string args = string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name).ToArray());
                sb.AppendLine("  method " + (m.IsStatic ? "static " : "") + m.ReturnType.Name + " " + m.Name + "(" + args + ")");
            }
        }
    }
}
