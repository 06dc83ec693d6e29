/*
 * Injects synthetic key presses on behalf of optional named owners. Tap, HoldStart and HoldEnd
 * only queue keys. BeginFrame must run once per frame before anything reads Down, Held and Up,
 * because it clears and refills those sets and forwards the presses and releases to
 * VirtualKeyboard. A tapped key is Down and Held in one frame and Up in the next, while a held key
 * stays Held until HoldEnd. An owner claim names who injected a key and expires OwnerSlack seconds
 * after the key was last active.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RadialHub
{
    // Keeps synthetic keys alive and sends the actual keyboard events for them
    // through VirtualKeyboard. Taps, hold starts and hold ends are queued and
    // applied once per frame in BeginFrame, which fills the Down/Held/Up sets.
    internal static class InputInjector
    {
        /// <summary>
        /// Seconds of unscaled time an owner claim outlives its last renewal.
        /// </summary>
        private const float OwnerSlack = 0.25f; // covers the one-frame gap between two queued keys
        private static readonly List<KeyValuePair<KeyCode, string>> queue = new List<KeyValuePair<KeyCode, string>>();
        /// <summary>
        /// Owner string for each claimed key; ownerUntil holds the unscaled time after which an
        /// idle claim is dropped.
        /// </summary>
        private static readonly Dictionary<KeyCode, string> owners = new Dictionary<KeyCode, string>();
        private static readonly Dictionary<KeyCode, float> ownerUntil = new Dictionary<KeyCode, float>();

        // Frame in which a key was last given an owner.
        public static int LastTapFrame = -1;
        /// <summary>
        /// Keys tapped in the previous BeginFrame; the next BeginFrame reports them Up and removes
        /// them from Held.
        /// </summary>
        private static readonly List<KeyCode> release = new List<KeyCode>();
        private static readonly List<KeyValuePair<KeyCode, string>> holdStart = new List<KeyValuePair<KeyCode, string>>();
        private static readonly List<KeyCode> holdEnd = new List<KeyCode>();
        // Keys held through HoldStart until HoldEnd.
        private static readonly HashSet<KeyCode> sustained = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();

        public static string OwnersText()
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<KeyCode, string> o in owners)
                parts.Add(o.Key + "->" + o.Value);
            return string.Join(", ", parts.ToArray());
        }

        public static void Tap(IEnumerable<KeyCode> keys, string owner = null)
        {
            foreach (KeyCode k in keys) queue.Add(new KeyValuePair<KeyCode, string>(k, owner));
        }

        public static void HoldStart(IEnumerable<KeyCode> keys, string owner = null)
        {
            foreach (KeyCode k in keys) holdStart.Add(new KeyValuePair<KeyCode, string>(k, owner));
        }

        // True while any injected key has an owner.
        public static bool HasOwners => owners.Count > 0;

        public static string OwnerOf(KeyCode key) { return owners.TryGetValue(key, out string owner) ? owner : null; }

        // Renewable claim: while a key is held, its owner is refreshed each
        // frame, so the claim lasts until the key is let go.
        private static void SetOwner(KeyCode key, string owner)
        {
            // A null owner removes any existing claim, so an unowned tap on a key clears its
            // earlier owner.
            if (owner != null)
            {
                owners[key] = owner;
                ownerUntil[key] = Time.unscaledTime + OwnerSlack;
                LastTapFrame = Time.frameCount;
            }
            else
            {
                owners.Remove(key);
                ownerUntil.Remove(key);
            }
        }

        public static void HoldEnd(IEnumerable<KeyCode> keys)
        {
            holdEnd.AddRange(keys);
        }

        public static void BeginFrame()
        {
            Down.Clear();
            Up.Clear();

            foreach (KeyCode k in release)
            {
                Held.Remove(k);
                // A key tapped in frame 10 is in Down and Held during frame 10 and in Up during
                // frame 11.
                Up.Add(k); // Up() only after a press (last frame's Down)
            }
            release.Clear();

            foreach (KeyValuePair<KeyCode, string> pk in queue)
            {
                KeyCode k = pk.Key;
                Down.Add(k);
                Held.Add(k);
                release.Add(k);
                SetOwner(k, pk.Value);
                // A non-sticky press, which VirtualKeyboard releases by itself after a few Ticks.
                VirtualKeyboard.Press(k, false);
            }
            queue.Clear();

            foreach (KeyValuePair<KeyCode, string> pk in holdStart)
            {
                KeyCode k = pk.Key;
                // sustained.Add fails for a key that is already held, so a second HoldStart on it
                // is ignored, owner included.
                if (sustained.Add(k))
                {
                    Down.Add(k);
                    Held.Add(k);
                    SetOwner(k, pk.Value);
                    VirtualKeyboard.Press(k, true);
                }
            }
            holdStart.Clear();

            foreach (KeyCode k in holdEnd)
            {
                // HoldEnd for a key that was not started with HoldStart does nothing.
                if (sustained.Remove(k))
                {
                    Held.Remove(k);
                    Up.Add(k); // only after a press was reported
                    VirtualKeyboard.Release(k);
                }
            }
            holdEnd.Clear();

            // Tick runs after this frame's presses, so the new non-sticky holds already count this
            // frame.
            VirtualKeyboard.Tick();

            // Renew owners of sustained keys and drop claims on keys that nobody
            // holds or releases anymore, so a claim cannot block a key forever.
            foreach (KeyCode k in sustained)
                if (owners.ContainsKey(k)) ownerUntil[k] = Time.unscaledTime + OwnerSlack;
            // A claim is dropped only when its key is in none of Down, Held or Up and its deadline
            // has passed; a tap at t=5.0 is Up in the next frame and its claim goes once the time
            // exceeds 5.25.
            if (owners.Count > 0)
            {
                float now = Time.unscaledTime;
                List<KeyCode> stale = null;
                foreach (KeyCode k in owners.Keys)
                {
                    if (Down.Contains(k) || Held.Contains(k) || Up.Contains(k)) continue;
                    if (!ownerUntil.TryGetValue(k, out float until) || now > until)
                        (stale ?? (stale = new List<KeyCode>())).Add(k);
                }
                if (stale != null)
                    foreach (KeyCode k in stale) { owners.Remove(k); ownerUntil.Remove(k); }
            }
        }
    }

    /// <summary>
    /// Diagnostic component: in each frame with injected keys, it checks whether the legacy
    /// Input.GetKeyDown reports them and logs the result; this only means something after
    /// BeginFrame has run in the same frame.
    /// </summary>
    internal class InjectionProbe : MonoBehaviour
    {
        private void Update()
        {
            if (InputInjector.Down.Count == 0) return;
            foreach (KeyCode k in new List<KeyCode>(InputInjector.Down))
            {
                if (Input.GetKeyDown(k))
                    Plugin.Verbose("Probe: Input.GetKeyDown(" + k + ") sees the injected key");
                else
                    Plugin.Log.LogWarning("Probe: Input.GetKeyDown(" + k + ") does NOT see the injected key (patch ineffective)");
            }
        }
    }
}
