/*
 * Plugin entry point. Awake routes the shared audio service's logging to this plugin's logger and
 * loads the JSON data. It then creates the configuration, makes Lock Configuration the ServerSync
 * lock and applies the Harmony patches. OnDestroy removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;

namespace BraleNo
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Launch : BaseUnityPlugin
    {
        public const string PluginGUID = "brivovel.beldevio.RalmeRa";
        public const string PluginName = "RalmeRa";
        public const string PluginVersion = "1.0.14";

        internal static Launch Instance;
        internal static Harmony Harmony;
        /// <summary>
        /// Raised only while PerformRealDeath runs SetHealth(0) and OnDeath, and reset in its
        /// finally block.
        /// </summary>
        internal static bool AllowOriginalDeath;

        private readonly Harmony harmony = new Harmony(PluginGUID);
        public static JsonLoader jsonLoader = new JsonLoader();

        /// <summary>
        /// With the minimum required version equal to the current one, peers below this version
        /// fail ServerSync's version check.
        /// </summary>
        internal static readonly ConfigSync configSync = new ConfigSync(PluginGUID)
        {
            DisplayName = PluginName,
            CurrentVersion = PluginVersion,
            MinimumRequiredVersion = PluginVersion
        };

        internal static Launch _self;

        /// <summary>
        /// Binds the entry in the plugin's BepInEx config file and registers it with ServerSync.
        /// Passing false for synchronizedSetting keeps the value local, as Debug Logging does.
        /// </summary>
        internal ConfigEntry<T> config<T>(
            string group,
            string name,
            T value,
            ConfigDescription description,
            bool synchronizedSetting = true)
        {
            ConfigEntry<T> entry = Config.Bind(group, name, value, description);
            SyncedConfigEntry<T> syncedEntry = configSync.AddConfigEntry(entry);
            syncedEntry.SynchronizedConfig = synchronizedSetting;
            return entry;
        }

        internal ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        private void Awake()
        {
            Instance = this;
            _self = this;

Brivovel.Shared.AudioRoutingService.ConfigureLogging(
message => Logger.LogInfo(message),
message => Logger.LogWarning(message),
message => Logger.LogError(message));
Brivovel.Shared.AudioRoutingService.DebugLogging = false;

            jsonLoader.loadJson();
            BRSConfig.Init(this);

            // The lock entry only exists after BRSConfig.Init, so it is registered here, after
            // that call.
            if (BRSConfig.LockConfiguration != null)
                configSync.AddLockingConfigEntry(BRSConfig.LockConfiguration);

            Harmony = harmony;
            // PatchAll applies the Harmony patch classes in this assembly. UnpatchSelf in
            // OnDestroy removes only the patches made under this Harmony id.
            harmony.PatchAll();
            Logger.LogInfo("RalmeRa loaded.");
        }

        private void OnDestroy()
        {
            Harmony?.UnpatchSelf();
        }
    }
}
