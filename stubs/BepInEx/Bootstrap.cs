// Stand-in for BepInEx's BepInEx.Bootstrap.Chainloader, written from the plug-in's calls and the host's part:
// the start program loads each plug-in type through Load, as BepInEx does when the game starts.
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new("BepInEx");
        private static GameObject? manager;

        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads a plug-in type: checks its hard dependencies, records its info, then adds it to the
        /// manager object so Unity calls its Awake. Null (and an error logged) if it cannot be loaded. A plug-in whose
        /// instance was destroyed (Host.Reset) loads again.</summary>
        public static PluginInfo? Load(Type pluginType)
        {
            BepInPlugin metadata = Metadata(pluginType);
            string[] missing = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>()
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToArray();
            if (missing.Length != 0)
            {
                log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it needs: {string.Join(", ", missing)}");
                return null;
            }
            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo? loaded) && loaded.Instance)
            {
                log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plug-in with GUID {metadata.GUID} is already loaded");
                return null;
            }
            log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            var info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            info.Instance = (BaseUnityPlugin)manager!.AddComponent(pluginType);
            return info;
        }

        /// <summary>Loads several plug-in types in BepInEx's order: each after those among them it depends on, hard or
        /// soft; otherwise in the order given.</summary>
        public static void Load(IEnumerable<Type> pluginTypes)
        {
            List<Type> pending = pluginTypes.ToList();
            while (pending.Count != 0)
            {
                Type next = pending.FirstOrDefault(t => !t.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>()
                    .Any(d => pending.Any(o => o != t && Metadata(o).GUID == d.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                Load(next);
            }
        }

        internal static BepInPlugin Metadata(Type pluginType)
            => (BepInPlugin?)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin))
               ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute", nameof(pluginType));
    }
}
