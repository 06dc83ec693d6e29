// Stand-in for BepInEx's Chainloader: finds the plugin dlls, lists them in PluginInfos and creates each plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plugin by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// Stand-in only: loads every plugin found in a dll under Paths.PluginPath (subfolders included), in order
        /// of GUID, each on its own GameObject. Plugins already in PluginInfos are skipped. Returns how many were
        /// created.
        /// </summary>
        public static int Start()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);

            var found = new List<(Type type, PluginInfo info)>();
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Load(path); }
                catch (Exception e)
                {
                    // Native or broken dlls are not plugins; they are named and passed over.
                    log.LogWarning("Skipping " + path + ": " + e.Message);
                    continue;
                }
                foreach (Type type in TypesOf(assembly))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var metadata = type.GetCustomAttribute<BepInPlugin>(false);
                    if (metadata == null) continue;
                    if (PluginInfos.ContainsKey(metadata.GUID) || found.Any(f => f.info.Metadata.GUID == metadata.GUID))
                    {
                        log.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "]: a plugin with the GUID " + metadata.GUID + " is already loaded");
                        continue;
                    }
                    found.Add((type, new PluginInfo { Metadata = metadata, Location = Path.GetFullPath(path) }));
                }
            }

            found.Sort((a, b) => string.CompareOrdinal(a.info.Metadata.GUID, b.info.Metadata.GUID));
            // Every plugin is listed before the first one is created, so each Awake sees all of them.
            foreach (var f in found) PluginInfos[f.info.Metadata.GUID] = f.info;

            int loaded = 0;
            foreach (var (type, info) in found)
            {
                log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
                var go = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                try
                {
                    // AddComponent runs Awake; an exception in Awake is logged by the engine and the plugin stays.
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                    loaded++;
                }
                catch (Exception e)
                {
                    // A constructor that throws leaves no plugin, so it is taken off the list again.
                    Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    log.LogError("Could not load [" + info.Metadata.Name + " " + info.Metadata.Version + "]: " + inner);
                    PluginInfos.Remove(info.Metadata.GUID);
                    UnityEngine.Object.Destroy(go);
                }
            }
            log.LogMessage("Chainloader startup complete: " + loaded + " plugin" + (loaded == 1 ? "" : "s") + " loaded");
            return loaded;
        }

        // An assembly already in the process (for example one the host references) is used as it is, so its
        // types stay the same types; a second copy from the file would not be.
        static Assembly Load(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            return loaded ?? Assembly.LoadFrom(path);
        }

        static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
