// Stand-in for the BepInEx mod loader: the chainloader that loads plugin types in dependency order.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static void Reset() => PluginInfos.Clear();

        /// <summary>
        /// Loads only the types passed in; BepInEx instead finds plugins by scanning the assemblies
        /// in its plugins folder.
        /// </summary>
        public static void Load(params Type[] pluginTypes)
        {
            var metas = new Dictionary<string, (Type type, BepInPlugin meta)>();
            var order = new List<string>();
            foreach (Type t in pluginTypes)
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) { log.LogError("Skipping " + t.FullName + ": not a BepInPlugin"); continue; }
                if (PluginInfos.ContainsKey(meta.GUID) || metas.ContainsKey(meta.GUID)) { log.LogWarning("Skipping duplicate plugin " + meta.GUID); continue; }
                metas[meta.GUID] = (t, meta);
                order.Add(meta.GUID);
            }
            // Depth-first visit in the given order: each plugin's dependencies come before it.
            var state = new Dictionary<string, bool>();
            var sorted = new List<string>();
            void Visit(string guid)
            {
                if (state.TryGetValue(guid, out bool done)) { if (!done) log.LogError("Dependency cycle through " + guid); return; }
                state[guid] = false;
                foreach (var dep in Deps(metas[guid].type))
                    if (metas.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                state[guid] = true;
                sorted.Add(guid);
            }
            foreach (string guid in order) Visit(guid);

            foreach (string guid in sorted)
            {
                var (type, meta) = metas[guid];
                string missing = Deps(type).Where(d => !PluginInfos.TryGetValue(d.DependencyGUID, out var i) || i.Instance == null || i.Metadata.Version < d.MinimumVersion)
                    .Select(d => d.DependencyGUID + " >= " + d.MinimumVersion).FirstOrDefault();
                if (missing != null) { log.LogError("Could not load [" + meta.Name + " " + meta.Version + "]: missing dependency " + missing); continue; }
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[guid] = info;
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    // Each plugin gets a GameObject of its own, named after the plugin; BepInEx
                    // adds every plugin as a component of one shared manager object.
                    var plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
                    info.Instance = plugin;
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(guid);
                    log.LogError("Error loading [" + meta.Name + "]: " + (ex.InnerException ?? ex));
                }
            }
        }

        static IEnumerable<BepInDependency> Deps(Type t) => t.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>();
    }
}
