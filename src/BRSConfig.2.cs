/*
 * Holds the plugin's configuration entries as static fields and derives the effective item rules
 * from them. Init fills the fields once through the plugin's config helper. Reads before Init see
 * null entries, and the derived properties treat a null entry as off or blank. An item requirement
 * applies only when its Require switch is on and a non-blank item prefab name is set.
 */
using BepInEx.Configuration;
using ServerSync;

namespace BraleNo
{
    internal static class BRSConfig
    {
        /// <summary>
        /// Launch.Awake registers this entry as the ServerSync locking entry, after Init has
        /// created it.
        /// </summary>
        internal static ConfigEntry<bool> LockConfiguration;
        internal static ConfigEntry<bool> DebugLogging;

        internal static ConfigEntry<float> DownedSeconds;
        internal static ConfigEntry<bool> AutoReleaseWhenTimerEnds;

        internal static ConfigEntry<bool> AllowSelfPotionRevive;
        internal static ConfigEntry<bool> RequireItemForSelfRevive;

        internal static ConfigEntry<bool> AllowFriendRevive;
        internal static ConfigEntry<bool> RequirePotionForFriendRevive;

        internal static ConfigEntry<string> ResurrectionPotionPrefabName;
        internal static ConfigEntry<int> ResurrectionItemAmount;
        internal static ConfigEntry<float> ResurrectionCooldownMinutes;
        internal static ConfigEntry<float> ReviveHealthPercent;
        internal static ConfigEntry<float> ReviveDistance;
        internal static ConfigEntry<string> DownedPresentationMode;

        /// <summary>
        /// Gives the trimmed prefab name, or an empty string when the entry or its value is null.
        /// For example, "  MeadHealthMinor " becomes "MeadHealthMinor" and "   " becomes empty.
        /// </summary>
        internal static string ResurrectionItemPrefab =>
            ResurrectionPotionPrefabName != null && ResurrectionPotionPrefabName.Value != null
                ? ResurrectionPotionPrefabName.Value.Trim()
                : string.Empty;

        internal static bool HasResurrectionItemConfigured =>
            !string.IsNullOrWhiteSpace(ResurrectionItemPrefab);

        /// <summary>
        /// Holds only when the switch is on and an item name is set, so a blank Resurrection Item
        /// Prefab turns the requirement off even with the switch true. The friend rule below works
        /// the same way.
        /// </summary>
        internal static bool RequireItemForSelfReviveEffective =>
            RequireItemForSelfRevive != null && RequireItemForSelfRevive.Value && HasResurrectionItemConfigured;

        internal static bool RequireItemForFriendReviveEffective =>
            RequirePotionForFriendRevive != null && RequirePotionForFriendRevive.Value && HasResurrectionItemConfigured;

        /// <summary>
        /// Must run before any code reads these fields. Every entry is server-synchronized through
        /// the helper's default, except Debug Logging, which passes false and stays local.
        /// </summary>
        internal static void Init(Launch plugin)
        {
            LockConfiguration = plugin.config("0 General", "Lock Configuration", true, "If on, server values are enforced.");
            DebugLogging = plugin.config("0 General", "Debug Logging", false, "Local-only detailed logging for Downed/UI initialization, recovery and fallback. Not synchronized by ServerSync.", false);
            DownedSeconds = plugin.config("0 General", "Downed Seconds", 120f, "How long player stays downed.");
            AutoReleaseWhenTimerEnds = plugin.config("0 General", "Auto Release When Timer Ends", true, "Auto death after timer.");
            ResurrectionCooldownMinutes = plugin.config("0 General", "Cooldown Minutes", 10f, "Cooldown after revive.");
            // A fraction of max health: 0.25 on a 100-health player gives 25. ReviveHere clamps it
            // to the range 0 to 1.
            ReviveHealthPercent = plugin.config("0 General", "Revive Health Percent", 0.25f, "Health after revive.");
            ReviveDistance = plugin.config("0 General", "Revive Distance", 3f, "Max revive distance.");
            // The acceptable-value list limits the entry to these four modes. The presentation
            // code maps each mode to an animator name and falls back to sitting for anything else.
            DownedPresentationMode = plugin.config<string>(
                "0 General",
                "Downed Presentation Mode",
                "Sit",
                new ConfigDescription(
                    "Server-synchronized pose/animation used for every player while downed.",
                    new AcceptableValueList<string>("Sit", "Bed", "Dance", "Headbang")));

            AllowSelfPotionRevive = plugin.config("1 Self Revive", "Allow Self Revive", true, "Allow self revive.");
            RequireItemForSelfRevive = plugin.config("1 Self Revive", "Require Item For Self Revive", true, "Require item for self revive. If Resurrection Item Prefab is blank, item requirement is disabled.");

            AllowFriendRevive = plugin.config("2 Friend Revive", "Allow Friend Revive", true, "Allow other players to revive a downed player.");
            RequirePotionForFriendRevive = plugin.config("2 Friend Revive", "Require Item For Friend Revive", true, "Require item for reviving others. If Resurrection Item Prefab is blank, item requirement is disabled.");

            // Blanking this disables both item requirements through HasResurrectionItemConfigured,
            // while the cooldown and other rules stay active.
            ResurrectionPotionPrefabName = plugin.config("3 Items", "Resurrection Item Prefab", "MeadHealthMinor", "Item prefab name. Leave blank to disable the item requirement while keeping revive cooldown/rules active.");
            // Revive and hover code raise values below 1 to 1, so 0 still requires one item.
            ResurrectionItemAmount = plugin.config("3 Items", "Resurrection Item Amount", 1, "Amount required.");
        }
    }
}
