/*
 * Hooks input reads with Harmony postfixes that pass each original bool result through KeyGate and
 * write back its answer. Every patch class finds its targets by reflection in Find; Prepare skips
 * the class when nothing is found, so a game lacking these methods loads without those patches,
 * and TargetMethod(s) returns the same lookup. ZInput button and key reads go to FilterButton and
 * FilterZInputKey, InputAction polling to FilterAction, and a prefix on Player.UseHotbarItem only
 * writes a diagnostic line.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RadialHub
{
    // The game's own input wrapper.
    [HarmonyPatch]
    static class Patch_ZInputButtons
    {
        static List<MethodBase> Find()
        {
            List<MethodBase> found = new List<MethodBase>();
            // Only the overloads taking a single string are looked up.
            foreach (string name in new string[] { "GetButton", "GetButtonDown", "GetButtonUp" })
            {
                try
                {
                    MethodInfo m = AccessTools.Method(typeof(ZInput), name, new Type[] { typeof(string) });
                    // Only static methods returning bool are kept, since the postfix rewrites a
                    // bool result and takes no instance.
                    if (m != null && m.IsStatic && m.ReturnType == typeof(bool)) found.Add(m);
                }
                catch (Exception) { }
            }
            return found;
        }

        static bool Prepare()
        {
            // Find runs again for TargetMethods; both calls build the same list.
            return Find().Count > 0;
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            return Find();
        }

        static void Postfix(string name, ref bool __result)
        {
            // Harmony fills name from the patched method's parameter of that name and __result
            // with its return value.
            __result = KeyGate.FilterButton(name, __result);
        }
    }

    // ZInput.TryGetButtonState is filtered like the other button reads.
    [HarmonyPatch]
    static class Patch_ZInputButtonState
    {
        static MethodBase Find()
        {
            // Looked up by name without parameter types; any lookup exception leaves the patch
            // out.
            try { return AccessTools.Method(typeof(ZInput), "TryGetButtonState"); }
            catch (Exception) { return null; }
        }

        static bool Prepare()
        {
            return Find() != null;
        }

        static MethodBase TargetMethod()
        {
            return Find();
        }

        static void Postfix(string name, ref bool __result)
        {
            // The bool result is treated as the button's pressed state and filtered like the other
            // button reads.
            __result = KeyGate.FilterButton(name, __result);
        }
    }

    // Single key reads through ZInput.TryGetKeyStateLowLevel.
    [HarmonyPatch]
    static class Patch_ZInputKeyState
    {
        static MethodBase Find()
        {
            try { return AccessTools.Method(typeof(ZInput), "TryGetKeyStateLowLevel"); }
            catch (Exception) { return null; }
        }

        static bool Prepare()
        {
            return Find() != null;
        }

        static MethodBase TargetMethod()
        {
            return Find();
        }

        static void Postfix(KeyCode keyCode, ref bool __result)
        {
            // keyCode has to match the patched method's parameter name for Harmony to bind it.
            __result = KeyGate.FilterZInputKey(keyCode, __result);
        }
    }

    // The newer input system polls actions, not keys: its press queries and the `triggered` getter are
    // filtered by the keys of the action's bindings.
    [HarmonyPatch]
    static class Patch_InputActions
    {
        static List<MethodBase> Find()
        {
            List<MethodBase> found = new List<MethodBase>();
            foreach (string name in new string[] { "WasPressedThisFrame", "IsPressed", "WasReleasedThisFrame", "WasPerformedThisFrame", "WasCompletedThisFrame" })
            {
                try
                {
                    // Parameterless lookups by name; any method the InputAction type lacks is left
                    // out.
                    MethodInfo m = AccessTools.Method(typeof(InputAction), name);
                    if (m != null) found.Add(m);
                }
                catch (Exception) { }
            }
            try
            {
                // triggered is a property, so its getter is the patched method.
                MethodInfo m = AccessTools.PropertyGetter(typeof(InputAction), "triggered");
                if (m != null) found.Add(m);
            }
            catch (Exception) { }
            return found;
        }

        static bool Prepare()
        {
            return Find().Count > 0;
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            return Find();
        }

        static void Postfix(InputAction __instance, ref bool __result)
        {
            // All targets share this postfix; __instance is the action being polled.
            __result = KeyGate.FilterAction("InputAction", __instance, __result);
        }
    }

    // Diagnostics: in verbose sessions, a hotbar item used while the wheel is sending keys gets its caller
    // chain written down.
    [HarmonyPatch]
    static class Patch_ProbeHotbarUse
    {
        static MethodBase Find()
        {
            try { return AccessTools.Method(typeof(Player), "UseHotbarItem"); }
            catch (Exception) { return null; }
        }

        static bool Prepare()
        {
            return Find() != null;
        }

        static MethodBase TargetMethod()
        {
            return Find();
        }

        /// <summary>
        /// A prefix, so the line is written before the item is used; the method's result is not
        /// touched.
        /// </summary>
        static void Prefix()
        {
            KeyGate.ProbeGameAction("Player.UseHotbarItem");
        }
    }
}
