using System.Diagnostics;

namespace RadialHub.Tests;

/// <summary>
/// A game folder and a run of the example program on it: the plugin starts in its own process, as
/// BepInEx starts it, and the commands drive its frames. The plugin keeps static state and its
/// patches for the life of a process, so every run is a fresh start.
/// </summary>
public sealed class Game : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "rh-test-" + Guid.NewGuid().ToString("N"));
    public string ConfigDir => Path.Combine(Dir, "BepInEx", "config");
    public string HubDir => Path.Combine(ConfigDir, "RadialHub");
    public string ConfigFile => Path.Combine(ConfigDir, "pellaza.radialhub.cfg");

    public Game() { Directory.CreateDirectory(HubDir); }

    /// <summary>Writes a file under BepInEx/config (the plugin's .cfg, or RadialHub/... wheel files).</summary>
    public Game File(string relative, string text)
    {
        string path = Path.Combine(ConfigDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path, text);
        return this;
    }

    /// <summary>The plugin's settings file, "[Section]" and "Key = value" lines.</summary>
    public Game Settings(string text) => File("pellaza.radialhub.cfg", text);

    public string Read(string relative) => System.IO.File.ReadAllText(Path.Combine(ConfigDir, relative));

    /// <summary>The plugin's settings file as "Section/Key" to value.</summary>
    public Dictionary<string, string> Values()
    {
        var map = new Dictionary<string, string>();
        string section = "";
        foreach (string raw in System.IO.File.ReadAllLines(ConfigFile))
        {
            string t = raw.Trim();
            if (t.StartsWith("[")) section = t.Trim('[', ']');
            else if (!t.StartsWith("#") && t.Contains('=')) map[section + "/" + t[..t.IndexOf('=')].Trim()] = t[(t.IndexOf('=') + 1)..].Trim();
        }
        return map;
    }

    /// <summary>Runs the example with these commands and returns everything it printed.</summary>
    public string Run(params string[] commands)
    {
        string script = Path.Combine(Dir, "commands.txt");
        System.IO.File.WriteAllLines(script, commands);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(ExamplePath);
        psi.ArgumentList.Add("--game");
        psi.ArgumentList.Add(Dir);
        psi.ArgumentList.Add(script);
        using Process p = Process.Start(psi);
        Task<string> err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("example did not finish"); }
        return output + err.Result;
    }

    /// <summary>The example program built beside these tests, in the same configuration.</summary>
    static string ExamplePath
    {
        get
        {
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string framework = bin.Name, configuration = bin.Parent.Name;
            DirectoryInfo root = bin;
            while (!Directory.Exists(Path.Combine(root.FullName, "example"))) root = root.Parent;
            return Path.Combine(root.FullName, "example", "bin", configuration, framework, "Example.dll");
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
