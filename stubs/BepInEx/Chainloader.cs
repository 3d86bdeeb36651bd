// Stand-in for BepInEx's chainloader (BepInEx.Bootstrap.Chainloader): loads the plugin types of the
// assemblies the host hands it, dependencies first, each on its own GameObject so its Awake runs.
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

        /// <summary>Loads every plugin in the given assemblies (not a BepInEx API: the host's start).</summary>
        public static void Load(params Assembly[] assemblies)
        {
            var log = new ManualLogSource("BepInEx");
            var pending = new List<(Type type, BepInPlugin meta, string[] deps)>();
            foreach (Type t in assemblies.SelectMany(Types))
            {
                if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || PluginInfos.ContainsKey(meta.GUID) || pending.Any(p => p.meta.GUID == meta.GUID)) continue;
                pending.Add((t, meta, t.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).ToArray()));
            }
            while (pending.Count > 0)
            {
                // The first plugin none of whose dependencies is still waiting; on a cycle, the first one.
                var next = pending.FirstOrDefault(p => !p.deps.Any(d => pending.Any(q => q.meta.GUID == d)));
                if (next.type == null) next = pending[0];
                pending.Remove(next);
                log.LogInfo("Loading [" + next.meta.Name + " " + next.meta.Version + "]");
                var go = new GameObject(next.meta.Name);
                var plugin = (BaseUnityPlugin)go.AddComponent(next.type);
                PluginInfos[next.meta.GUID] = plugin.Info;
            }
        }

        private static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
