// Stand-in for BepInEx's plug-in attributes, BaseUnityPlugin, PluginInfo and Paths (BepInEx 5).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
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
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>What the chainloader knows of one loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>The base class of every plug-in: its metadata, logger and config file (config/GUID.cfg).</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            // A plug-in the chainloader does not know gets a PluginInfo whose Instance stays null
            // in this stub, unlike BepInEx, which sets Instance to the plug-in itself.
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    /// <summary>The folders of a BepInEx install; the Host sets them with SetRoot.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }

        static Paths() { SetRoot(AppContext.BaseDirectory); }

        /// <summary>Points every path at a game folder (GAME/BepInEx/config, GAME/BepInEx/plugins).</summary>
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = gameRoot;
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
