using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace RadialHub
{
    // While a RadialHub surface is open the cursor must not click the game's UI behind it, so its event system's input modules
    // are switched off while ours is open, which also cuts hover, scrolling and controller input.
    internal static class GameUiBlocker
    {
        static EventSystem blockedSystem;

        /// <summary>
        /// True while input modules are recorded as disabled.
        /// </summary>
        public static bool Blocking { get { return blockedSystem != null; } }

        public static void Set(bool block)
        {
            try
            {
                if (block)
                {
                    var system = EventSystem.current;
                    if (system == null) return;
                    // Blocking the same system again is a no-op, so modules are not recorded
                    // twice.
                    if (system == blockedSystem) return;
                    if (blockedSystem != null) Restore(); // the event system changed between scenes
                    foreach (var module in system.GetComponents<BaseInputModule>())
                    {
                        // Only modules that are enabled now are disabled and recorded, so Restore
                        // turns back on just those and leaves the ones that were already off.
                        if (module == null || !module.enabled) continue;
                        module.enabled = false;
                        disabled.Add(module);
                    }
                    blockedSystem = system;
                }
                else if (blockedSystem != null || disabled.Count > 0)
                {
                    Restore();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not switch the game's UI input: " + ex.Message);
                // The record is dropped, so a later Set(false) re-enables nothing that was
                // disabled before the failure.
                disabled.Clear();
                blockedSystem = null;
            }
        }

        static void Restore()
        {
            foreach (var module in disabled)
                if (module != null) module.enabled = true;
            disabled.Clear();
            blockedSystem = null;
        }

        static readonly List<BaseInputModule> disabled = new List<BaseInputModule>();
    }
}
