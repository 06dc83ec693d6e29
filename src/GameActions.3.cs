/*
 * Finds the game's Emote class and Emotes enum by name, caches them, and lets callers check or
 * perform an emote given its name. CheckEmote and TryEmote both run Init and then parse the name
 * against the enum; TryEmote then calls the static DoEmote with the parsed value. Every failure
 * comes back as false plus an error message, never as an exception.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace RadialHub
{
    // Runtime access to the game's emote system. Looking the type up by name happens once, not per frame.
    internal static class GameActions
    {
        /// <summary>
        /// Both stay null until found, so Init retries the search on each call until the types
        /// appear.
        /// </summary>
        static Type emoteClass;
        static Type emotesEnum;

        // Finds one of the game's own types by simple name in the game's assembly.
        static Type FindGameType(string simpleName)
        {
            Type[] types;
            try { types = typeof(Player).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            foreach (var t in types)
                if (t != null && t.Name == simpleName) return t;
            return null;
        }

        static bool Init()
        {
            if (emoteClass == null) emoteClass = FindGameType("Emote");
            if (emotesEnum == null) emotesEnum = FindGameType("Emotes");
            // Emotes must also be an enum, because TryParse hands it to Enum.Parse.
            return emoteClass != null && emotesEnum != null && emotesEnum.IsEnum;
        }

        static string ValidNames()
        {
            // Only the listing leaves "Count" out; TryParse still accepts that name.
            return string.Join(", ", Array.FindAll(Enum.GetNames(emotesEnum), n => n != "Count"));
        }

        // whether an emote name resolves, without performing it
        public static bool CheckEmote(string name, out string error)
        {
            error = null;
            try
            {
                if (!Init()) { error = "the game's emote system was not found"; return false; }
                object value;
                if (!TryParse(name, out value)) { error = "unknown emote '" + name + "'. Valid emotes: " + ValidNames(); return false; }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        static bool TryParse(string name, out object value)
        {
            value = null;
            // The name is trimmed and matched ignoring case; Enum.Parse also accepts a numeric
            // string even without a matching member. A null name throws here, and the callers'
            // catch turns that into the error message.
            try { value = Enum.Parse(emotesEnum, name.Trim(), true); return true; }
            catch (ArgumentException) { return false; }
        }

        public static bool TryEmote(string name, out string error)
        {
            error = null;
            try
            {
                if (!Init()) { error = "the game's emote system was not found"; return false; }
                object value;
                if (!TryParse(name, out value)) { error = "unknown emote '" + name + "'. Valid emotes: " + ValidNames(); return false; }
                // DoEmote is looked up on every call, unlike the cached types, and must take
                // exactly one Emotes parameter.
                var method = AccessTools.Method(emoteClass, "DoEmote", new Type[] { emotesEnum });
                if (method == null) { error = "Emote.DoEmote not found"; return false; }
                method.Invoke(null, new object[] { value });
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }
    }
}
