/*
 * Turns KeyCode presses into Input System keyboard state events. Press maps the KeyCode to a Key,
 * marks the key in the down set, sends a pressed state and records a Hold. Tick counts non-sticky
 * holds down and releases each key after HoldFrames ticks, while sticky holds wait for Release. A
 * key goes up only once no hold for it remains, so overlapping presses keep it down. ScrollBlocker
 * and the three Harmony postfixes zero the mouse wheel, for both the Input System and the legacy
 * Input API, while RadialEditor.MouseOverWindow is true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace RadialHub
{
    // Synthesizes real keyboard events for the hotkey injection, for code that
    // polls Keyboard.current directly. Events are queued for the next input
    // update, and a tapped key stays pressed for a few frames so it is seen.
    internal static class VirtualKeyboard
    {
        /// <summary>
        /// Number of Tick calls a non-sticky hold lasts.
        /// </summary>
        private const int HoldFrames = 3;
        private static readonly List<Hold> holds = new List<Hold>();
        private static readonly HashSet<Key> down = new HashSet<Key>();
        /// <summary>
        /// Keys released in releasedFrame. Their release events are not applied before the next
        /// input update, so later events of the same frame, copied from the device, still show
        /// them pressed and must write them up again.
        /// </summary>
        private static readonly HashSet<Key> released = new HashSet<Key>();
        private static int releasedFrame = -1;
        /// <summary>
        /// Cached mapping method; while the lookup returns null it is tried again on every call.
        /// </summary>
        private static MethodInfo gameMapper;

        public static void Press(KeyCode kc, bool sticky = false)
        {
            if (!TryMap(kc, out Key key))
            {
                Plugin.Warn("Cannot send " + kc + ": no matching keyboard key (mouse buttons are not supported).", true);
                return;
            }
            if (Keyboard.current == null)
            {
                Plugin.Warn("No keyboard device found, cannot send shortcuts.", true);
                return;
            }
            // The key joins down before Send, so the event carries it together with the other
            // pressed keys.
            down.Add(key);
            Send(key, true);
            // Every Press adds its own Hold, even for a key that is already down.
            holds.Add(new Hold { key = key, framesLeft = HoldFrames, sticky = sticky });
        }

        // The game's own keycode-to-key mapping where reachable, otherwise
        // mapped by name; Return maps to Enter in the Input System.
        private static bool TryMap(KeyCode kc, out Key key)
        {
            key = 0;
            try
            {
                if (gameMapper == null) gameMapper = AccessTools.Method(typeof(ZInput), "TryKeyCodeToKey", new[] { typeof(KeyCode), typeof(Key).MakeByRefType() });
                if (gameMapper != null)
                {
                    // Invoke fills args[1] with the out value; a zero Key counts as no mapping,
                    // and the name fallback is used instead.
                    object[] args = { kc, (Key)0 };
                    if ((bool)gameMapper.Invoke(null, args))
                    {
                        key = (Key)args[1];
                        if (key != 0) return true;
                    }
                }
            }
            catch (Exception) { }
            string name = kc.ToString();
            if (name == "LeftControl") name = "LeftCtrl";
            else if (name == "RightControl") name = "RightCtrl";
            else if (name == "Return") name = "Enter";
            else if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            return Enum.TryParse(name, out key) && key != 0;
        }

        public static void Tick()
        {
            // Iterating backwards keeps the indices valid while holds are removed.
            for (int i = holds.Count - 1; i >= 0; i--)
            {
                if (holds[i].sticky) continue;
                // With framesLeft 3, the first two ticks decrement it to 2 and 1, and the third
                // reaches 0 and releases the key.
                if (--holds[i].framesLeft > 0) continue;
                Key k = holds[i].key;
                holds.RemoveAt(i);
                ReleaseKey(k);
            }
        }

        // Ends the sticky holds of a key started with Press(kc, true).
        public static void Release(KeyCode kc)
        {
            if (!TryMap(kc, out Key key)) return;
            for (int i = holds.Count - 1; i >= 0; i--)
                if (holds[i].sticky && holds[i].key == key) { holds.RemoveAt(i); ReleaseKey(key); }
        }

        private static void ReleaseKey(Key key)
        {
            // The key stays down while any hold of it remains.
            if (holds.Exists(h => h.key == key)) return; // another hold still active
            down.Remove(key);
            if (releasedFrame != Time.frameCount) { released.Clear(); releasedFrame = Time.frameCount; }
            released.Add(key);
            Send(key, false);
        }

        private static void Send(Key key, bool pressed)
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            // State event with every currently pressed key set, so simultaneously
            // active injected holds do not overwrite each other.
            using (StateEvent.From(kb, out InputEventPtr ptr))
            {
                foreach (Key k in down)
                    kb[k].WriteValueIntoEvent(1f, ptr);
                if (releasedFrame == Time.frameCount)
                    foreach (Key k in released)
                        if (!down.Contains(k)) kb[k].WriteValueIntoEvent(0f, ptr);
                // On release the key has already left down, so it is written as 0 while the other
                // pressed keys stay at 1.
                kb[key].WriteValueIntoEvent(pressed ? 1f : 0f, ptr);
                // The event is queued, so it takes effect at the next input update, not
                // immediately.
                InputSystem.QueueEvent(ptr);
            }
        }

        private class Hold
        {
            public Key key;
            public int framesLeft;
            public bool sticky;
        }
    }

    // Keeps the mouse wheel away from the game while the mouse is over the
    // editor window: an InputSystem.onEvent observer zeroes the scroll of every
    // incoming mouse state or delta event.
    internal static class ScrollBlocker
    {
        /// <summary>
        /// Routes already logged, so each route is reported only once.
        /// </summary>
        private static readonly HashSet<string> noted = new HashSet<string>();
        private static bool installed;

        public static void Note(string route)
        {
            if (noted.Add(route)) Plugin.Verbose("Mouse wheel over the editor: blocked for " + route);
        }

        public static void Install()
        {
            // Guards against subscribing the handler more than once.
            if (installed) return;
            installed = true;
            InputSystem.onEvent += OnEvent;
        }

        private static void OnEvent(InputEventPtr eventPtr, InputDevice device)
        {
            if (!RadialEditor.MouseOverWindow) return;
            if (!(device is UnityEngine.InputSystem.Mouse mouse)) return;
            // State or delta events of the mouse
            bool state = eventPtr.IsA<StateEvent>();
            if (!state && !eventPtr.IsA<DeltaStateEvent>()) return;
            try
            {
                // The scroll value inside the event is overwritten before the device processes it;
                // write failures are ignored, and only state events are noted in the log.
                mouse.scroll.WriteValueIntoEvent(Vector2.zero, eventPtr);
                if (state) Note("Input System mouse events");
            }
            catch (Exception) { }
        }
    }

    // Same for consumers of the legacy Input API: the wheel reads through
    // Input.mouseScrollDelta and the "Mouse ScrollWheel" axis report zero.
    [HarmonyPatch(typeof(UnityEngine.Input), "mouseScrollDelta", MethodType.Getter)]
    internal static class Patch_MouseScrollDelta
    {
        private static void Postfix(ref Vector2 __result)
        {
            // Only nonzero readings are zeroed and noted, so nothing is logged while the wheel is
            // still.
            if (!RadialEditor.MouseOverWindow || __result == Vector2.zero) return;
            ScrollBlocker.Note("Input.mouseScrollDelta");
            __result = Vector2.zero;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetAxis", new Type[] { typeof(string) })]
    internal static class Patch_GetAxis
    {
        private static void Postfix(string axisName, ref float __result)
        {
            // The axis name must match exactly, including case.
            if (__result == 0f || !RadialEditor.MouseOverWindow || axisName != "Mouse ScrollWheel") return;
            ScrollBlocker.Note("Input.GetAxis(Mouse ScrollWheel)");
            __result = 0f;
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Input), "GetAxisRaw", new Type[] { typeof(string) })]
    internal static class Patch_GetAxisRaw
    {
        private static void Postfix(string axisName, ref float __result)
        {
            // Same rule as the GetAxis postfix, applied to the raw axis reading.
            if (__result == 0f || !RadialEditor.MouseOverWindow || axisName != "Mouse ScrollWheel") return;
            ScrollBlocker.Note("Input.GetAxisRaw(Mouse ScrollWheel)");
            __result = 0f;
        }
    }
}
