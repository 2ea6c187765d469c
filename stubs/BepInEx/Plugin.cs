// Stand-in for BepInEx and BepInEx.Bootstrap (small working replacement; BepInEx cannot be had here): plug-in attributes, BaseUnityPlugin, PluginInfo, Paths, Chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(0, 0);
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public System.Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Unlike BepInEx, which also has a constructor taking a minimum dependency version, this
        /// stub records only the GUID and flags, so Load checks that a hard dependency loaded but
        /// never its version.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// Load never reads this attribute, unlike the BepInEx chainloader, which skips a plug-in
        /// whose process names do not include the running game.
        /// </summary>
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }

    public static class Paths
    {
        /// <summary>
        /// Starts as the process's working directory, unlike BepInEx, which takes the folder of the
        /// game executable; Load replaces it through SetGameRoot.
        /// </summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
        public static string PluginPath { get { return Path.Combine(BepInExRootPath, "plugins"); } }
        // Not a BepInEx name: the host says where the game folder is.
        public static void SetGameRoot(string folder) { GameRootPath = Path.GetFullPath(folder); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null) throw new InvalidOperationException("Plugin " + GetType() + " has no [BepInPlugin]");
            PluginInfo info;
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info) || info.Instance != null)
                info = new PluginInfo { Metadata = metadata, Dependencies = GetType().GetCustomAttributes<BepInDependency>().ToList(), Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx"), unity = new ManualLogSource("Unity Log");

        // Not BepInEx's signature: the host hands over the game folder and the plug-in assemblies.
        // Dependencies load first (otherwise the given order holds); a plug-in whose hard dependency is missing is skipped with an error.
        public static void Load(string gameFolder, IEnumerable<Assembly> assemblies)
        {
            Paths.SetGameRoot(gameFolder);
            Debug.LogHook = (type, message) => unity.Log(type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, message);
            Directory.CreateDirectory(Paths.ConfigPath);
            PluginInfos.Clear();
            Plugins.Clear();
            var found = new List<Type>();
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                found.AddRange(types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null));
            }
            var byGuid = new Dictionary<string, Type>();
            foreach (Type type in found)
            {
                string guid = type.GetCustomAttribute<BepInPlugin>().GUID;
                // The first type found with a GUID wins whatever its Version, unlike BepInEx,
                // which keeps the newest version of a GUID and skips the others.
                if (byGuid.ContainsKey(guid)) log.LogError("Skipping [" + guid + "] in " + type.Assembly.GetName().Name + ": a plug-in with this GUID is already loaded");
                else byGuid[guid] = type;
            }
            var ordered = new List<Type>();
            var state = new Dictionary<string, int>();
            foreach (Type type in byGuid.Values) Visit(type, byGuid, state, ordered);
            foreach (Type type in ordered)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                var dependencies = type.GetCustomAttributes<BepInDependency>().ToList();
                var missing = dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                var info = new PluginInfo { Metadata = metadata, Dependencies = dependencies, Location = type.Assembly.Location };
                PluginInfos[metadata.GUID] = info;
                log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                // Each plug-in gets its own GameObject named after it, unlike BepInEx, which adds
                // every plug-in as a component of one shared manager object.
                var go = new GameObject(metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                try
                {
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                    Plugins.Add(info.Instance);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    UnityEngine.Object.Destroy(go);
                    log.LogError("Error loading [" + metadata.Name + " " + metadata.Version + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            log.LogMessage("Chainloader startup complete: " + Plugins.Count + " plug-ins loaded");
        }

        private static void Visit(Type type, Dictionary<string, Type> byGuid, Dictionary<string, int> state, List<Type> ordered)
        {
            string guid = type.GetCustomAttribute<BepInPlugin>().GUID;
            int s;
            state.TryGetValue(guid, out s);
            if (s == 2) return;
            if (s == 1) { log.LogError("Dependency cycle through [" + guid + "]"); return; }
            state[guid] = 1;
            foreach (BepInDependency d in type.GetCustomAttributes<BepInDependency>())
            {
                Type dependency;
                if (byGuid.TryGetValue(d.DependencyGUID, out dependency)) Visit(dependency, byGuid, state, ordered);
            }
            state[guid] = 2;
            ordered.Add(type);
        }
    }
}
