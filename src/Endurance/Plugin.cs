/*
 * Registers a custom skill, binds its settings to a BepInEx config file and registers each setting
 * with ServerSync so a server can push values to clients. Awake creates the skill first, then
 * binds every entry, then applies all Harmony patches in this assembly, and last starts a file
 * watcher that reloads the config when the file changes. The stamina and display settings are
 * public statics so other code can read them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Endurance.Utils;
using HarmonyLib;
using System.IO;
using System.Reflection;
using UnityEngine;
using ServerSync;

namespace Endurance
{
    /// <summary>
    /// BepInEx finds and loads the plugin through this attribute, using the GUID, name and version
    /// constants below.
    /// </summary>
    [BepInPlugin(modGUID, modName, modVersion)]

    public class Plugin : BaseUnityPlugin
    {
        #region vars

        private const string modGUID = "seltetor.Endurance";
        public const string modName = "Endurance";
        public const string modAuthor = "seltetor";
        public const string modVersion = "1.0.2";
        public const string modLink = "https://valheim.thunderstore.io/package/seltetor/Endurance/";

        private static string configFileName = $"{modGUID}.cfg";
        /// <summary>
        /// The full path is only used by OnConfigChanged to skip events when the file is absent.
        /// </summary>
        private static string configFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + configFileName;
        public static readonly ManualLogSource ELogger = BepInEx.Logging.Logger.CreateLogSource(modName);

        private static readonly Harmony _harmony = new(modGUID);

        /// <summary>
        /// Setting the minimum required version equal to the current one means ServerSync accepts
        /// only peers that report at least this same version.
        /// </summary>
        private static readonly ConfigSync _configSync = new(modGUID)
        { DisplayName = modName, CurrentVersion = modVersion, MinimumRequiredVersion = modVersion };

        private static ConfigEntry<Toggle> _serverConfigLocked = null!;
        public static ConfigEntry<float> _staminaFactor = null!;
        public static ConfigEntry<float> _staminaRegenFactor = null!;
        public static ConfigEntry<float> _staminaThreshold = null!;

        public static ConfigEntry<Toggle> _displayExpGain = null!;
        private static ConfigEntry<float> _expGainFactor = null!;
        private static ConfigEntry<int> _expLoss = null!;

        public static string connectionError = "";
        private static Skill _endurance = null!;

        #endregion
        #region Config

        /// <summary>
        /// Wraps Config.Bind so each entry's description is tagged as synced or not, and registers
        /// the entry with ConfigSync. Passing synchronizedConfig as false keeps a value local even
        /// while the configuration is locked.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedConfig = true)
        {
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedConfig ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            SyncedConfigEntry<T> syncedConfigEntry = _configSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedConfig;

            return configEntry;
        }

        private void ConfigWatcher()
        {
            // Watches only files with this config file name inside the BepInEx config folder.
            FileSystemWatcher configFileWatcher = new(BepInEx.Paths.ConfigPath, configFileName);
            configFileWatcher.Changed += OnConfigChanged;
            configFileWatcher.Created += OnConfigChanged;
            configFileWatcher.Renamed += OnConfigChanged;
            configFileWatcher.IncludeSubdirectories = true;
            // Marshals watcher events through the BepInEx threading helper so Config.Reload does
            // not run on the watcher's background thread.
            configFileWatcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            configFileWatcher.EnableRaisingEvents = true;
        }

        private void OnConfigChanged(object sender, FileSystemEventArgs e)
        {
            // A rename or delete can raise an event after the file is gone, so the reload is
            // skipped in that case.
            if (!File.Exists(configFileFullPath)) return;
            try
            {
                Logging.LogDebug("OnConfigChanged called..");
                // Reloading raises SettingChanged for changed entries, which updates the skill
                // through the handlers set up in Awake.
                Config.Reload();
            }
            catch
            {
                Logging.LogError($"There was an issue loading your {configFileName}");
                Logging.LogError("Please check your config entries for spelling and format!");
            }
        }
        #endregion
        public void Awake()
        {
            // The skill must exist before the config entries below, because their handlers and
            // initial assignments write into it.
            _endurance = new Skill(modName, "endurance.png");
            _endurance.Description.English("Boosts your characters max stamina and stamina regen.");
            _endurance.Configurable = false;

            _serverConfigLocked = config("1- ServerSync", "Lock Configuration", Toggle.On,
                    new ConfigDescription("If On, the configuration is locked and can be changed by server admins only."));
            // While this entry is On, ServerSync lets only server admins change synced values.
            _configSync.AddLockingConfigEntry(_serverConfigLocked);

            //General Config
            _staminaFactor = config("2- General", "Stamina Factor", 75f, new ConfigDescription("Max stamina factor.",
                new AcceptableValueRange<float>(1f, 150f)));
            _staminaRegenFactor = config("2- General", "StaminaRegen Factor", 10f, new ConfigDescription("Stamina regen factor.",
                new AcceptableValueRange<float>(0.1f, 15f)));
            _staminaThreshold = config("2- General", "Stamina Threshold", 25f, new ConfigDescription("Amount of stamina used needed to gain exp.",
                new AcceptableValueRange<float>(1f, 100f)));

            _displayExpGain = config("3- Skill Exp", "Display Exp Gain", Toggle.On, new ConfigDescription("Enable/Disables exp gain notification."));
            _expGainFactor = config("3- Skill Exp", "Exp Gain Factor", 1f, new ConfigDescription("Skill exp gain factor.",
                new AcceptableValueRange<float>(0.1f, 5f)));
            // The handler covers later changes. The next line applies the value already loaded
            // from the file, which raises no SettingChanged event.
            _expGainFactor.SettingChanged += (_, _) => _endurance.SkillGainFactor = _expGainFactor.Value;
            _endurance.SkillGainFactor = _expGainFactor.Value;

            _expLoss = config("3- Skill Exp", "Exp Loss Amount", 0, new ConfigDescription("Skill exp loss on death.",
                new AcceptableValueRange<int>(0, 100)));
            // For example, a loss amount of 10 in the file reaches the skill through the next line
            // at startup, and through this handler when the file or a synced value changes later.
            _expLoss.SettingChanged += (_, _) => _endurance.SkillLoss = _expLoss.Value;
            _endurance.SkillLoss = _expLoss.Value;

            Assembly assembly = Assembly.GetExecutingAssembly();
            // Patching happens after every entry is bound, so patched code never reads an unbound
            // ConfigEntry.
            _harmony.PatchAll(assembly);
            ConfigWatcher();
        }
        private void OnDestroy()
        {
            // Values are saved before the patches are removed.
            Config.Save();

            _harmony.UnpatchSelf();
        }
    }
}
