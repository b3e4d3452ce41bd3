// Stand-in for the BepInEx mod loader: the plug-in's base class, paths, threading helper and log sources.
using System.ComponentModel;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    /// <summary>
    /// Unlike BepInEx's base class, this stub sets no Logger or Info.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() => Config = new(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), false);
    }

    public static class Paths
    {
        /// <summary>
        /// Anyone can set this here, unlike BepInEx, where only the loader sets it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.GetFullPath("BepInEx/config");
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new AtOnce();

        // Runs each call at once, on the caller's thread.
        private class AtOnce : ISynchronizeInvoke
        {
            public bool InvokeRequired => false;
            public IAsyncResult BeginInvoke(Delegate method, object[] args) => Task.FromResult(Invoke(method, args));
            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;
            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource(string sourceName)
    {
        public void LogDebug(object data) => Console.WriteLine($"[Debug:{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
    }
}
