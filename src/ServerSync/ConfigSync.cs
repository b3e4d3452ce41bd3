using BepInEx.Configuration;

namespace ServerSync;

/// <summary>
/// Keeps what a mod registers for synchronization: its entries, the locking entry and its custom values. Nothing is
/// exchanged with a server yet, so this side is the source of truth.
/// </summary>
class ConfigSync
{
	private readonly string name;
	public string DisplayName;
	public string CurrentVersion;
	public string MinimumRequiredVersion;

	private readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> allConfigs = new();
	private readonly List<CustomSyncedValueBase> allCustomValues = new();
	private OwnConfigEntryBase lockedConfig;

	public bool IsSourceOfTruth => true;

	// The source of truth never changes here, so no handler needs keeping.
	public event Action<bool> SourceOfTruthChanged
	{
		add { }
		remove { }
	}

	public ConfigSync(string name)
	{
		this.name = name;
	}

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		if (allConfigs.TryGetValue(configEntry, out OwnConfigEntryBase known)) return (SyncedConfigEntry<T>)known;
		SyncedConfigEntry<T> syncedEntry = new(configEntry);
		allConfigs[configEntry] = syncedEntry;
		return syncedEntry;
	}

	public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible => lockedConfig = AddConfigEntry(lockingConfig);

	public void AddCustomValue(CustomSyncedValueBase customValue) => allCustomValues.Add(customValue);
}
