/*
 * Keeps a player's downed flag, downed end time, release request, revive grace window and last
 * potion-revive time as values on the player's networked ZDO, and derives remaining times from
 * them. Reads return defaults (false or 0) when the network view is missing or invalid. Writes
 * also require the local player to own the object and are silently dropped otherwise. The downed
 * end time is stored twice: as a local Time.time value and as network-time ticks, and the
 * remaining-time query prefers the ticks. The potion cooldown is measured against the UTC wall
 * clock, not network time.
 */
using System;
using UnityEngine;

namespace BraleNo
{
    internal static class BRSPlayerExtensions
    {
        /// <summary>
        /// The downed flag is read and written through this precomputed hash, while the other keys
        /// are passed as strings.
        /// </summary>
        private static readonly int DownedKeyHash = StringExtensionMethods.GetStableHashCode("brs_downed");
        private const string ReviveGraceUntilKey = "brs_revive_grace_until_net_ticks";

        /// <summary>
        /// Returns null for a null player or a missing or invalid network view. Every accessor here
        /// treats null as "no data".
        /// </summary>
        private static ZDO GetValidZdo(Player player)
        {
            return player == null || player.m_nview == null || !player.m_nview.IsValid() ? null : player.m_nview.GetZDO();
        }

        public static bool IsDowned(this Player player)
        {
            ZDO zdo = GetValidZdo(player);
            return zdo != null && zdo.GetBool(DownedKeyHash, false);
        }

        public static float GetDownedUntil(this Player player)
        {
            ZDO zdo = GetValidZdo(player);
            return zdo == null ? 0f : zdo.GetFloat("brs_downed_until", 0f);
        }

        public static long GetDownedUntilNetworkTicks(this Player player)
        {
            ZDO zdo = GetValidZdo(player);
            return zdo == null ? 0L : zdo.GetLong("brs_downed_until_net_ticks", 0L);
        }

        /// <summary>
        /// Setting downed stores until, a Time.time value, and also converts the time left into
        /// network ticks so peers with a different local clock can compute the same end. Example:
        /// until = Time.time + 30 stores network time now plus 30 seconds, in ticks. Clearing
        /// writes 0 to both values. Either way, any pending release request is reset.
        /// </summary>
        public static void SetDowned(this Player player, bool value, float until)
        {
            ZDO zdo = GetValidZdo(player);
            if (zdo == null || !player.IsOwner())
            {
                return;
            }

            zdo.Set(DownedKeyHash, value);
            zdo.Set("brs_downed_until", value ? until : 0f);
            long networkUntil = 0L;
            // Without ZNet the ticks stay 0, and readers fall back to the local timer.
            if (value && ZNet.instance != null)
            {
                float remainingSeconds = Mathf.Max(0f, until - Time.time);
                networkUntil = ZNet.instance.GetTime()
                    .AddSeconds(remainingSeconds)
                    .Ticks;
            }
            zdo.Set("brs_downed_until_net_ticks", networkUntil);
            zdo.Set("brs_release_requested", false);
        }

        public static bool ReleaseRequested(this Player player)
        {
            ZDO zdo = GetValidZdo(player);
            return zdo != null && zdo.GetBool("brs_release_requested", false);
        }

        public static void SetReleaseRequested(this Player player, bool value)
        {
            ZDO zdo = GetValidZdo(player);
            if (zdo == null || player == null || !player.IsOwner())
            {
                return;
            }

            zdo.Set("brs_release_requested", value);
        }

        public static void RequestRelease(this Player player)
        {
            SetReleaseRequested(player, true);
        }

        public static void ClearReleaseRequest(this Player player)
        {
            SetReleaseRequested(player, false);
        }

        /// <summary>
        /// A positive duration stores network time now plus that many seconds, as ticks. Zero or a
        /// negative duration stores 0, which ends any grace.
        /// </summary>
        public static void SetReviveGrace(this Player player, float seconds)
        {
            ZDO zdo = GetValidZdo(player);
            if (zdo == null || ZNet.instance == null || player == null || !player.IsOwner())
            {
                return;
            }

            long until = seconds > 0f
                ? ZNet.instance.GetTime()
                    .AddSeconds(seconds)
                    .Ticks
                : 0L;
            zdo.Set(ReviveGraceUntilKey, until);
        }

        public static bool InReviveGrace(this Player player)
        {
            ZDO zdo = GetValidZdo(player);
            if (zdo == null || ZNet.instance == null)
            {
                return false;
            }

            long until = zdo.GetLong(ReviveGraceUntilKey, 0L);
            // Grace lasts only while the current network time is before the stored end. A stored 0
            // means no grace.
            return until > 0L && ZNet.instance.GetTime().Ticks < until;
        }

        public static long GetLastPotionReviveTicks(this Player player)
        {
            ZDO zdo = GetValidZdo(player);
            return zdo == null ? 0L : zdo.GetLong("brs_last_potion_revive_time", 0L);
        }

        public static void SetLastPotionReviveTicks(this Player player, long ticks)
        {
            ZDO zdo = GetValidZdo(player);
            if (zdo == null || !player.IsOwner())
            {
                return;
            }

            zdo.Set("brs_last_potion_revive_time", ticks);
        }

        /// <summary>
        /// When network ticks are set, converts them back to a DateTime and subtracts the current
        /// network time; the catch handles tick values DateTime rejects. Otherwise uses the local
        /// Time.time timer. The result is never negative.
        /// </summary>
        public static float GetRemainingDownedSeconds(this Player player)
        {
            long networkUntil = GetDownedUntilNetworkTicks(player);
            if (networkUntil > 0L && ZNet.instance != null)
            {
                try
                {
                    DateTime untilTimeUtc = new DateTime(networkUntil);
                    float remainingSeconds = (float)(untilTimeUtc - ZNet.instance.GetTime())
                        .TotalSeconds;
                    return Mathf.Max(0f, remainingSeconds);
                }
                catch
                {
                    // Fall through to the old local timer if network ticks are malformed.
                }
            }

            return Mathf.Max(0f, GetDownedUntil(player) - Time.time);
        }

        public static bool HasActivePotionReviveCooldown(this Player player)
        {
            return GetRemainingPotionReviveCooldownMinutes(player) > 0f;
        }

        /// <summary>
        /// Remaining time is the configured minutes minus the minutes since the stored UTC ticks,
        /// floored at 0. Example: a 10-minute cooldown and a last use 4 minutes ago gives 6. No
        /// record, a non-positive setting, or ticks DateTime cannot hold each give 0.
        /// </summary>
        public static float GetRemainingPotionReviveCooldownMinutes(this Player player)
        {
            long lastPotionReviveTicks = GetLastPotionReviveTicks(player);
            if (lastPotionReviveTicks <= 0L)
                return 0f;

            float cooldownMinutes = BRSConfig.ResurrectionCooldownMinutes.Value;
            if (cooldownMinutes <= 0f)
                return 0f;

            DateTime lastUseUtc;
            try
            {
                lastUseUtc = new DateTime(lastPotionReviveTicks, DateTimeKind.Utc);
            }
            catch
            {
                return 0f;
            }

            double elapsedMinutes = (DateTime.UtcNow - lastUseUtc).TotalMinutes;
            return Mathf.Max(0f, cooldownMinutes - (float)elapsedMinutes);
        }
    }
}
