using System;
using System.Linq;
using BepInEx.Configuration;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ServerSync;

[PublicAPI]
abstract class OwnConfigEntryBase
{
	public abstract ConfigEntryBase BaseConfig { get; }

	public object LocalBaseValue;
	public bool SynchronizedConfig = true;
}

[PublicAPI]
class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig;

	/// <summary>
	/// Exposes the typed entry to callers that only know the non-generic base.
	/// </summary>
	public override ConfigEntryBase BaseConfig => SourceConfig;

	public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
	{
		SourceConfig = sourceConfig;
	}

	public T Value
	{
		get => SourceConfig.Value;
		set => SourceConfig.Value = value;
	}

	/// <summary>
	/// Until LocalBaseValue holds a value, the live config is written. After that, only
	/// LocalBaseValue changes.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		// During the initial start-up we need to set the config value instead. Otherwise, the initial value that gets written to the file will be the one from the server.
		if (LocalBaseValue == null)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}
