// Stand-in for the plug-in loader (BepInEx): the plug-in attribute, the plug-in base class with its
// log and config, the paths and the log source, with only the members that the plug-in, the
// example and the tests use. Log lines go to standard output in the loader's "[Info   : Name]" form.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    public static class Paths
    {
        // BepInEx/config under the folder the server runs in.
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private static readonly object Lock = new object();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            lock (Lock) Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
        }
    }
}
