/*
 * Entry point of the BepInEx plugin. On Awake it loads JSON data, binds all settings through the
 * config helper so ServerSync can share them, and makes Lock Configuration the server lock. It
 * then applies every Harmony patch in the assembly, and OnDestroy removes those patches again.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace BraleNo
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Launch : BaseUnityPlugin
    {
        public const string PluginGUID = "brivovel.beldevio.RalmeRa";
        public const string PluginName = "RalmeRa";
        public const string PluginVersion = "1.0.18";

        internal static Launch Instance;
        internal static Harmony Harmony;
        internal static bool AllowOriginalDeath = false;
        internal static Launch _self;

        public static JsonLoader jsonLoader = new JsonLoader();

        /// <summary>
        /// Shared by every setting bound through config; MinimumRequiredVersion equal to the
        /// current version makes ServerSync refuse peers running an older version.
        /// </summary>
        internal static readonly ConfigSync configSync = new ConfigSync(PluginGUID)
        {
            DisplayName = PluginName,
            CurrentVersion = PluginVersion,
            MinimumRequiredVersion = PluginVersion
        };

        /// <summary>
        /// Binds the entry in the BepInEx config file and registers it with configSync; passing
        /// false for synchronizedSetting keeps the value client-local.
        /// </summary>
        internal ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, description);
            SyncedConfigEntry<T> syncedConfigEntry = configSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;
            return configEntry;
        }

        /// <summary>
        /// String overload that wraps the text in a ConfigDescription.
        /// </summary>
        internal ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        private void Awake()
        {
            Instance = this;
            _self = this;
            // Routes the shared audio service's messages to this plugin's logger.
            Brivovel.Shared.AudioRoutingService.ConfigureLogging(
                message => Logger.LogInfo(message),
                message => Logger.LogWarning(message),
                message => Logger.LogError(message));
            Brivovel.Shared.AudioRoutingService.DebugLogging = false;

            // Runs before any setting is bound.
            jsonLoader.loadJson();
            BRSConfig.Init(this);

            // Must follow Init, since LockConfiguration is only assigned there.
            if (BRSConfig.LockConfiguration != null)
                configSync.AddLockingConfigEntry(BRSConfig.LockConfiguration);

            // The instance field initializer has already run, so harmony is set here; the static
            // copy is what OnDestroy unpatches.
            Harmony = harmony;
            harmony.PatchAll();

            Logger.LogInfo("RalmeRa loaded.");
        }

        private readonly Harmony harmony = new Harmony(PluginGUID);

        private void OnDestroy()
        {
            // The null-conditional covers destruction before Awake assigned the static.
            Harmony?.UnpatchSelf();
        }
    }
}
