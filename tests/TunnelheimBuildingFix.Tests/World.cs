// Test harness: one stand-in world with both plugins loaded, driven through the example host's
// session, with everything it prints captured.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TunnelheimBuildingFix.Tests;

public sealed class World : IDisposable
{
    readonly StringWriter output = new();
    readonly TextWriter previous = System.Console.Out;
    public readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "thc-tests-" + Guid.NewGuid().ToString("N"));
    public HostSession Host { get; }
    public Player Player => Host.Player;

    /// <param name="savedConfig">the plugin's config file as saved before the start, or null</param>
    public World(string savedConfig = null, params (string section, string key, string value)[] config)
    {
        System.Console.SetOut(output);
        if (savedConfig != null) { Directory.CreateDirectory(ConfigPath); File.WriteAllText(Path.Combine(ConfigPath, Plugin.Id + ".cfg"), savedConfig); }
        Host = new HostSession(ConfigPath);
        foreach (var c in config) Run("config " + c.section + " " + c.key + " " + c.value);
    }

    /// <summary>Runs host commands and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        int start = output.GetStringBuilder().Length;
        foreach (var line in lines) Host.Execute(line);
        return output.ToString().Substring(start);
    }

    public string Output => output.ToString();

    public void Dispose()
    {
        UnityEngine.Frame.Reset();
        BepInEx.Bootstrap.Chainloader.Reset();
        System.Console.SetOut(previous);
        try { Directory.Delete(ConfigPath, true); } catch (IOException) { }
    }
}
