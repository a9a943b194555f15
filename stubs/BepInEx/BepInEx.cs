// Stand-in for BepInEx, the mod loader that loads the plugin into the game (not available here):
// the plugin base class, its attributes and the folders it hands to plugins.
using System;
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
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        // Where the plugin's DLL was loaded from.
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        // The loader reads the plugin's attribute and gives it a log and a settings file named
        // after its GUID.
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // Host-only: the loader's folder, chosen by the host before any plugin starts.
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        // Host-only: every line a plugin logs also goes here, so a host can read the log back.
        public static event Action<string> Logged;

        void Log(string level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
