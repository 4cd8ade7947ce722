// Stand-in for the loader (BepInEx): plug-in attributes, BaseUnityPlugin with its Config and Logger,
// Paths, and a Chainloader that the host's part uses to load plug-in classes the way the loader
// does (dependencies first, a plug-in missing a hard dependency left out, Awake on creation).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // Version.Parse throws on text that is not a version, whereas BepInEx's attribute
            // leaves Version null in that case.
            this.Version = System.Version.Parse(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin " + GetType() + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Loads the plug-in classes among the given types as the loader does: each after the plug-ins
        /// it depends on, one whose hard dependency is missing left out with an error, and each
        /// created on a GameObject of its own so its Awake runs. Returns the plug-ins loaded.
        /// </summary>
        public static List<BaseUnityPlugin> Load(IEnumerable<Type> types)
        {
            var log = new ManualLogSource("BepInEx");
            var candidates = types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var loaded = new List<BaseUnityPlugin>();
            var visiting = new HashSet<string>();

            void LoadOne(string guid)
            {
                if (PluginInfos.ContainsKey(guid) || !candidates.TryGetValue(guid, out var type) || !visiting.Add(guid)) return;
                var deps = type.GetCustomAttributes<BepInDependency>().ToList();
                foreach (var d in deps) LoadOne(d.DependencyGUID);
                // Only the hard-dependency flag is checked here, whereas BepInEx also enforces a
                // dependency's minimum version, BepInIncompatibility and BepInProcess.
                var missing = deps.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    log.LogError("Could not load [" + guid + "] because it has missing dependencies: " + missing.DependencyGUID);
                    return;
                }
                var meta = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                // BepInEx adds every plug-in to one shared manager GameObject, whereas this stub
                // gives each plug-in a GameObject named after it.
                var go = new GameObject(meta.Name);
                var plugin = (BaseUnityPlugin)go.AddComponent(type);
                // This entry is added only after AddComponent has run the plug-in's Awake, whereas
                // BepInEx registers the PluginInfo before it creates the instance.
                PluginInfos[guid] = plugin.Info;
                loaded.Add(plugin);
            }

            foreach (var guid in candidates.Keys.ToList()) LoadOne(guid);
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    /// <summary>Where every source's lines go; the host's part prints them and a test reads them.</summary>
    public static class Logger
    {
        public static event EventHandler<LogEventArgs> MessageLogged;
        internal static void Logged(object sender, LogEventArgs e) => MessageLogged?.Invoke(sender, e);
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            Logger.Logged(this, e);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
