// Stand-in for ServerSync: it keeps what it is given. There is no server here, so it enforces
// nothing.
using System;
using BepInEx.Configuration;

namespace ServerSync
{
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
        /// <summary>The entry that, when on, makes the server's values the ones in force.</summary>
        public object LockingConfigEntry { get; private set; }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            return new SyncedConfigEntry<T>(configEntry);
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            LockingConfigEntry = lockingConfig;
        }
    }

    public class SyncedConfigEntry<T>
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }

        public ConfigEntry<T> SourceConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
    }
}
