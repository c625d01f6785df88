/*
 * Plugin entry point. `Awake` stores the instance, binds every setting and then applies all
 * Harmony patches in the assembly. Binding comes first so patched code finds the static config
 * entries set. Most settings are registered with `ConfigSync` as server-controlled, logging is
 * client-only, and a lock entry governs who may change synced values. The excluded-prefab settings
 * are parsed into case-insensitive name sets, which are rebuilt whenever those settings change.
 * Other code reads the static entries and uses `IsAvailableForCurrentSession` to know when synced
 * values apply.
 */
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StationItemReturn
{
    /// <summary>
    /// Declared as a dependency on the config sync plugin with minimum version 1.0.6.
    /// </summary>
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    [BepInDependency(ConditionalConfigSyncGuid, "1.0.6")]
    public sealed class StationItemReturn : BaseUnityPlugin
    {
        public const string PluginId = "welderel.StationItemReturn";
        public const string PluginName = "Station Item Return";
        public const string PluginVersion = "1.0.1";
        public const string ConditionalConfigSyncGuid = "_welderel.ConditionalConfigSync";

        /// <summary>
        /// `ModRequired` is false, so peers without this plugin are not rejected for lacking it.
        /// The minimum required version equals the current version.
        /// </summary>
        internal static readonly ConfigSync ConfigSync = new ConfigSync(PluginId) { DisplayName = PluginName, CurrentVersion = PluginVersion, MinimumRequiredVersion = PluginVersion, ModRequired = false, ModRequirementMode = default(ModRequirementMode) };

        /// <summary>
        /// Assigned in `Awake`. `LogInfo` and `LogWarning` dereference it, so they must only be
        /// called after `Awake` has run.
        /// </summary>
        internal static StationItemReturn Instance;

        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<bool> ConfigLocked;
        internal static ConfigEntry<bool> LoggingEnabled;

        internal static ConfigEntry<bool> CookingStationItemReturnEnabled;
        internal static ConfigEntry<float> CookingStationItemReturnProgressLimit;
        internal static ConfigEntry<bool> CookingStationFuelReturnEnabled;
        internal static ConfigEntry<bool> FireplaceFuelReturnEnabled;
        internal static ConfigEntry<string> FireplaceExcludedPrefabs;
        internal static ConfigEntry<bool> SmelterInputReturnEnabled;
        internal static ConfigEntry<bool> SmelterFuelReturnEnabled;
        internal static ConfigEntry<string> SmelterFuelExcludedPrefabs;
        internal static ConfigEntry<bool> FermenterIngredientReturnEnabled;
        internal static ConfigEntry<float> FermenterIngredientReturnProgressLimit;
        internal static ConfigEntry<bool> TurretAmmoReturnEnabled;

        /// <summary>
        /// Rebuilt in place by `RefreshExcludedPrefabNames`; lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> ExcludedFireplacePrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> ExcludedSmelterFuelPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Harmony harmony;

        /// <summary>
        /// True when there is no network session, on the server, or on a client once the first
        /// server sync has arrived. Before that sync, a client reports false.
        /// </summary>
        internal static bool IsAvailableForCurrentSession => ZNet.instance == null || ZNet.m_isServer || ConfigSync.InitialSyncDone;

        private void Awake()
        {
            Instance = this;
            BindConfiguration();
            // Patches under the plugin ID, which is what `UnpatchSelf` in `OnDestroy` later
            // removes.
            harmony = Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), PluginId);
            // Sets the game's modded flag.
            Game.isModded = true;
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
        }

        private void BindConfiguration()
        {
            ModEnabled = BindServerConfig("General", "Enabled", true, "Enable the mod. [Synced with Server]");
            LoggingEnabled = BindClientConfig("General", "Enable logging", false, "Enable diagnostic logging on this client.");
            // Bound directly rather than through `BindServerConfig`, then registered as the
            // locking entry that decides whether server values may be overridden locally.
            ConfigLocked = Config.Bind("General", "Lock Configuration", true, "Configuration is locked and can be changed by server administrators only. [Synced with Server]");
            ConfigSync.AddLockingConfigEntry(ConfigLocked);

            CookingStationItemReturnEnabled = BindServerConfig("Cooking stations", "Return uncooked items", true, "Allow returning the last uncooked item from cooking stations and ovens. [Synced with Server]");
            // Range 0 to 1, shown as a percentage. Example: 0.25 allows returns only during the
            // first quarter of the cooking time, while 0 removes the limit entirely.
            CookingStationItemReturnProgressLimit = BindServerConfig("Cooking stations", "Maximum return progress", 0f,
                new ConfigDescription(
                    "Maximum cooking progress at which an uncooked item can still be returned. 0 disables this restriction; values above 0 limit returns to that fraction of the cooking time. [Synced with Server]",
                    new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes { ShowRangeAsPercent = true }));
            CookingStationFuelReturnEnabled = BindServerConfig("Cooking stations", "Return fuel", false, "Allow returning one remaining fuel item from cooking stations and ovens that use a fixed fuel item. [Synced with Server]");

            FireplaceFuelReturnEnabled = BindServerConfig("Fireplaces", "Return fuel", false, "Allow returning one remaining fuel item from refillable fireplaces that use a fixed fuel item. Fireplaces do not normally refund fuel when destroyed, so this feature is disabled by default. [Synced with Server]");
            FireplaceExcludedPrefabs = BindServerConfig("Fireplaces", "Excluded prefabs", string.Empty, "Comma-, semicolon-, or line-separated exact prefab names that must not return fuel. Use this for fireplaces modified to accept multiple fuel item types because Valheim stores only a single fuel amount and does not preserve which fuel items were added. [Synced with Server]");
            // Subscribes before the first refresh. The set then matches the loaded value right
            // away and is rebuilt whenever the setting changes.
            FireplaceExcludedPrefabs.SettingChanged += (sender, args) => RefreshExcludedFireplacePrefabs();
            RefreshExcludedFireplacePrefabs();

            SmelterInputReturnEnabled = BindServerConfig("Smelters", "Return input items", true, "Allow returning the newest raw item from a smelter input queue. [Synced with Server]");
            SmelterFuelReturnEnabled = BindServerConfig("Smelters", "Return fuel", true, "Allow returning one remaining fuel item from smelters that use a fixed fuel item. [Synced with Server]");
            SmelterFuelExcludedPrefabs = BindServerConfig("Smelters", "Fuel return excluded prefabs", string.Empty, "Comma-, semicolon-, or line-separated exact prefab names that must not return fuel. Use this for smelters modified to accept multiple fuel item types because Valheim stores only a single fuel amount and does not preserve which fuel items were added. [Synced with Server]");
            SmelterFuelExcludedPrefabs.SettingChanged += (sender, args) => RefreshExcludedSmelterFuelPrefabs();
            RefreshExcludedSmelterFuelPrefabs();

            FermenterIngredientReturnEnabled = BindServerConfig("Fermenters", "Return ingredient", true, "Allow returning the original ingredient while a fermenter is still fermenting. [Synced with Server]");
            FermenterIngredientReturnProgressLimit = BindServerConfig("Fermenters", "Maximum return progress", 0f,
                new ConfigDescription(
                    "Maximum fermentation progress at which the original ingredient can still be returned. 0 disables this restriction; values above 0 limit returns to that fraction of the fermentation time. For example 25% means mead can only be returned in first 15 minutes of fermenting. [Synced with Server]",
                    new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes { ShowRangeAsPercent = true }));

            TurretAmmoReturnEnabled = BindServerConfig("Turrets", "Return ammunition", false, "Allow returning one loaded ammunition item from turrets configured to refund ammunition when destroyed. Turrets do not preserve cheated provenance, so returned ammunition is always cleared of the cheated marker. [Synced with Server]");
        }

        /// <summary>
        /// Passed as a config tag. Configuration manager tools read its fields by name, so the
        /// field name must stay `ShowRangeAsPercent`.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public bool? ShowRangeAsPercent = false;
        }

        /// <summary>
        /// Splits on commas, semicolons and line breaks, then trims each piece. Example: " a, b;\nc
        /// ,, " gives {a, b, c}. Spaces inside a name are kept, duplicates collapse, and a null
        /// entry yields an empty set.
        /// </summary>
        private static void RefreshExcludedPrefabNames(ConfigEntry<string> entry, HashSet<string> names)
        {
            names.Clear();
            string value = entry?.Value ?? string.Empty;
            // `RemoveEmptyEntries` drops empty pieces, but whitespace-only pieces survive the
            // split and are discarded by the length check after trimming.
            foreach (string prefab in value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = prefab.Trim();
                if (trimmed.Length > 0)
                    names.Add(trimmed);
            }
        }

        private static void RefreshExcludedFireplacePrefabs()
        {
            RefreshExcludedPrefabNames(FireplaceExcludedPrefabs, ExcludedFireplacePrefabNames);
        }

        private static void RefreshExcludedSmelterFuelPrefabs()
        {
            RefreshExcludedPrefabNames(SmelterFuelExcludedPrefabs, ExcludedSmelterFuelPrefabNames);
        }

        internal static bool IsFireplaceExcluded(Fireplace fireplace)
        {
            if (!fireplace)
                return false;

            // Uses the network view's prefab name when the view is valid, otherwise derives it
            // from the game object's name. An empty name is never treated as excluded.
            string prefabName = fireplace.m_nview != null && fireplace.m_nview.IsValid() ? fireplace.m_nview.GetPrefabName() : Utils.GetPrefabName(fireplace.gameObject);
            return !string.IsNullOrEmpty(prefabName) && ExcludedFireplacePrefabNames.Contains(prefabName);
        }

        internal static bool IsSmelterFuelExcluded(Smelter smelter)
        {
            if (!smelter)
                return false;

            // Same name resolution as for fireplaces, checked against the smelter fuel exclusion
            // set.
            string prefabName = smelter.m_nview != null && smelter.m_nview.IsValid() ? smelter.m_nview.GetPrefabName() : Utils.GetPrefabName(smelter.gameObject);
            return !string.IsNullOrEmpty(prefabName) && ExcludedSmelterFuelPrefabNames.Contains(prefabName);
        }

        /// <summary>
        /// `ConfigSyncMode.Server` entries take their values from the server once sync is done.
        /// </summary>
        private ConfigEntry<T> BindServerConfig<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = Config.Bind(section, key, defaultValue, description);
            ConfigSync.AddConfigEntry(entry, ConfigSyncMode.Server);
            return entry;
        }

        private ConfigEntry<T> BindServerConfig<T>(string section, string key, T defaultValue, string description) => BindServerConfig(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// `ConfigSyncMode.Client` entries stay local to each client.
        /// </summary>
        private ConfigEntry<T> BindClientConfig<T>(string section, string key, T defaultValue, string description)
        {
            var entry = Config.Bind(section, key, defaultValue, description);
            ConfigSync.AddConfigEntry(entry, ConfigSyncMode.Client);
            return entry;
        }

        internal static void LogInfo(object value)
        {
            // Writes only when client logging is on; an unbound entry counts as off.
            if (LoggingEnabled?.Value ?? false)
                Instance.Logger.LogInfo(value);
        }

        internal static void LogWarning(object value)
        {
            // Warnings are written regardless of the logging setting.
            Instance.Logger.LogWarning(value);
        }
    }
}
