// Stand-in for BepInEx.Bootstrap.Chainloader (BepInEx 5): loads the [BepInPlugin] types of an assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject ManagerObject;
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        /// <summary>For each [BepInPlugin] type of the assembly whose hard dependencies are loaded: fills PluginInfos,
        /// adds the plug-in to the manager object (its constructor makes config/GUID.cfg, then Awake runs).</summary>
        public static List<PluginInfo> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<PluginInfo>();
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                if (PluginInfos.ContainsKey(meta.GUID)) { Log.LogWarning($"Skipping [{meta.Name}]: {meta.GUID} is already loaded."); continue; }
                var deps = type.GetCustomAttributes<BepInDependency>().ToArray();
                // Hard dependencies are checked only against plug-ins already in PluginInfos, in
                // the order the assembly yields its types, so a dependency declared later in the
                // same assembly counts as missing; BepInEx sorts plug-ins by their dependencies
                // before loading them.
                var missing = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing.Select(d => d.DependencyGUID))}");
                    continue;
                }
                var info = new PluginInfo { Metadata = meta, Location = assembly.Location };
                PluginInfos[meta.GUID] = info;
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    loaded.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    Log.LogError($"Error loading [{meta.Name}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                }
            }
            return loaded;
        }
    }
}
