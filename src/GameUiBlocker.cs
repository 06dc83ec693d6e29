/*
 * Records which input modules it switched off and on which EventSystem, so Set(true) and
 * Set(false) can be called repeatedly while the menu's state changes. Only modules that were
 * enabled get disabled and remembered, so Restore re-enables exactly those and leaves modules that
 * were already off untouched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RadialHub
{
    // While the radial is open, the enabled input modules of the current
    // EventSystem are disabled, so the game's own UI navigation does not act
    // as well. Restore enables them again.
    internal static class GameUiBlocker
    {
        private static EventSystem blockedSystem;
        private static readonly List<BaseInputModule> disabled = new List<BaseInputModule>();

        /// <summary>
        /// True from a successful Set(true) until the next Set(false) or an exception clears the
        /// state.
        /// </summary>
        public static bool Blocking => blockedSystem != null;

        public static void Set(bool block)
        {
            try
            {
                if (block)
                {
                    EventSystem es = EventSystem.current;
                    if (es == null) return;

                    // Repeating Set(true) on the same system does nothing; if EventSystem.current
                    // has changed, the old system's modules are restored first.
                    if (es == blockedSystem) return; // already blocked
                    if (blockedSystem != null) Restore();

                    foreach (BaseInputModule m in es.GetComponents<BaseInputModule>())
                    {
                        if (m == null || !m.enabled) continue;
                        m.enabled = false;
                        disabled.Add(m);
                    }
                    blockedSystem = es;
                }
                else if (blockedSystem != null || disabled.Count > 0)
                {
                    Restore();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not switch the game's UI input: " + e.Message);
                // The bookkeeping is cleared so the next Set starts from an empty state.
                disabled.Clear();
                blockedSystem = null;
            }
        }

        private static void Restore()
        {
            foreach (BaseInputModule m in disabled)
                if (m != null) m.enabled = true;
            disabled.Clear();
            blockedSystem = null;
        }
    }
}
