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

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public ConfigFile Config { get; }

		protected BaseUnityPlugin() => Config = new(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), false);
	}

	public static class Paths
	{
		public static string ConfigPath { get; set; } = Path.GetFullPath("BepInEx/config");
	}

	public static class ThreadingHelper
	{
		// There is no main thread to hand calls to: with none, a watcher raises its events at once, on its own thread.
		public static ISynchronizeInvoke SynchronizingObject => null;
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
