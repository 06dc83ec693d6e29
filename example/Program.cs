// The example host: does what BepInEx and the game do for the plugin, and no more. It lays out a
// game folder, builds the game stand-in's world, loads every plugin under BepInEx/plugins with the
// Chainloader stand-in, then runs frames driven by commands, one a line, from a file or standard
// input (README, "The start", lists them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Arguments: "--game" followed by a path sets the game folder, and any other argument becomes
    /// the script path, so with several the last one wins. Main returns 0 even when commands fail,
    /// because each failure is printed for its own line.
    /// </summary>
    static int Main(string[] args)
    {
        string game = null, script = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
            else script = args[i];
        }
        // Without --game the folder is RadialHubGame under the temp folder. GetFullPath makes a
        // relative --game path absolute before Paths gets it.
        game = Path.GetFullPath(game ?? Path.Combine(Path.GetTempPath(), "RadialHubGame"));
        // The order matters: LayOut copies the plugin DLLs before Chainloader.Start looks in
        // BepInEx/plugins, and the world exists before any plugin is loaded.
        LayOut(game);
        Paths.SetGameRoot(game);
        System.Console.WriteLine("Game folder: " + game);
        GameWorld.Create();
        Chainloader.Start();
        Engine.Frame();

        TextReader input = script != null ? new StreamReader(script) : System.Console.In;
        string line;
        int number = 0;
        while ((line = input.ReadLine()) != null)
        {
            // Blank and # lines are counted too, so the number in an error message is the line's
            // position in the script file.
            number++;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line == "quit") break;
            // A failing command prints its line number, text and message, and reading goes on with
            // the next line. The flush keeps output in step when standard output is redirected.
            try { Run(line); }
            catch (Exception e) { System.Console.WriteLine("Line " + number + " (" + line + "): " + e.Message); }
            System.Console.Out.Flush();
        }
        return 0;
    }

    /// <summary>BepInEx/config and BepInEx/plugins with the plugins built beside this program.</summary>
    static void LayOut(string game)
    {
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        string from = Path.Combine(AppContext.BaseDirectory, "plugins");
        string to = Path.Combine(game, "BepInEx", "plugins");
        // Relative paths keep any subfolders of plugins, and overwrite is on, so DLLs from an
        // earlier run in the same game folder are replaced.
        foreach (string file in Directory.GetFiles(from, "*.dll", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    static void Run(string line)
    {
        // Split with a count of 2 keeps the rest of the line whole. "type hello world" passes
        // "hello world", space included. Command names ignore case, arguments keep theirs.
        string[] p = line.Split(' ', 2);
        string cmd = p[0].ToLowerInvariant(), arg = p.Length > 1 ? p[1].Trim() : "";
        switch (cmd)
        {
            case "hold": foreach (KeyCode k in Keys(arg)) Engine.Press(k); Engine.Frame(); break;
            case "release": foreach (KeyCode k in Keys(arg)) Engine.Release(k); Engine.Frame(); break;
            // All keys go down in one frame and come up in the next, so "tap LeftAlt+G" holds the
            // combination together for exactly one frame.
            case "tap":
                foreach (KeyCode k in Keys(arg)) Engine.Press(k);
                Engine.Frame();
                foreach (KeyCode k in Keys(arg)) Engine.Release(k);
                Engine.Frame();
                break;
            case "move": Engine.MoveMouseTo(ScreenPoint(arg)); Engine.Frame(); break;
            case "moveby":
                // Example: "moveby 10 5" moves 10 pixels right and 5 down on screen, which is
                // Vector2(10, -5) in Input's upward y.
                float[] d = Numbers(arg);
                // Commands count y downwards, like the screen print.
                Engine.MoveMouseBy(new Vector2(d[0], -d[1]));
                Engine.Frame();
                break;
            case "press": Engine.Press(Button(arg)); Engine.Frame(); break;
            case "unpress": Engine.Release(Button(arg)); Engine.Frame(); break;
            case "click":
            case "dblclick":
                // Accepted forms: "click", "click right", "click 100 200" and "click 100 200
                // right". With one or three parts the last part names the button, otherwise the
                // left button is used. Without coordinates the mouse stays where it is.
                string[] c = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (c.Length >= 2) Engine.MoveMouseTo(ScreenPoint(c[0] + " " + c[1]));
                KeyCode b = Button(c.Length == 1 || c.Length == 3 ? c[c.Length - 1] : "left");
                // Each press and each release gets its own frame, so a click runs two frames and a
                // double click four.
                for (int n = cmd == "click" ? 1 : 2; n > 0; n--)
                {
                    Engine.Press(b); Engine.Frame();
                    Engine.Release(b); Engine.Frame();
                }
                break;
            case "clicktext":
                Vector2? at = GUIRecord.Find(arg);
                if (at == null) throw new ArgumentException("nothing drawn with the text '" + arg + "'");
                // The found point is clicked with the left button over three frames: move, press,
                // release.
                Engine.MoveMouseTo(at.Value);
                Engine.Frame();
                Engine.Press(KeyCode.Mouse0); Engine.Frame();
                Engine.Release(KeyCode.Mouse0); Engine.Frame();
                break;
            case "type":
                foreach (char ch in arg)
                {
                    // Letters, digits and space are also pressed and released as keys around their
                    // frame. Other characters, such as punctuation, arrive only as typed text.
                    KeyCode k = KeyOf(ch);
                    if (k != KeyCode.None) Engine.Press(k, ch);
                    Engine.Type(ch.ToString());
                    Engine.Frame();
                    if (k != KeyCode.None) Engine.Release(k);
                }
                Engine.Frame();
                break;
            case "scroll": Engine.Scroll(Numbers(arg)[0]); Engine.Frame(); break;
            // The count is truncated to an int, so "frames 2.9" runs 2 frames and zero or a
            // negative count runs none.
            case "frames": for (int n = (int)Numbers(arg)[0]; n > 0; n--) Engine.Frame(); break;
            case "wait":
                // This assumes 60 frames a second. "wait 0.5" runs about 30 frames, and float
                // rounding can add one.
                for (float t = Numbers(arg)[0]; t > 0; t -= 1f / 60f) Engine.Frame();
                break;
            case "set": Set(arg); Engine.Frame(); break;
            case "radialdata":
                // A field of the game's radial data, e.g. its "release to use" setting.
                string[] f = arg.Split(' ', 2);
                System.Reflection.FieldInfo field = typeof(Valheim.UI.RadialData).GetField(f[0]) ?? throw new ArgumentException("no RadialData field " + f[0]);
                // Convert.ChangeType with the invariant culture turns text such as "True" or "0.5"
                // into the field's type. A name with no value leaves f with one element, and the
                // line fails.
                field.SetValue(Valheim.UI.RadialData.SO, Convert.ChangeType(f[1], field.FieldType, CultureInfo.InvariantCulture));
                Engine.Frame();
                break;
            case "destroy":
                UnityEngine.Object.Destroy(GameObject.Find(arg) ?? throw new ArgumentException("no game object '" + arg + "'"));
                Engine.Frame();
                break;
            case "print": Print(); break;
            default: throw new ArgumentException("unknown command '" + cmd + "'");
        }
    }

    /// <summary>"LeftAlt+G" or "LeftAlt G": KeyCode names ignoring case, a lone digit as AlphaN.</summary>
    static List<KeyCode> Keys(string text)
    {
        var keys = new List<KeyCode>();
        foreach (string part in text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // "+" and space both separate keys and empty parts are dropped, so "LeftAlt + 1" gives
            // LeftAlt and Alpha1.
            string name = part.Length == 1 && char.IsDigit(part[0]) ? "Alpha" + part : part;
            if (!Enum.TryParse(name, true, out KeyCode k)) throw new ArgumentException("unknown key '" + part + "'");
            keys.Add(k);
        }
        return keys;
    }

    static KeyCode Button(string name)
    {
        switch (name.ToLowerInvariant())
        {
            // An empty name means the left button.
            case "": case "left": return KeyCode.Mouse0;
            case "right": return KeyCode.Mouse1;
            case "middle": return KeyCode.Mouse2;
            default: throw new ArgumentException("unknown mouse button '" + name + "'");
        }
    }

    static KeyCode KeyOf(char ch)
    {
        // This relies on KeyCode.A to Z and Alpha0 to 9 being consecutive. 'b' gives A + 1 = B.
        // Upper case maps to the same key, and no Shift is pressed.
        if (ch >= 'a' && ch <= 'z') return KeyCode.A + (ch - 'a');
        if (ch >= 'A' && ch <= 'Z') return KeyCode.A + (ch - 'A');
        if (ch >= '0' && ch <= '9') return KeyCode.Alpha0 + (ch - '0');
        return ch == ' ' ? KeyCode.Space : KeyCode.None;
    }

    /// <summary>
    /// Numbers are parsed with the invariant culture, so "1.5" works under any locale. Too few
    /// numbers makes the caller's index fail, which is reported for that line.
    /// </summary>
    static float[] Numbers(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>A point given from the top left (as the screen print shows rects) in Input's bottom-left coordinates.</summary>
    static Vector2 ScreenPoint(string text)
    {
        float[] n = Numbers(text);
        // Example with a 1080-pixel-high screen: "move 100 50" gives (100, 1030).
        return new Vector2(n[0], UnityEngine.Screen.height - n[1]);
    }

    /// <summary>"Section/Key value": sets a setting of the first plugin that has it, as the config manager would.</summary>
    static void Set(string arg)
    {
        string[] p = arg.Split(' ', 2);
        string[] def = p[0].Split('/');
        // Plugins are searched in PluginInfos order, skipping those without an instance. Section
        // and key must match exactly, including case. Text without a "/" makes def[1] fail.
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            if (info.Instance == null) continue;
            ConfigFile cfg = info.Instance.Config;
            foreach (ConfigDefinition d in cfg.Keys.ToList())
                if (d.Section == def[0] && d.Key == def[1]) { cfg[d].SetSerializedValue(p.Length > 1 ? p[1] : ""); return; }
        }
        throw new ArgumentException("no setting " + p[0]);
    }

    static void Print()
    {
        // Print runs no frame, so it shows the state left by the previous command.
        System.Console.WriteLine("=== screen (frame " + Time.frameCount + ", mouse " + Engine.MousePosition + ") ===");
        foreach (string l in GUIRecord.Lines()) System.Console.WriteLine("  " + l);
        System.Console.WriteLine(GameWorld.ScreenText());
        // The keyboard as the Input System sees it, for readers of Keyboard.current.
        var held = UnityEngine.InputSystem.Keyboard.current.allKeys.Where(k => k.isPressed).Select(k => k.keyCode.ToString());
        System.Console.WriteLine("Input System keys held: " + string.Join(" ", held));
        System.Console.WriteLine("=== end ===");
    }
}
