// Stand-in for the mod loader's plugin loader (plumbing for tests and the example).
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
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads the assemblies, then starts every plugin in them once its dependencies have started.
        // A plugin whose hard dependency is neither found nor already loaded is refused.
        public static void LoadPlugins(string configDirectory, params string[] assemblyPaths)
        {
            Paths.ConfigPath = configDirectory;
            var pending = new List<(Type type, BepInPlugin meta, string path)>();
            foreach (string path in assemblyPaths)
            {
                Assembly assembly = LoadAssembly(path);
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type)
                        && !PluginInfos.ContainsKey(meta.GUID) && pending.All(p => p.meta.GUID != meta.GUID))
                        pending.Add((type, meta, assembly.Location));
                }
            }
            // Each pass starts the plugins whose found dependencies have all started.
            for (bool progress = true; progress && pending.Count > 0;)
            {
                progress = false;
                foreach (var plugin in pending.ToList())
                {
                    var deps = plugin.type.GetCustomAttributes<BepInDependency>();
                    if (deps.Any(d => !PluginInfos.ContainsKey(d.DependencyGUID)
                                      && (d.Flags == BepInDependency.DependencyFlags.HardDependency || pending.Any(p => p.meta.GUID == d.DependencyGUID))))
                        continue;
                    pending.Remove(plugin);
                    Start(plugin.type, plugin.meta, plugin.path);
                    progress = true;
                }
            }
            foreach (var plugin in pending)
            {
                string missing = string.Join(", ", plugin.type.GetCustomAttributes<BepInDependency>()
                    .Where(d => !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID));
                Log.LogError($"Could not load [{plugin.meta.Name} {plugin.meta.Version}] because it has missing dependencies: {missing}");
            }
        }

        // Destroys the plugin objects (OnDestroy runs now) and forgets them.
        public static void Unload()
        {
            foreach (PluginInfo info in PluginInfos.Values)
                if (info.Instance != null) UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
            PluginInfos.Clear();
        }

        private static void Start(Type type, BepInPlugin meta, string path)
        {
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try
            {
                var plugin = (BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(type);
                plugin.Info.Location = path;
                PluginInfos[meta.GUID] = plugin.Info;
            }
            catch (Exception e) { Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {e}"); }
        }

        // An assembly of the same name that is already loaded is used as it is.
        private static Assembly LoadAssembly(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                   ?? Assembly.LoadFrom(Path.GetFullPath(path));
        }
    }
}
