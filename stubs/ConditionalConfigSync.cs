// Stand-in for the maker's config-sync plugin, written from the plugin's calls alone. There is no
// network here: it keeps which settings are synced in which mode and which one locks them, and
// whether the first sync of a session is done.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode
    {
        Server,
        Client
    }

    public enum ModRequirementMode
    {
        Optional,
        Required
    }

    public class ConfigSync
    {
        public ConfigSync(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public ModRequirementMode ModRequirementMode { get; set; }

        /// <summary>
        /// False until the host side of a session has received the server's settings.
        /// </summary>
        public bool InitialSyncDone { get; set; }

        public Dictionary<ConfigEntryBase, ConfigSyncMode> ConfigEntries { get; } = new Dictionary<ConfigEntryBase, ConfigSyncMode>();

        public ConfigEntryBase LockingConfigEntry { get; private set; }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => LockingConfigEntry = lockingConfig;

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry, ConfigSyncMode syncMode) => ConfigEntries[configEntry] = syncMode;
    }
}
