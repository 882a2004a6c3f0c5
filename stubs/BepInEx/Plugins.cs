// Stand-in for the BepInEx mod loader: the plug-in base class, its attribute and the chainloader
// that finds plug-ins in assemblies and adds each to the loader's own GameObject.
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
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>A plug-in: a behaviour with its own config file (BepInEx/config/GUID.cfg) and log source.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, $"{meta.Name} {meta.Version}");
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-in assemblies and starts every [BepInPlugin] class in them, as the loader does.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Starts the plug-ins in the given files, or in every .dll of the plugins folder.</summary>
        public static void Start(params string[] pluginFiles)
        {
            if (pluginFiles == null || pluginFiles.Length == 0)
                pluginFiles = Directory.Exists(Paths.PluginPath)
                    ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories) : Array.Empty<string>();
            if (ManagerObject == null)
            {
                var unityLog = new ManualLogSource("Unity Log") { ToConsole = false };
                Application.logMessageReceivedThreaded += (message, _, type) => unityLog.Log(
                    type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, message);
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (string file in pluginFiles)
            {
                Assembly asm;
                try { asm = Assembly.LoadFrom(Path.GetFullPath(file)); }
                catch (Exception e) { Log.LogError($"Could not load {file}: {e.Message}"); continue; }
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                // Here plug-ins start in file and type order. BepInEx first sorts them by their
                // declared dependencies.
                foreach (var type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    // BepInEx logs a warning when it skips a GUID that is already loaded. This
                    // stub skips it silently.
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    try
                    {
                        var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                        PluginInfos[meta.GUID] = plugin.Info;
                    }
                    catch (Exception e) { Log.LogError($"Error loading [{meta.Name}]: {e}"); }
                }
            }
            Log.LogMessage($"Chainloader startup complete: {PluginInfos.Count} plugin(s)");
        }
    }
}
