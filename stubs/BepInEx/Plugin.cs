// Stand-in for BepInEx's plugin model: the BepInPlugin attribute, BaseUnityPlugin, PluginInfo and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a BaseUnityPlugin subclass as a plugin with its id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version text that System.Version cannot read (such as "1") becomes 0.0 rather than failing the load.
            this.Version = System.Version.TryParse(Version, out Version v) ? v : new Version(0, 0);
        }
    }

    /// <summary>What the loader knows about one plugin. The setters are public so a host can list fake plugins.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }

        public override string ToString() => Metadata == null ? "(no metadata)" : Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>
    /// Base of every plugin. Config and Logger are made in the constructor, because the plugin's Awake
    /// (run by AddComponent right after construction) already reads them.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null)
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            // The loader fills PluginInfos before it creates the instance; a plugin added by hand gets its own info.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    /// <summary>The loader's folders. They all follow from the game folder.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        // Until a host says otherwise, the game folder is the working directory.
        static Paths() => SetGameRoot(Directory.GetCurrentDirectory());

        /// <summary>Stand-in only: points every path at the given game folder (folder/BepInEx/config, .../plugins).</summary>
        public static void SetGameRoot(string gameFolder)
        {
            GameRootPath = Path.GetFullPath(gameFolder);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
