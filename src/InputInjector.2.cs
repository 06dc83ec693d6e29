using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Unity.Collections;

namespace RadialHub
{
    /// <summary>
    /// Queues key presses addressed to the game and sends them through the input system's keyboard device, so they reach
    /// the game like the player's own presses. Taps last a few frames; held presses stay down until released.
    /// </summary>
    internal static class InputInjector
    {
        // keys pressed, held and released this frame
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        /// <summary>
        /// Down and Up last one frame and are cleared by BeginFrame. Held persists until the key is
        /// released.
        /// </summary>
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        /// <summary>
        /// Taps are collected until the next BeginFrame. Duplicates stay in the list, and each one
        /// sends its own press.
        /// </summary>
        static readonly List<KeyCode> queue = new List<KeyCode>();
        static readonly List<KeyCode> release = new List<KeyCode>();
        static readonly List<KeyCode> holdStart = new List<KeyCode>();
        static readonly List<KeyCode> holdEnd = new List<KeyCode>();
        static readonly HashSet<KeyCode> sustained = new HashSet<KeyCode>();

        // Queues one press for the next frame (a short tap, so hold-based shortcuts trip).
        public static void Tap(IEnumerable<KeyCode> keys)
        {
            queue.AddRange(keys);
        }

        // Queues a press that stays down until HoldEnd().
        public static void HoldStart(IEnumerable<KeyCode> keys) { holdStart.AddRange(keys); }
        public static void HoldEnd(IEnumerable<KeyCode> keys) { holdEnd.AddRange(keys); }

        // Starts a frame: releases what the previous frame tapped, arms this frame's tap.
        public static void BeginFrame()
        {
            Down.Clear();
            Up.Clear();

            // Last frame's taps are released before new ones are armed. A key tapped on two frames
            // in a row ends up in both Up and Down, and stays in Held.
            foreach (var key in release)
            {
                Held.Remove(key);
                Up.Add(key);
            }
            release.Clear();

            foreach (var key in queue)
            {
                Down.Add(key);
                Held.Add(key);
                release.Add(key);
                VirtualKeyboard.Press(key);
            }
            queue.Clear();

            // held presses: down stays until HoldEnd
            foreach (var key in holdStart)
            {
                // Add returns false for a key that is already held, so repeated HoldStart calls do
                // not stack presses.
                if (sustained.Add(key))
                {
                    Down.Add(key);
                    Held.Add(key);
                    VirtualKeyboard.Press(key, true);
                }
            }
            holdStart.Clear();
            // Processed after holdStart, so a start and an end queued for the same frame press and
            // release the key within that frame.
            foreach (var key in holdEnd)
            {
                if (sustained.Remove(key))
                {
                    Held.Remove(key);
                    Up.Add(key);
                    VirtualKeyboard.Release(key);
                }
            }
            holdEnd.Clear();

            // Runs after this frame's presses, so a new tap already counts down once here.
            VirtualKeyboard.Tick();
        }
    }

    // Sends keyboard events through the input system itself, as state events queued on the current keyboard device.
    internal static class VirtualKeyboard
    {
        class Hold { public UnityEngine.InputSystem.Key key; public int framesLeft; public bool sticky; }
        static readonly List<Hold> holds = new List<Hold>();
        /// <summary>
        /// With 3, a tap pressed in one BeginFrame counts 3→2, then 2→1 and 1→0 in the next two,
        /// and its release is sent in the second following BeginFrame. InputInjector.Up already
        /// reports the key on the first following frame.
        /// </summary>
        const int HoldFrames = 3; // GetKeyDown lives for a single frame, the key stays down several frames so every reader catches it

        public static void Press(KeyCode kc, bool sticky = false)
        {
            UnityEngine.InputSystem.Key key;
            if (!TryMap(kc, out key))
            {
                // An unmappable key only produces a warning. Nothing is sent or tracked.
                Plugin.Warn("Cannot send " + kc + ": no matching keyboard key (mouse buttons are not supported).", true);
                return;
            }
            if (Keyboard.current == null)
            {
                Plugin.Warn("No keyboard device found, cannot send shortcuts.", true);
                return;
            }
            Send(key, true);
            holds.Add(new Hold { key = key, framesLeft = HoldFrames, sticky = sticky });
        }

        static MethodInfo gameMapper;

        // The game's own mapping first, so the two sides agree about a key. The name based mapping below is the fallback.
        static bool TryMap(KeyCode kc, out UnityEngine.InputSystem.Key key)
        {
            // 0 is the no-key value. A mapping that yields it counts as failed.
            key = 0;
            try
            {
                if (gameMapper == null)
                    gameMapper = AccessTools.Method(typeof(ZInput), "TryKeyCodeToKey", new Type[] { typeof(KeyCode), typeof(UnityEngine.InputSystem.Key).MakeByRefType() });
                if (gameMapper != null)
                {
                    // Invoke writes the out parameter back into args[1].
                    object[] args = { kc, (UnityEngine.InputSystem.Key)0 };
                    if ((bool)gameMapper.Invoke(null, args))
                    {
                        key = (UnityEngine.InputSystem.Key)args[1];
                        if (key != 0) return true;
                    }
                }
            }
            catch (Exception) { }

            var name = kc.ToString();
            // The input system's Key names differ from KeyCode's. For example, Alpha7 becomes
            // Digit7 and Return becomes Enter.
            if (name == "LeftControl") name = "LeftCtrl";
            else if (name == "RightControl") name = "RightCtrl";
            else if (name == "Return") name = "Enter";
            else if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            // Case-sensitive parse of the adjusted KeyCode name.
            return Enum.TryParse(name, out key) && key != 0;
        }

        // Releases taps whose frames have run out
        public static void Tick()
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = holds.Count - 1; i >= 0; i--)
            {
                if (holds[i].sticky) continue; // held down until Release
                if (--holds[i].framesLeft <= 0)
                {
                    Send(holds[i].key, false);
                    holds.RemoveAt(i);
                }
            }
        }

        public static void Release(KeyCode kc)
        {
            UnityEngine.InputSystem.Key key;
            if (!TryMap(kc, out key)) return;
            // Removes every sticky hold on this key. Taps on the same key keep running.
            for (int i = holds.Count - 1; i >= 0; i--)
            {
                if (holds[i].sticky && holds[i].key == key)
                {
                    Send(key, false);
                    holds.RemoveAt(i);
                }
            }
        }

        static void Send(UnityEngine.InputSystem.Key key, bool pressed)
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            InputEventPtr eventPtr;
            // The event starts as a copy of the keyboard's current state, and only this one key is
            // changed, so the other keys keep their present values.
            using (StateEvent.From(kb, out eventPtr, Allocator.Temp))
            {
                InputControlExtensions.WriteValueIntoEvent(kb[key], pressed ? 1f : 0f, eventPtr);
                UnityEngine.InputSystem.InputSystem.QueueEvent(eventPtr);
            }
        }
    }

    // Self-check for the injection path: logs whether Input.GetKeyDown sees the keys pressed this frame.
    internal class InjectionProbe : MonoBehaviour
    {
        void Update()
        {
            if (InputInjector.Down.Count == 0) return;
            // Logs once per injected key on every frame that has any.
            foreach (var key in new List<KeyCode>(InputInjector.Down))
            {
                if (Input.GetKeyDown(key))
                    Plugin.Verbose("Probe: Input.GetKeyDown(" + key + ") sees the injected key");
                else
                    Plugin.Log.LogWarning("Probe: Input.GetKeyDown(" + key + ") does NOT see the injected key (patch ineffective)");
            }
        }
    }
}
