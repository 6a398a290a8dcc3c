// Stand-in for the BepInEx mod loader: plugin attributes, plugin info, the plugin base class and paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        { this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        { this.DependencyGUID = DependencyGUID; MinimumVersion = Version.Parse(MinimumDependencyVersion); }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "bepinex-config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // Runs inside AddComponent before Awake, so Config and Logger are ready there.
        protected BaseUnityPlugin()
        {
            // A class without the BepInPlugin attribute gets a fallback identity from its type
            // name and version 0.0.0 here. Real BepInEx throws an InvalidOperationException when a
            // plugin class lacks that attribute.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
        }
    }
}
