// Stand-in for the game's input wrapper ZInput: named buttons bound to keys through Input System
// actions, read through Unity's legacy Input so a key reaches the game the way the plugin's key gate
// sees it, plus the mouse reads the camera uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public enum ButtonState { Held = 0, Down = 1, Up = 2 }

    /// <summary>One named button; its keys are whatever its action's bindings name now (rebinding included).</summary>
    public class ButtonDef
    {
        public string Name { get; }
        public InputAction ButtonAction { get; private set; }

        public ButtonDef(string name, params KeyCode[] keys)
        {
            Name = name;
            ButtonAction = new InputAction(name, keys.Select(k => KeyCodeToPath(k, false)).Where(p => p != null).ToArray());
        }

        public IEnumerable<KeyCode> Keys() =>
            ButtonAction.bindings.Select(b => PathToKeyCode(b.effectivePath)).Where(k => k != KeyCode.None);
    }

    public static ZInput instance;
    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static void Initialize()
    {
        instance = new ZInput();
        for (int i = 1; i <= 8; i++) instance.AddButton("Hotbar" + i, KeyCode.Alpha0 + i);
        instance.AddButton("Jump", KeyCode.Space);
        instance.AddButton("Use", KeyCode.E);
        instance.AddButton("Map", KeyCode.M);
        instance.AddButton("Sit", KeyCode.X);
        instance.AddButton("Inventory", KeyCode.Tab);
        instance.AddButton("Menu", KeyCode.Escape);
        instance.AddButton("JoyMenu", KeyCode.Escape);
        instance.AddButton("Attack", KeyCode.Mouse0);
        instance.AddButton("Block", KeyCode.Mouse1);
        instance.AddButton("OpenRadial", KeyCode.G);
        instance.AddButton("Forward", KeyCode.W);
        instance.AddButton("Backward", KeyCode.S);
        instance.AddButton("Left", KeyCode.A);
        instance.AddButton("Right", KeyCode.D);
        instance.AddButton("Run", KeyCode.LeftShift);
    }

    public void AddButton(string name, params KeyCode[] keys) => m_buttons[name] = new ButtonDef(name, keys);

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    static bool ButtonIn(string name, ButtonState state)
    {
        ButtonDef def = instance?.GetButtonDef(name);
        return def != null && def.Keys().Any(k => KeyIn(k, state));
    }

    static bool KeyIn(KeyCode key, ButtonState state) =>
        state == ButtonState.Down ? Input.GetKeyDown(key) : state == ButtonState.Up ? Input.GetKeyUp(key) : Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => ButtonIn(name, ButtonState.Held);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => ButtonIn(name, ButtonState.Down);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => ButtonIn(name, ButtonState.Up);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetButtonState(string name, ButtonState state) => ButtonIn(name, state);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetKeyStateLowLevel(KeyCode keyCode, ButtonState state) => KeyIn(keyCode, state);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Checked(key, logWarning) && Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Checked(key, logWarning) && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Checked(key, logWarning) && Input.GetKeyUp(key);

    static bool Checked(KeyCode key, bool logWarning)
    {
        if (key != KeyCode.None) return true;
        if (logWarning) Debug.LogWarning("ZInput: read of KeyCode.None");
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    /// <summary>The Input System key of a keyboard KeyCode, where the two spell it differently.</summary>
    public static bool TryKeyCodeToKey(KeyCode keyCode, out Key key)
    {
        key = Key.None;
        if (keyCode == KeyCode.None || keyCode >= KeyCode.Mouse0) return false;
        string name = keyCode.ToString();
        switch (keyCode)
        {
            case KeyCode.Return: name = "Enter"; break;
            case KeyCode.LeftControl: name = "LeftCtrl"; break;
            case KeyCode.RightControl: name = "RightCtrl"; break;
            case KeyCode.Numlock: name = "NumLock"; break;
            case KeyCode.Print: name = "PrintScreen"; break;
            case KeyCode.Menu: name = "ContextMenu"; break;
            case KeyCode.AltGr: name = "RightAlt"; break;
            case KeyCode.LeftCommand: case KeyCode.LeftWindows: name = "LeftMeta"; break;
            case KeyCode.RightCommand: case KeyCode.RightWindows: name = "RightMeta"; break;
        }
        if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
        else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);
        return Enum.TryParse(name, false, out key) && key != Key.None && Enum.IsDefined(typeof(Key), key);
    }

    /// <summary>The binding path of a key, "&lt;Keyboard&gt;/a"; literal gives the by-character form "&lt;Keyboard&gt;/#(a)"
    /// for letters and digits. Null for a key with no control.</summary>
    public static string KeyCodeToPath(KeyCode keyCode, bool literal)
    {
        switch (keyCode)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Mouse3: return "<Mouse>/backButton";
            case KeyCode.Mouse4: return "<Mouse>/forwardButton";
        }
        if (!TryKeyCodeToKey(keyCode, out Key key)) return null;
        string name = key.ToString();
        string control = name.StartsWith("Digit") ? name.Substring(5) : char.ToLowerInvariant(name[0]) + name.Substring(1);
        if (literal && control.Length == 1) control = "#(" + control + ")";
        return "<Keyboard>/" + control;
    }

    static Dictionary<string, KeyCode> keyOfPath;

    internal static KeyCode PathToKeyCode(string path)
    {
        if (path == null) return KeyCode.None;
        if (keyOfPath == null)
        {
            keyOfPath = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                foreach (string p in new[] { KeyCodeToPath(k, false), KeyCodeToPath(k, true) })
                    if (p != null && !keyOfPath.ContainsKey(p)) keyOfPath[p] = k;
        }
        return keyOfPath.TryGetValue(path, out KeyCode code) ? code : KeyCode.None;
    }
}
