using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RadialHub.Tests;

/// <summary>
/// One plugin start inside the test process, by the Chainloader stand-in from a game folder, for
/// the tests that call the plugin's classes directly. Those tests share it, so they run in one
/// collection, one after another, and undo what they change.
/// </summary>
public sealed class PluginStart
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "rh-inproc-" + Guid.NewGuid().ToString("N"));
    public readonly List<string> Log = new List<string>();
    public string HubDir => Path.Combine(Dir, "BepInEx", "config", "RadialHub");

    public PluginStart()
    {
        string plugins = Path.Combine(Dir, "BepInEx", "plugins", "RadialHub");
        Directory.CreateDirectory(plugins);
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "RadialHub.dll"));
        Paths.SetGameRoot(Dir);
        BepInEx.Logging.Logger.LineWritten += line => { lock (Log) Log.Add(line); };
        GameWorld.Create();
        Chainloader.Start();
        Engine.Frame();
    }
}

[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<PluginStart> { }
