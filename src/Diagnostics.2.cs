/*
 * Builds two plain-text reports by reflection and writes them to a RadialHub folder under the
 * BepInEx config path, overwriting any earlier copy. Dump lists the declared members of two named
 * game types, of every type in the game assembly whose name contains "radial", and of the types of
 * Hud's radial fields. DumpUi records live values through DumpState, then walks the active root
 * canvases with Walk, marking lines whose object name or text contains a keyword. Both methods
 * catch every exception and log it instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RadialHub
{
    // Writes snapshots of the game's radial menu state and the game UI itself to files, so the mod can be extended against the
    // actual game at hand instead of by guessing at its internals.
    internal static class Diagnostics
    {
        /// <summary>
        /// Static is included so DumpType lists static members too; DeclaredOnly leaves inherited
        /// members out, so each type shows only what it declares.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Static is left out because DumpState reads values from one instance; DeclaredOnly,
        /// together with DumpState's base-type loop, shows each level of the hierarchy once.
        /// </summary>
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        // Names where the pickup-info area might be implemented.
        static readonly string[] Keywords = { "radial", "info", "armor", "armour", "weight", "tooltip", "wheel", "emote", "stat" };

        public static void Dump()
        {
            // Any reflection or file error ends the dump with one logged error rather than
            // reaching the caller.
            try
            {
                var sb = new StringBuilder();
                // Player's assembly is the one searched for game types.
                var asm = typeof(Player).Assembly;

                DumpType(sb, typeof(ZInput));
                DumpType(sb, typeof(Console));

                Type[] types;
                // If some types fail to load, GetTypes throws, and the exception's Types array
                // holds the loaded types with null entries for the failures, which are dropped.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

                // The match is a case-insensitive substring, so names such as "RadialBase" and
                // "MyRADIALMenu" both match.
                foreach (var t in types.Where(t => t.Name.IndexOf("radial", StringComparison.OrdinalIgnoreCase) >= 0))
                    DumpType(sb, t);

                // The HUD instance usually owns the radial menu objects; list its radial fields too.
                sb.AppendLine();
                sb.AppendLine("=== Hud fields containing 'radial'");
                foreach (var f in typeof(Hud).GetFields(All).Where(f => f.Name.IndexOf("radial", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    sb.AppendLine("  " + f.FieldType.FullName + " " + f.Name);
                    // The field's whole type is dumped under it, so a type shared by several
                    // fields appears once per field.
                    DumpType(sb, f.FieldType);
                }

                var dir = Path.Combine(Paths.ConfigPath, "RadialHub");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "dump.txt");
                // WriteAllText replaces the file, so only the latest dump is kept.
                File.WriteAllText(path, sb.ToString());
                Plugin.Log.LogInfo("Wrote reflection dump: " + path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Dump failed: " + ex);
            }
        }

        // Dumps the state of the game's radial menu (RadialBase), its pickup-info area (RadialData) and the visible UI objects
        // whose names or component names suggest where pickup information is drawn, so the pickup window can be built against
        // the game at hand instead of by guessing.
        public static void DumpUi()
        {
            try
            {
                var sb = new StringBuilder();
                // The timestamp tells successive dumps apart, since the file is overwritten each
                // time.
                sb.AppendLine("RadialHub UI dump, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Lines marked with <<< contain one of: " + string.Join(", ", Keywords));

                var radial = NativeRadial.CurrentRadial();
                // A null radial still produces a section, with a ": null" line from DumpState.
                DumpState(sb, "RadialBase (Hud.m_radialMenu)", radial, null);
                if (radial != null)
                {
                    object selected = null;
                    // Selected is read reflectively; if the read throws, selected stays null and
                    // prints as null.
                    try { selected = Traverse.Create(radial).Property("Selected").GetValue(); } catch (Exception) { }
                    DumpState(sb, "RadialBase.Selected (the tile under the cursor)", selected, null);
                }
                DumpState(sb, "RadialData.SO", NativeRadial.CurrentData(), null);

                if (Hud.instance != null)
                    DumpState(sb, "Hud fields that look related", Hud.instance, Keywords);

                sb.AppendLine();
                sb.AppendLine("=== Visible UI objects: indent = depth, name [components] \"text\" (size @ position)");
                // The counter is passed by ref to every Walk call, so the cap inside Walk applies
                // to the whole dump, not to each canvas.
                int lines = 0;
                foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
                {
                    // Only root canvases are started from, because nested canvases are reached as
                    // their children; inactive ones are skipped.
                    if (canvas == null || !canvas.isRootCanvas || !canvas.gameObject.activeInHierarchy) continue;
                    sb.AppendLine();
                    sb.AppendLine("--- canvas '" + canvas.name + "'");
                    Walk(sb, canvas.transform, 0, ref lines);
                }

                var dir = Path.Combine(Paths.ConfigPath, "RadialHub");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "ui_dump.txt");
                File.WriteAllText(path, sb.ToString());
                Plugin.Log.LogInfo("Wrote UI dump: " + path + " (" + lines + " objects)");
                Plugin.Warn("UI dump written: " + path, true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("UI dump failed: " + ex);
            }
        }

        // whether a name mentions something worth highlighting in the dump
        static bool HasKeyword(string text)
        {
            // Null or empty text never matches, so objects without text are judged by name alone.
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var k in Keywords)
                if (text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        static void Walk(StringBuilder sb, Transform t, int depth, ref int lines)
        {
            // Inactive objects end the branch with their whole subtree. Because the count is
            // checked before it rises, the walk writes at most 8001 objects, and nothing deeper
            // than depth 16.
            if (t == null || !t.gameObject.activeInHierarchy || depth > 16 || lines > 8000) return;
            lines++;

            var components = new System.Collections.Generic.List<string>();
            string text = null;
            foreach (var c in t.GetComponents<Component>())
            {
                // Transform and CanvasRenderer are skipped, so the bracketed list shows the other
                // components.
                if (c == null || c is Transform || c is CanvasRenderer) continue;
                components.Add(c.GetType().Name);
                // The first component whose type name contains "Text" and has a string property
                // named text supplies the text, read by reflection so any such component type
                // works.
                if (text == null && c.GetType().Name.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        var p = c.GetType().GetProperty("text");
                        if (p != null && p.PropertyType == typeof(string)) text = (string)p.GetValue(c, null);
                    }
                    catch (Exception) { }
                }
            }
            // Line breaks are flattened so each object stays on one line: "\r" becomes a space and
            // "\n" becomes " / ".
            if (text != null) text = text.Replace("\r", " ").Replace("\n", " / ");
            // A 100-character text becomes its first 70 characters plus "...", 73 in all.
            if (text != null && text.Length > 70) text = text.Substring(0, 70) + "...";

            var size = "";
            var rt = t as RectTransform;
            // Only RectTransforms get a size, rounded to whole units, as in "  (200x40 @ -10,5)".
            if (rt != null) size = "  (" + Mathf.RoundToInt(rt.rect.width) + "x" + Mathf.RoundToInt(rt.rect.height) +
                                   " @ " + Mathf.RoundToInt(rt.anchoredPosition.x) + "," + Mathf.RoundToInt(rt.anchoredPosition.y) + ")";

            // The marker depends on the object name and its text only, not on component names.
            bool hit = HasKeyword(t.name) || HasKeyword(text);
            sb.AppendLine(new string(' ', depth * 2) + t.name +
                (components.Count > 0 ? " [" + string.Join(", ", components.ToArray()) + "]" : "") +
                (string.IsNullOrEmpty(text) ? "" : " \"" + text + "\"") + size + (hit ? "   <<<" : ""));

            for (int i = 0; i < t.childCount; i++) Walk(sb, t.GetChild(i), depth + 1, ref lines);
        }

        // Lists the non-trivial field/property values of an object and its relevant base classes.
        static void DumpState(StringBuilder sb, string title, object obj, string[] nameFilter)
        {
            sb.AppendLine();
            // A null object yields a single ": null" line and no members.
            if (obj == null) { sb.AppendLine("=== " + title + ": null"); return; }
            sb.AppendLine("=== " + title + " : " + obj.GetType().FullName);

            // The walk climbs base types and stops at object or MonoBehaviour, so MonoBehaviour
            // and its Unity bases are never listed.
            for (var type = obj.GetType(); type != null && type != typeof(object) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var f in type.GetFields(Members))
                {
                    if (!Wanted(f.Name, nameFilter)) continue;
                    string value;
                    // Each value is read in its own try, so a throwing getter prints its error
                    // message and the dump goes on.
                    try { value = Describe(f.GetValue(obj)); }
                    catch (Exception ex) { value = "(error: " + ex.Message + ")"; }
                    sb.AppendLine("  field " + f.FieldType.Name + " " + f.Name + " = " + value);
                }
                foreach (var p in type.GetProperties(Members))
                {
                    // Indexers and write-only properties are skipped, since GetValue with no index
                    // arguments cannot read them.
                    if (!Wanted(p.Name, nameFilter) || p.GetIndexParameters().Length > 0 || !p.CanRead) continue;
                    string value;
                    try { value = Describe(p.GetValue(obj, null)); }
                    catch (Exception ex) { value = "(error: " + ex.Message + ")"; }
                    sb.AppendLine("  property " + p.PropertyType.Name + " " + p.Name + " = " + value);
                }
            }
        }

        static bool Wanted(string name, string[] filter)
        {
            if (filter == null) return true;
            foreach (var k in filter)
                if (name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        static string PathOf(Transform t)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Names are inserted at the front, so the path reads from the root down, as in
            // "Canvas/Panel/Label".
            while (t != null) { parts.Insert(0, t.name); t = t.parent; }
            return string.Join("/", parts.ToArray());
        }

        static string Describe(object v)
        {
            if (v == null) return "null";
            var type = v.GetType();
            if (v is string) return "\"" + v + "\"";
            // Strings are quoted, and primitives, enums, vectors and colours use their own
            // ToString.
            if (type.IsPrimitive || type.IsEnum || v is Vector2 || v is Vector3 || v is Color) return v.ToString();

            var obj = v as UnityEngine.Object;
            // This uses Unity's overloaded inequality, so a destroyed object counts as null here
            // and falls through to the full type name.
            if (obj != null)
            {
                var comp = obj as Component;
                var go = obj as GameObject;
                var at = comp != null ? "  at " + PathOf(comp.transform) : go != null ? "  at " + PathOf(go.transform) : "";
                return type.Name + " '" + obj.name + "'" + at;
            }
            var enumerable = v as System.Collections.ICollection;
            // Only ICollection shows a count; other enumerables print their type name.
            if (enumerable != null) return type.Name + " (" + enumerable.Count + " items)";
            return type.FullName;
        }

        static void DumpType(StringBuilder sb, Type t)
        {
            sb.AppendLine();
            // A type without a base type, such as an interface, shows "-".
            sb.AppendLine("=== " + t.FullName + " : " + (t.BaseType != null ? t.BaseType.FullName : "-"));
            foreach (var f in t.GetFields(All))
                sb.AppendLine("  field " + (f.IsStatic ? "static " : "") + f.FieldType.Name + " " + f.Name);
            foreach (var p in t.GetProperties(All))
                sb.AppendLine("  property " + p.PropertyType.Name + " " + p.Name);
            foreach (var m in t.GetMethods(All))
            {
                // IsSpecialName skips property accessors and operator methods, which would repeat
                // the properties already listed.
                if (m.IsSpecialName) continue;
                var pars = string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name + " " + x.Name).ToArray());
                sb.AppendLine("  method " + (m.IsStatic ? "static " : "") + m.ReturnType.Name + " " + m.Name + "(" + pars + ")");
            }
        }
    }
}
