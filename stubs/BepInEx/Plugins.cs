// Stand-in for BepInEx's plug-in side: BaseUnityPlugin, the BepInPlugin attribute, PluginInfo, Paths and the loader (Chainloader) that creates a plug-in's GameObject and component.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : new Version(0, 0);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    // The BepInEx folder tree; the host chooses its root with SetRoot (default: a folder under the temp directory).
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string GameRootPath { get; private set; }

        static Paths()
        {
            SetRoot(Path.Combine(Path.GetTempPath(), "BepInEx-standin"));
        }

        // Host API: BepInEx lives in folder (config/ and plugins/ are created under it).
        public static void SetRoot(string folder)
        {
            BepInExRootPath = Path.GetFullPath(folder);
            GameRootPath = Path.GetDirectoryName(BepInExRootPath) ?? BepInExRootPath;
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)GetCustomAttribute(GetType())
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
            Info = new PluginInfo
            {
                Metadata = meta,
                Location = Bootstrap.Chainloader.s_pendingLocation ?? GetType().Assembly.Location,
                Instance = this
            };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        private static Attribute GetCustomAttribute(Type t) => Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static string s_pendingLocation;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host API: loads a plug-in as BepInEx does: a GameObject named after it gets the component, so its Awake runs with
        // Logger, Config and Info set. location stands for the plug-in DLL's path (default: the assembly's own path).
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string location = null)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin))
                ?? throw new ArgumentException($"{pluginType.FullName} has no [BepInPlugin] attribute.");
            s_pendingLocation = location;
            try
            {
                var plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(pluginType);
                PluginInfos[meta.GUID] = plugin.Info;
                return plugin;
            }
            finally
            {
                s_pendingLocation = null;
            }
        }

        public static T LoadPlugin<T>(string location = null) where T : BaseUnityPlugin => (T)LoadPlugin(typeof(T), location);
    }
}
