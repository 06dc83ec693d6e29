/*
 * Connects the radial menu to game input and to other mods' key settings. Harmony patches report
 * emote calls to KeyGate, block map mode changes while RadialEditor is open, and let KeyGate turn
 * true key-state reads from the Input System to false. KeyParser turns shortcut text into
 * KeyCodes. ModShortcuts reads keyboard settings from every loaded BepInEx plugin and resolves a
 * piece's keys in a fixed order: a keyless emote, then the linked setting, then the piece's own
 * text. The same rule drives tooltips, key lines, the one-second display cache and the fallback
 * refresh that copies linked keys into the piece.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using BepInEx;
using BepInEx.Configuration;

namespace RadialHub
{
	// Reports each call of Emote:DoEmote to the key gate.
	[HarmonyPatch]
	internal static class Patch_ProbeEmote
	{
		/// <summary>
		/// Any lookup exception becomes null, so a missing game method only disables this patch.
		/// </summary>
		private static MethodBase Find()
		{
			try { return AccessTools.Method("Emote:DoEmote"); } catch (Exception) { return null; }
		}
		/// <summary>
		/// Harmony skips the patch when Prepare returns false, so builds without the method load
		/// without errors.
		/// </summary>
		private static bool Prepare() { return Find() != null; }
		private static MethodBase TargetMethod() { return Find(); }
		private static void Prefix() { KeyGate.ProbeGameAction("Emote.DoEmote"); }
	}

	// The map mode does not change while the layout editor is open.
	[HarmonyPatch]
	internal static class Patch_NoMapInEditor
	{
		private static MethodBase Find()
		{
			try { return AccessTools.Method(typeof(Minimap), "SetMapMode"); } catch (Exception) { return null; }
		}
		private static bool Prepare() { return Find() != null; }
		private static MethodBase TargetMethod() { return Find(); }
		/// <summary>
		/// Returning false makes Harmony skip SetMapMode, so the map mode stays as it was while the
		/// editor is open.
		/// </summary>
		private static bool Prefix() { return !RadialEditor.IsOpen; }
	}

	// The game and other mods read input through the Input System package (ButtonControl.isPressed,
	// wasPressedThisFrame, wasReleasedThisFrame), so this one is needed to suppress keys held by the layout.
	// Only key controls are filtered, mouse buttons are left alone.
	[HarmonyPatch]
	internal static class Patch_InputSystemKeys
	{
		/// <summary>
		/// Collects whichever of the three getters exist; a getter that fails to resolve is left
		/// out and does not affect the others.
		/// </summary>
		private static List<MethodBase> Find()
		{
			var res = new List<MethodBase>();
			string[] names = { "isPressed", "wasPressedThisFrame", "wasReleasedThisFrame" };
			foreach (var n in names)
			{
				try
				{
					var m = AccessTools.PropertyGetter(typeof(ButtonControl), n);
					if (m != null) res.Add(m);
				}
				catch (Exception) { }
			}
			return res;
		}
		private static bool Prepare() { return Find().Count > 0; }
		private static IEnumerable<MethodBase> TargetMethods() { return Find(); }
		private static void Postfix(ButtonControl __instance, ref bool __result)
		{
			// Only true results are filtered, and nothing is changed while KeyGate is reading or
			// when KeyGate.AnyActive is false; the filter can only turn a press into no press.
			if (!__result || KeyGate.Reading || !KeyGate.AnyActive) return;
			var kc = __instance as KeyControl;
			if (kc == null) return; // mouse buttons and the rest
			KeyCode code;
			// Keys with no matching KeyCode are passed through unchanged.
			if (!KeyGate.TryKeyCode(kc.keyCode, out code)) return;
			__result = KeyGate.FilterSystem("Input System " + kc.keyCode, code, true);
		}
	}

	// Reads the text of a shortcut (e.g. LeftControl+M) into its KeyCodes.
	internal static class KeyParser
	{
		// friendly names for common keys
		private static readonly Dictionary<string, string> Alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{"ctrl","LeftControl"},{"control","LeftControl"},{"lctrl","LeftControl"},{"rctrl","RightControl"},
			{"alt","LeftAlt"},{"lalt","LeftAlt"},{"ralt","RightAlt"},
			{"shift","LeftShift"},{"lshift","LeftShift"},{"rshift","RightShift"},
			{"esc","Escape"},{"enter","Return"},{"del","Delete"},{"ins","Insert"},{"pgup","PageUp"},{"pgdn","PageDown"},{"pgdown","PageDown"}
		};

		/// <summary>
		/// Parsing stops at the first bad part and returns false with a message, so keys holds only
		/// the parts read before that error. Example: "ctrl + 1" splits into "ctrl" and "1", which
		/// become LeftControl and Alpha1.
		/// </summary>
		public static bool TryParse(string text, out List<KeyCode> keys, out string error)
		{
			keys = new List<KeyCode>();
			error = null;
			if (string.IsNullOrWhiteSpace(text)) { error = "no keys given"; return false; }
			var parts = text.Split('+');
			foreach (var raw in parts)
			{
				var p = raw.Trim();
				// Catches text such as "A++B" or a trailing "+", which give empty parts.
				if (p.Length == 0) { error = "empty part (check the '+' signs)"; return false; }
				string alias;
				if (Alias.TryGetValue(p, out alias)) p = alias;
				else if (p.Length == 1 && char.IsDigit(p[0])) p = "Alpha" + p;
				KeyCode k;
				// KeyCode.None is rejected even though its name parses.
				if (!Enum.TryParse(p, true, out k) || k == KeyCode.None) { error = "unknown key '" + raw.Trim() + "'"; return false; }
				keys.Add(k);
			}
			return true;
		}
	}

	// Shortcuts that installed mods have registered through BepInEx, so they can be browsed and linked.
	internal class ModShortcut
	{
		public string modId;
		public string modName;
		public string section;
		public string key;
		public string description;
		/// <summary>
		/// Holds modifiers first and the main key last, the order TryGetKeys uses.
		/// </summary>
		public List<KeyCode> keys = new List<KeyCode>();
		public bool isMouse;

		public string Current { get { return keys.Count == 0 ? "not set" : ModShortcuts.Join(keys); } }

		// Short action name for the table: first line of the setting description, else the section
		public string Action
		{
			get
			{
				// Example: "Toggle map\nSecond line" gives "Toggle map". A null or blank
				// description falls back to the section name.
				string d = (description ?? "").Trim();
				int nl = d.IndexOf('\n');
				if (nl >= 0) d = d.Substring(0, nl).Trim();
				if (d.Length > 0) return d;
				return section;
			}
		}
	}

	internal static class ModShortcuts
	{
		/// <summary>
		/// Produces text such as "LeftControl + M". KeyParser reads this back because it trims each
		/// part, which is what allows RefreshFallbacks to store it as fallback text.
		/// </summary>
		public static string Join(List<KeyCode> keys)
		{
			return string.Join(" + ", keys.ConvertAll(k => k.ToString()).ToArray());
		}

		public static bool HasMouse(List<KeyCode> keys)
		{
			foreach (var k in keys)
				if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) return true;
			return false;
		}

		// Reads the current keys of a BepInEx setting. true if the setting is a key type at all.
		private static bool TryGetKeys(ConfigEntryBase entry, out List<KeyCode> keys)
		{
			// An unset KeyboardShortcut or KeyCode still returns true with an empty list, which
			// keeps "not set" apart from "not a key setting".
			keys = null;
			var type = entry.SettingType;
			if (type == typeof(KeyboardShortcut))
			{
				var ks = (KeyboardShortcut)entry.BoxedValue;
				keys = new List<KeyCode>();
				if (ks.MainKey != KeyCode.None)
				{
					keys.AddRange(ks.Modifiers);
					keys.Add(ks.MainKey);
				}
				return true;
			}
			if (type == typeof(KeyCode))
			{
				var k = (KeyCode)entry.BoxedValue;
				keys = new List<KeyCode>();
				if (k != KeyCode.None) keys.Add(k);
				return true;
			}
			return false;
		}

		public static List<ModShortcut> ReadAll()
		{
			var list = new List<ModShortcut>();
			foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
			{
				// Each plugin has its own try block, so one plugin whose settings throw is logged
				// and the others are still read.
				try
				{
					var plugin = info.Instance as BaseUnityPlugin;
					if (plugin == null) continue;
					var cfg = plugin.Config;
					foreach (var def in cfg.Keys)
					{
						var entry = cfg[def];
						List<KeyCode> keys;
						if (!TryGetKeys(entry, out keys)) continue;
						list.Add(new ModShortcut
						{
							modId = info.Metadata.GUID,
							modName = info.Metadata.Name,
							section = def.Section,
							key = def.Key,
							description = entry.Description != null ? entry.Description.Description : "",
							keys = keys,
							isMouse = HasMouse(keys)
						});
					}
				}
				catch (Exception e)
				{
					Plugin.Verbose("Could not read the settings of a mod: " + e.Message);
				}
			}
			// Sorted by mod name, then by setting key, ignoring case.
			list.Sort(delegate(ModShortcut a, ModShortcut b)
			{
				int c = string.Compare(a.modName, b.modName, StringComparison.OrdinalIgnoreCase);
				if (c != 0) return c;
				return string.Compare(a.key, b.key, StringComparison.OrdinalIgnoreCase);
			});
			return list;
		}

		// Finds the keys currently set for an entry that is linked to a mod's shortcut.
		// Returns false if the link cannot be resolved (mod or setting missing).
		public static bool TryRead(EntryLink link, out List<KeyCode> keys, out string modName)
		{
			keys = null;
			modName = null;
			// Only the first setting whose section and key both match is used. Any exception, a
			// missing plugin instance or no matching setting gives false.
			if (link == null || string.IsNullOrEmpty(link.mod)) return false;
			BepInEx.PluginInfo info;
			if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(link.mod, out info)) return false;
			modName = info.Metadata.Name;
			try
			{
				var plugin = info.Instance as BaseUnityPlugin;
				if (plugin == null) return false;
				var cfg = plugin.Config;
				foreach (var def in cfg.Keys)
				{
					if (def.Section != link.section || def.Key != link.key) continue;
					return TryGetKeys(cfg[def], out keys);
				}
			}
			catch (Exception) { }
			return false;
		}

		// Resolves the key list for dispatch: the linked mod's current keys first, fallback text otherwise.
		// A linked setting that is bound to the mouse is not supported, the entry then falls back to its own keys.
		public static bool ResolveKeys(Entry e, out List<KeyCode> keys, out string error)
		{
			string emote;
			// An emote: piece with empty keys and no link is a deliberate keyless piece, not a syntax error.
			if (e.link == null && string.IsNullOrWhiteSpace(e.keys) && GameActions.IsEmote(e.icon, out emote))
			{
				keys = new List<KeyCode>();
				error = null;
				return true;
			}
			List<KeyCode> linked;
			string mod;
			// A linked setting is used only if it exists, has at least one key and has no mouse
			// key. Example: a link bound to Mouse1 fails this test, so the piece's own text is
			// parsed.
			if (e.link != null && TryRead(e.link, out linked, out mod) && linked.Count > 0 && !HasMouse(linked))
			{
				keys = linked;
				error = null;
				return true;
			}
			return KeyParser.TryParse(e.keys, out keys, out error);
		}

		// Mod whose shortcut drives this entry right now (null if its own keys are used).
		public static string LinkedOwner(Entry e)
		{
			List<KeyCode> linked;
			string mod;
			// Uses the same test as the link branch of ResolveKeys, so this returns the mod
			// exactly when its keys are the ones dispatched.
			if (e.link != null && TryRead(e.link, out linked, out mod) && linked.Count > 0 && !HasMouse(linked))
				return e.link.mod;
			return null;
		}

		// Tooltip parts: title, description and key line
		public static void Tooltip(Entry e, out string title, out string body)
		{
			title = string.IsNullOrWhiteSpace(e.label) ? "(no name)" : e.label;
			string desc = null;
			string modName = null;
			bool missing = false;
			// missing is set only when the linked mod is not loaded. If the mod is loaded but the
			// setting is absent, the mod name is still shown.
			if (e.link != null && !string.IsNullOrEmpty(e.link.mod))
			{
				BepInEx.PluginInfo info;
				if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(e.link.mod, out info))
				{
					modName = info.Metadata.Name;
					try
					{
						var plugin = info.Instance as BaseUnityPlugin;
						if (plugin != null)
						{
							var cfg = plugin.Config;
							foreach (var def in cfg.Keys)
							{
								if (def.Section != e.link.section || def.Key != e.link.key) continue;
								var entry = cfg[def];
								if (entry.Description != null) desc = entry.Description.Description;
								break;
							}
						}
					}
					catch (Exception) { }
				}
				else missing = true;
			}
			// The piece's own description overrides the linked setting's description, and a
			// literal backslash-n in it becomes a line break.
			if (!string.IsNullOrWhiteSpace(e.description)) desc = e.description.Replace("\\n", "\n");
			// An emote: piece that has no description of its own still says what it does.
			string emote;
			if (string.IsNullOrWhiteSpace(desc) && GameActions.IsEmote(e.icon, out emote)) desc = "Plays the emote '" + emote + "'.";
			var sb = new System.Text.StringBuilder();
			if (!string.IsNullOrWhiteSpace(desc)) sb.Append(desc.Trim()).Append("\n\n");
			if (modName != null) sb.Append("Mod: <color=orange>").Append(modName).Append("</color>\n");
			else if (missing) sb.Append("<color=red>The mod this entry is linked to is not installed.</color>\n");
			sb.Append(KeysLine(e));
			// TrimEnd drops the trailing newlines left when KeysLine is empty.
			body = sb.ToString().TrimEnd();
		}

		// Key line for a piece. Empty when there is nothing to say (an emote: piece with no own keys and no link).
		public static string KeysLine(Entry e)
		{
			List<KeyCode> keys;
			string error;
			// Parse errors appear in red in the tooltip and do not throw.
			if (!ResolveKeys(e, out keys, out error)) return "<color=red>Keys: " + error + "</color>";
			if (keys.Count == 0) return "";
			return "Keys: <color=orange>" + Join(keys) + "</color>";
		}

		private class Cached { public string text; public float time; }
		private static readonly Dictionary<string, Cached> cache = new Dictionary<string, Cached>();

		// Text shown next to an entry that is linked to a mod's shortcut
		public static string DisplayFor(Entry e)
		{
			if (e.link == null) return "";
			// The fallback text is part of the key, so editing a piece's keys misses the old cache
			// entry and is shown at once.
			var cacheKey = e.link.mod + "|" + e.link.section + "|" + e.link.key + "|" + e.keys;
			float now = Time.unscaledTime;
			Cached c;
			// Cached text is reused for one second of unscaled time, which also advances when the
			// game's time scale is zero, so the plugin configs are scanned at most about once a
			// second per link.
			if (cache.TryGetValue(cacheKey, out c) && now - c.time < 1f) return c.text;
			List<KeyCode> keys;
			string modName;
			string value;
			if (TryRead(e.link, out keys, out modName))
				value = keys.Count == 0 ? "not set" : Join(keys) + (HasMouse(keys) ? " - mouse, not supported" : "");
			else
				value = string.IsNullOrWhiteSpace(e.keys) ? "link not found" : e.keys + " - link not found";
			cache[cacheKey] = new Cached { text = value, time = now };
			return value;
		}

		// Describes the link of an entry
		public static string LinkInfo(Entry e)
		{
			List<KeyCode> keys;
			string modName;
			if (TryRead(e.link, out keys, out modName))
				return "Linked to " + modName + " > " + e.link.key + ".  Its key now: " + (keys.Count == 0 ? "not set" : Join(keys))
					+ ".  Fallback keys: " + (string.IsNullOrWhiteSpace(e.keys) ? "none" : e.keys) + ".";
			// When the mod is loaded but the setting is missing, TryRead has already set modName,
			// so the mod name is shown; otherwise the link's mod id is shown.
			return "Linked to " + (modName ?? e.link.mod) + " > " + e.link.key + ", but that setting was not found. Using the fallback keys: "
				+ (string.IsNullOrWhiteSpace(e.keys) ? "none" : e.keys) + ".";
		}

		// Keeps the fallback text of linked entries up to date, so the layout still works if a mod is removed.
		public static void RefreshFallbacks(List<Entry> list)
		{
			foreach (var e in list)
			{
				// Groups are walked recursively, so linked pieces at any depth are refreshed.
				if (e.IsGroup())
				{
					RefreshFallbacks(e.children);
					continue;
				}
				List<KeyCode> keys;
				string modName;
				// The fallback text is overwritten only when the link yields usable keyboard keys.
				// If the mod is removed or the setting is unset, the last copied keys are kept.
				if (e.link != null && TryRead(e.link, out keys, out modName) && keys.Count > 0 && !HasMouse(keys))
					e.keys = Join(keys);
			}
		}
	}
}
