// Stand-in for any other mod with a hotkey: one KeyboardShortcut setting, read every frame through
// Unity's legacy Input, through the game's ZInput and through the Input System, printing a line for
// each way that sees it, and one when the held shortcut is let go; it also reports the mouse wheel.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace OtherMod
{
    [BepInPlugin("example.othermod", "OtherMod", "1.0.0")]
    public class OtherModPlugin : BaseUnityPlugin
    {
        ConfigEntry<KeyboardShortcut> toggle;
        bool held;

        void Awake()
        {
            toggle = Config.Bind("Hotkeys", "Toggle", new KeyboardShortcut(KeyCode.Alpha1, KeyCode.LeftAlt), "Toggles the mod.");
        }

        void Update()
        {
            KeyboardShortcut shortcut = toggle.Value;
            if (shortcut.MainKey == KeyCode.None) return;
            if (Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey))
                System.Console.WriteLine("[OtherMod] Toggle (Input)");
            if (ZInput.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(k => ZInput.GetKey(k)))
                System.Console.WriteLine("[OtherMod] Toggle (ZInput)");
            if (DownInInputSystem(shortcut)) System.Console.WriteLine("[OtherMod] Toggle (Input System)");
            // The mouse wheel, as a mod that zooms something reads it.
            float axis = Input.GetAxis("Mouse ScrollWheel"), wheel = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
            if (axis != 0f || wheel != 0f) System.Console.WriteLine("[OtherMod] scroll: axis " + axis + ", Input System " + wheel);
            // A held shortcut counts as let go once its main key or a modifier is up.
            bool pressed = shortcut.IsPressed();
            if (held && !pressed) System.Console.WriteLine("[OtherMod] Toggle released (Input)");
            held = pressed;
        }

        /// <summary>The same test, read from Keyboard.current instead.</summary>
        static bool DownInInputSystem(KeyboardShortcut shortcut)
        {
            Keyboard keyboard = Keyboard.current;
            Key main = ToKey(shortcut.MainKey);
            if (keyboard == null || main == Key.None || !keyboard[main].wasPressedThisFrame) return false;
            return shortcut.Modifiers.All(k => ToKey(k) is Key m && m != Key.None && keyboard[m].isPressed);
        }

        /// <summary>The Input System key of a KeyCode, found by name; Key.None for keys it has no name for.</summary>
        static Key ToKey(KeyCode code)
        {
            string name = code.ToString();
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            else if (name.StartsWith("Keypad")) name = "Numpad" + name.Substring(6);
            else if (name == "Return") name = "Enter";
            name = name.Replace("Control", "Ctrl");
            return Enum.TryParse(name, false, out Key key) ? key : Key.None;
        }
    }
}
