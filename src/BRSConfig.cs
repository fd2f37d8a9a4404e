/*
 * Holds the plugin's settings as static BepInEx entries and derives from them the list of accepted
 * resurrection items and whether an item is really required. Init must run before any entry is
 * read, because every entry is null until then; the derived properties partly guard against that.
 * The item list is parsed lazily from one raw prefab string and cached. Every other item property
 * reads through ResurrectionItemPrefabs, so they all see the same parsed result. The two Effective
 * flags switch an item requirement off whenever no item is configured.
 */
using BepInEx.Configuration;

namespace BraleNo
{
    internal static class BRSConfig
    {
        internal static ConfigEntry<bool> LockConfiguration;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<float> DownedSeconds;
        internal static ConfigEntry<bool> AutoReleaseWhenTimerEnds;
        internal static ConfigEntry<bool> AllowSelfPotionRevive;
        internal static ConfigEntry<bool> RequireItemForSelfRevive;
        internal static ConfigEntry<bool> AllowFriendRevive;
        internal static ConfigEntry<bool> RequirePotionForFriendRevive;
        internal static ConfigEntry<bool> EnableTimedFriendRevive;
        internal static ConfigEntry<float> FriendReviveHoldSeconds;
        internal static ConfigEntry<string> ResurrectionPotionPrefabName;
        internal static ConfigEntry<int> ResurrectionItemAmount;
        internal static ConfigEntry<float> ResurrectionCooldownMinutes;
        internal static ConfigEntry<float> ReviveHealthPercent;
        internal static ConfigEntry<float> ReviveDistance;
        internal static ConfigEntry<string> DownedPresentationMode;

        /// <summary>
        /// Parse cache, returned as the same array to every caller and tied to the raw string it
        /// was built from.
        /// </summary>
        private static string[] _cachedItemPrefabs = new string[0];
        /// <summary>
        /// Starts as null rather than empty so the first read always parses, even when the
        /// configured string is empty.
        /// </summary>
        private static string _lastItemConfig = null;

        // Accepts either comma or semicolon separated prefab IDs; whitespace and duplicates are removed.
        internal static string[] ResurrectionItemPrefabs
        {
            get
            {
                // A null entry (read before Init) or a null value is treated as an empty list.
                string raw = ResurrectionPotionPrefabName?.Value ?? string.Empty;
                // Reparses only when the text has changed, such as after the value is edited or
                // replaced by a synchronized one.
                if (raw == _lastItemConfig) return _cachedItemPrefabs;

                // Example: "A;a , ,,B" splits into "A", "a ", " ", "B"; RemoveEmptyEntries drops
                // the empty slot between the last two commas, and the trim and length check below
                // discard the whitespace-only one.
                string[] parts = raw.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                var values = new System.Collections.Generic.List<string>(parts.Length);
                // Case-insensitive, so in the example "a" is rejected as a duplicate of "A" and
                // the result is {"A", "B"}, keeping the first spelling and the order of first
                // appearance.
                var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (string part in parts)
                {
                    string value = part.Trim();
                    if (value.Length > 0 && seen.Add(value))
                        values.Add(value);
                }

                _cachedItemPrefabs = values.ToArray();
                _lastItemConfig = raw;
                return _cachedItemPrefabs;
            }
        }

        internal static string ResurrectionItemPrefab
        {
            get
            {
                // First configured ID, or an empty string when nothing is configured.
                string[] values = ResurrectionItemPrefabs;
                return values.Length > 0 ? values[0] : string.Empty;
            }
        }

        internal static string ResurrectionItemOptionsDisplay
        {
            // Joins the IDs for display, giving "A / B" for the example above and an empty string
            // for an empty list.
            get { return string.Join(" / ", ResurrectionItemPrefabs); }
        }

        internal static bool HasResurrectionItemConfigured
        {
            get { return ResurrectionItemPrefabs.Length > 0; }
        }

        internal static bool RequireItemForSelfReviveEffective
        {
            // The null check covers reads before Init. A blank prefab list makes this false even
            // when the setting is on, which matches the setting's own description.
            get { return (RequireItemForSelfRevive != null && RequireItemForSelfRevive.Value) && HasResurrectionItemConfigured; }
        }

        internal static bool RequireItemForFriendReviveEffective
        {
            // Same rule for reviving others: the toggle alone is not enough without at least one
            // parsed item ID.
            get { return (RequirePotionForFriendRevive != null && RequirePotionForFriendRevive.Value) && HasResurrectionItemConfigured; }
        }

        internal static void Init(Launch plugin)
        {
            LockConfiguration = plugin.config("0 General", "Lock Configuration", true, "If on, server values are enforced.");
            // The trailing false keeps this entry per-client instead of having the server push its
            // value.
            DebugLogging = plugin.config("0 General", "Debug Logging", false, "Local-only detailed logging for Downed/UI initialization, recovery and fallback. Not synchronized by ServerSync.", false);

            DownedSeconds = plugin.config("0 General", "Downed Seconds", 120f, "How long player stays downed.");
            AutoReleaseWhenTimerEnds = plugin.config("0 General", "Auto Release When Timer Ends", true, "Auto death after timer.");
            ResurrectionCooldownMinutes = plugin.config("0 General", "Cooldown Minutes", 10f, "Cooldown after revive.");

            ReviveHealthPercent = plugin.config("0 General", "Revive Health Percent", 0.25f, "Health after revive.");
            ReviveDistance = plugin.config("0 General", "Revive Distance", 3f, "Max revive distance.");

            // The acceptable-value list limits the mode to four names, and the ConfigDescription
            // overload is needed to attach it.
            DownedPresentationMode = plugin.config("0 General", "Downed Presentation Mode", "Sit",
                new ConfigDescription("Server-synchronized pose/animation used for every player while downed.",
                    new AcceptableValueList<string>("Sit", "Bed", "Dance", "Headbang")));

            AllowSelfPotionRevive = plugin.config("1 Self Revive", "Allow Self Revive", true, "Allow self revive.");
            RequireItemForSelfRevive = plugin.config("1 Self Revive", "Require Item For Self Revive", true, "Require item for self revive. If Resurrection Item Prefab is blank, item requirement is disabled.");

            AllowFriendRevive = plugin.config("2 Friend Revive", "Allow Friend Revive", true, "Allow other players to revive a downed player.");
            RequirePotionForFriendRevive = plugin.config("2 Friend Revive", "Require Item For Friend Revive", true, "Require item for reviving others. If Resurrection Item Prefab is blank, item requirement is disabled.");
            EnableTimedFriendRevive = plugin.config("2 Friend Revive", "Enable Timed Friend Revive", false, "Optional hold-to-revive with the Use key. Disabled by default; existing instant revival stays unchanged.");
            // BepInEx clamps values outside 0 to 60 into that range.
            FriendReviveHoldSeconds = plugin.config("2 Friend Revive", "Friend Revive Hold Seconds", 4f,
                new ConfigDescription("Seconds to hold Use before completing a friend revive. 0 means instant, even when timed mode is enabled. Applies only to reviving other players, not self-revive.",
                    new AcceptableValueRange<float>(0f, 60f)));

            // This raw text is what ResurrectionItemPrefabs parses; the default yields a one-item
            // list.
            ResurrectionPotionPrefabName = plugin.config("3 Items", "Resurrection Item Prefab", "MeadHealthMinor", "Allowed item prefab IDs separated by commas or semicolons (OR logic). Only one type is needed in the configured amount. Leave blank to disable item requirement.");
            ResurrectionItemAmount = plugin.config("3 Items", "Resurrection Item Amount", 1, "Amount required.");
        }
    }
}
