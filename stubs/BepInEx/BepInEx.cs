// Stand-in for BepInEx (the mod loader that hosts the plug-in inside the game), which cannot be
// had here. Only the members the plug-in calls: plug-in attributes and base class, paths, the
// chainloader's plug-in list (with a host-side LoadPlugin that loads a plug-in type as the
// chainloader does), and log sources that print to standard output.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : new System.Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    /// <summary>What the chainloader knows of one loaded plug-in.</summary>
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        /// <summary>Path of the plug-in's DLL.</summary>
        public string Location { get; set; }
    }

    /// <summary>Folders the loader lays out; the host sets them before loading plug-ins.</summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = "BepInEx/plugins";
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string guid = meta != null ? meta.GUID : GetType().FullName;
            // As BepInEx does: a plug-in the chainloader is loading takes the PluginInfo it registered.
            PluginInfo info;
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info)
                ? info
                : new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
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
        /// <summary>Loaded plug-ins by GUID; the host adds each plug-in it loads.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object every plug-in is added to (created on first load, kept across scenes).</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Host side: loads a plug-in type as the chainloader does. Its PluginInfo (metadata from
        /// [BepInPlugin], Location = its DLL) is registered first, then the plug-in is added to the
        /// manager object (constructor, Awake, OnEnable) and becomes the Instance. A plug-in whose
        /// constructor throws stays listed with a null Instance, as a failed load does (an
        /// exception in Awake is only logged, as Unity does).
        /// </summary>
        public static PluginInfo LoadPlugin(Type pluginType)
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException(pluginType + " is not a BepInEx plug-in");
            PluginInfo info = new PluginInfo { Metadata = meta, Location = pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            try
            {
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            }
            catch (Exception e)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogError("Error loading [" + meta.Name + " " + meta.Version + "]: " + (e.InnerException ?? e));
            }
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Like BepInEx's console, debug lines are hidden unless asked for.
            if (level == LogLevel.Debug && !Logger.ShowDebug) return;
            Logger.Write("[" + level + " : " + SourceName + "] " + data);
        }

        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public static class Logger
    {
        private static readonly object Gate = new object();

        /// <summary>Where log lines go; standard output unless the host points it elsewhere.</summary>
        public static Action<string> Sink { get; set; } = Console.WriteLine;

        /// <summary>Whether debug lines are written (environment DALLATOR_DEBUG_LOG=1).</summary>
        public static bool ShowDebug { get; set; } = Environment.GetEnvironmentVariable("DALLATOR_DEBUG_LOG") == "1";

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Write(string line)
        {
            lock (Gate) Sink?.Invoke(line);
        }
    }
}
