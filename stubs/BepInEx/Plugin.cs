// Stand-in for BepInEx's plug-in surface (BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo, Paths,
// UnityInput), written from the plug-in's calls.
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>A plug-in's identity: GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version? parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version? Version { get; }
    }

    /// <summary>Another plug-in this one needs (hard: not loaded without it) or can use (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>What the chainloader knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
        public BaseUnityPlugin Instance { get; internal set; } = null!;
        public string Location { get; internal set; } = "";

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>Base of every plug-in: a MonoBehaviour with its own config file and log source.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = Chainloader.Metadata(GetType());
            // The chainloader records the info before it adds the component; a plug-in made another way gets its own.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo? info) || info.Instance)
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>BepInEx's folders. The host sets ConfigPath before it loads plug-ins.</summary>
    public static class Paths
    {
        /// <summary>Where plug-ins keep their .cfg and other files; by default BepInEx/config under the working folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>The keyboard and mouse as BepInEx hands them to plug-ins.</summary>
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        /// <summary>Unity's own Input.</summary>
        public static IInputSystem Current { get; } = new LegacyInput();

        private sealed class LegacyInput : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
    }
}
