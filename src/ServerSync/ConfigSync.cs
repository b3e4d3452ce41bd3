using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ServerSync;

[HarmonyPatch]
class ConfigSync
{
	private static readonly List<ConfigSync> configSyncs = new();

	private readonly string name;
	public string DisplayName;
	public string CurrentVersion;
	public string MinimumRequiredVersion;
	private readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> allConfigs = new();
	private readonly List<CustomSyncedValueBase> allCustomValues = new();
	private OwnConfigEntryBase lockedConfig;

	public bool IsSourceOfTruth { get; private set; } = true;
	public event Action<bool> SourceOfTruthChanged;
	private bool IsLocked => !IsSourceOfTruth && ((IConvertible)lockedConfig?.BaseConfig.BoxedValue)?.ToInt32(null) > 0;

	public ConfigSync(string name)
	{
		this.name = name;
		configSyncs.Add(this);
	}

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		if (allConfigs.TryGetValue(configEntry, out OwnConfigEntryBase known)) return (SyncedConfigEntry<T>)known;
		SyncedConfigEntry<T> syncedEntry = new(configEntry);
		allConfigs[configEntry] = syncedEntry;
		AccessTools.Field(typeof(ConfigDescription), "<Tags>k__BackingField").SetValue(configEntry.Description, configEntry.Description.Tags.Append(new ConfigurationManagerAttributes()).ToArray());
		configEntry.SettingChanged += (_, _) => Broadcast(syncedEntry.SynchronizedConfig);
		return syncedEntry;
	}

	public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible => lockedConfig = AddConfigEntry(lockingConfig);

	public void AddCustomValue(CustomSyncedValueBase customValue)
	{
		allCustomValues.Add(customValue);
		customValue.ValueChanged += () => Broadcast(true);
	}

	private void Broadcast(bool synchronized)
	{
		if (synchronized && ZNet.instance?.IsServer() == true) ZNet.instance.GetPeers().ForEach(SendConfig);
	}

	// Each value goes as its section ("" for a custom value), its key or identifier, and its serialized form.
	private void SendConfig(ZNetPeer peer)
	{
		ZPackage package = new();
		List<string[]> values = allConfigs.Values.Where(own => own.SynchronizedConfig).Select(own => new[] { own.BaseConfig.Definition.Section, own.BaseConfig.Definition.Key, own.BaseConfig.GetSerializedValue() })
			.Concat(allCustomValues.Select(custom => new[] { "", custom.Identifier, TomlTypeConverter.ConvertToString(custom.BoxedValue, custom.Type) })).ToList();
		package.Write(values.Count);
		values.SelectMany(value => value).ToList().ForEach(package.Write);
		peer.m_rpc.Invoke(name + " ConfigSync", package);
	}

	private void CheckVersion(ZNet net, ZNetPeer peer, ZPackage package)
	{
		string version = package.ReadString(), minimumVersion = package.ReadString();
		if (new Version(version) < new Version(MinimumRequiredVersion) || new Version(CurrentVersion) < new Version(minimumVersion))
		{
			Debug.LogWarning($"{DisplayName}: the peer has version {version} and needs {minimumVersion}; this side has {CurrentVersion} and needs {MinimumRequiredVersion}. Disconnecting.");
			net.Disconnect(peer);
		}
		else if (net.IsServer()) SendConfig(peer);
	}

	// The client's own values stay in LocalBaseValue while the server's are in force.
	private void ReceiveConfig(ZPackage package)
	{
		for (int count = package.ReadInt(); count > 0; count--)
		{
			ConfigDefinition definition = new(package.ReadString(), package.ReadString());
			string value = package.ReadString();
			if (allConfigs.Values.FirstOrDefault(own => own.SynchronizedConfig && own.BaseConfig.Definition == definition) is { } entry)
			{
				entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
				entry.BaseConfig.BoxedValue = TomlTypeConverter.ConvertToValue(value, entry.BaseConfig.SettingType);
			}
			else if (allCustomValues.Find(custom => definition.Section == "" && custom.Identifier == definition.Key) is { } customValue)
			{
				customValue.LocalBaseValue ??= customValue.BoxedValue;
				customValue.BoxedValue = TomlTypeConverter.ConvertToValue(value, customValue.Type);
			}
		}
		SetSourceOfTruth(false);
	}

	private void SetSourceOfTruth(bool truth)
	{
		if (IsSourceOfTruth != truth)
		{
			IsSourceOfTruth = truth;
			SourceOfTruthChanged?.Invoke(truth);
		}
		foreach (OwnConfigEntryBase own in allConfigs.Values)
			own.BaseConfig.Description.Tags.OfType<ConfigurationManagerAttributes>().First().ReadOnly = own.SynchronizedConfig && IsLocked;
	}

	private static OwnConfigEntryBase HeldLocally(ConfigEntryBase entry, out ConfigSync owner)
	{
		owner = configSyncs.Find(configSync => configSync.allConfigs.GetValueOrDefault(entry)?.LocalBaseValue != null);
		return owner?.allConfigs[entry];
	}

	[HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
	private static void RegisterRpcs(ZNet __instance, ZNetPeer peer)
	{
		foreach (ConfigSync configSync in configSyncs)
		{
			peer.m_rpc.Register<ZPackage>(configSync.name + " VersionCheck", (_, package) => configSync.CheckVersion(__instance, peer, package));
			peer.m_rpc.Register<ZPackage>(configSync.name + " ConfigSync", (_, package) => configSync.ReceiveConfig(package));
			ZPackage version = new();
			version.Write(configSync.CurrentVersion);
			version.Write(configSync.MinimumRequiredVersion);
			peer.m_rpc.Invoke(configSync.name + " VersionCheck", version);
		}
	}

	// The client's own values come back when the connection ends.
	[HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
	private static void RestoreLocalValues(ZNet __instance)
	{
		foreach (ConfigSync configSync in __instance.IsServer() ? [] : configSyncs)
		{
			foreach (OwnConfigEntryBase own in configSync.allConfigs.Values.Where(own => own.LocalBaseValue != null))
			{
				own.BaseConfig.BoxedValue = own.LocalBaseValue;
				own.LocalBaseValue = null;
			}
			foreach (CustomSyncedValueBase customValue in configSync.allCustomValues.Where(custom => custom.LocalBaseValue != null))
			{
				customValue.BoxedValue = customValue.LocalBaseValue;
				customValue.LocalBaseValue = null;
			}
			configSync.SetSourceOfTruth(true);
		}
	}

	// A client's file keeps its own values.
	[HarmonyPrefix, HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.GetSerializedValue))]
	private static bool SaveLocalValue(ConfigEntryBase __instance, ref string __result)
	{
		if (HeldLocally(__instance, out _) is { } own) __result = TomlTypeConverter.ConvertToString(own.LocalBaseValue, __instance.SettingType);
		return __result == null;
	}

	// A client's edit of its file changes its local value, and takes effect only while unlocked. A value read back
	// unchanged is no edit.
	[HarmonyPrefix, HarmonyPatch(typeof(ConfigEntryBase), nameof(ConfigEntryBase.SetSerializedValue))]
	private static bool KeepLocalEdit(ConfigEntryBase __instance, string value)
	{
		if (HeldLocally(__instance, out ConfigSync owner) is not { } own) return true;
		object localValue = TomlTypeConverter.ConvertToValue(value, __instance.SettingType);
		if (Equals(localValue, own.LocalBaseValue)) return false;
		own.LocalBaseValue = localValue;
		return !owner.IsLocked;
	}
}
