/*
 * Extension methods that keep the downed flag, downed deadline, release request and last
 * potion-revive time in the player's networked ZDO, so clients reading the same ZDO see the same
 * values. Getters return false or zero when the player, its view or the ZDO is missing, and
 * setters then do nothing. The downed deadline is stored twice: as a local Time.time value and as
 * network-time ticks. GetRemainingDownedSeconds prefers the network-time ticks.
 */
using System;
using UnityEngine;

namespace BraleNo
{
    internal static class BRSPlayerExtensions
    {
        private static ZDO GetValidZdo(Player player)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid())
                return null;

            return player.m_nview.GetZDO();
        }

        public static bool IsDowned(this Player player)
        {
            var z = GetValidZdo(player);
            return z != null && z.GetBool("brs_downed");
        }

        public static float GetDownedUntil(this Player player)
        {
            var z = GetValidZdo(player);
            return z != null ? z.GetFloat("brs_downed_until") : 0f;
        }

        public static long GetDownedUntilNetworkTicks(this Player player)
        {
            var z = GetValidZdo(player);
            return z != null ? z.GetLong("brs_downed_until_net_ticks") : 0L;
        }

        /// <summary>
        /// until is a Time.time deadline, and its remaining span is added to the network time. For
        /// example, until 500 at Time.time 380 stores network now plus 120 s. Clearing writes
        /// zeros, and every call resets the release request.
        /// </summary>
        public static void SetDowned(this Player player, bool value, float until)
        {
            var z = GetValidZdo(player);
            if (z == null)
                return;

            z.Set("brs_downed", value);
            z.Set("brs_downed_until", value ? until : 0f);

            long netTicks = 0L;
            if (value && ZNet.instance != null)
            {
                float remaining = Mathf.Max(0f, until - Time.time);
                netTicks = ZNet
                    .instance
                    .GetTime()
                    .AddSeconds(remaining)
                    .Ticks;
            }

            z.Set("brs_downed_until_net_ticks", netTicks);
            z.Set("brs_release_requested", false);
        }

        /// <summary>
        /// Read by the owner's Tick, which performs the real death when this is set.
        /// </summary>
        public static bool ReleaseRequested(this Player player)
        {
            var z = GetValidZdo(player);
            return z != null && z.GetBool("brs_release_requested");
        }

        public static void SetReleaseRequested(this Player player, bool value)
        {
            var z = GetValidZdo(player);
            if (z == null)
                return;

            z.Set("brs_release_requested", value);
        }

        public static void RequestRelease(this Player player)
        {
            SetReleaseRequested(player, true);
        }

        public static void ClearReleaseRequest(this Player player)
        {
            SetReleaseRequested(player, false);
        }

        public static long GetLastPotionReviveTicks(this Player player)
        {
            var z = GetValidZdo(player);
            return z != null ? z.GetLong("brs_last_potion_revive_time") : 0L;
        }

        public static void SetLastPotionReviveTicks(this Player player, long ticks)
        {
            var z = GetValidZdo(player);
            if (z == null)
                return;

            z.Set("brs_last_potion_revive_time", ticks);
        }

        public static float GetRemainingDownedSeconds(this Player player)
        {
            long netTicks = GetDownedUntilNetworkTicks(player);

            // The network deadline is used when it is set. A tick value outside DateTime's range
            // throws and falls back to the local deadline.
            if (netTicks > 0 && ZNet.instance != null)
            {
                try
                {
                    DateTime release = new DateTime(netTicks);
                    return Mathf.Max(
                        0f,
                        (float)(release - ZNet.instance.GetTime()).TotalSeconds);
                }
                catch
                {
                    // Fall through to the local-session fallback.
                }
            }

            // Do not use Time.time as a cross-client deadline. It is a client-local
            // clock and causes desynchronized remaining times and premature deaths.
            return Mathf.Max(0f, GetDownedUntil(player) - Time.time);
        }

        public static bool HasActivePotionReviveCooldown(this Player player)
        {
            return GetRemainingPotionReviveCooldownMinutes(player) > 0f;
        }

        /// <summary>
        /// Returns zero when no revive was recorded or the cooldown is zero or less. Otherwise the
        /// stored ticks are read as UTC and compared with the local UTC clock: a 10-minute cooldown
        /// with 3.5 minutes elapsed leaves 6.5.
        /// </summary>
        public static float GetRemainingPotionReviveCooldownMinutes(this Player player)
        {
            long ticks = GetLastPotionReviveTicks(player);
            if (ticks <= 0L)
                return 0f;

            float cooldown = BRSConfig.ResurrectionCooldownMinutes.Value;
            if (cooldown <= 0f)
                return 0f;

            DateTime last;
            try
            {
                last = new DateTime(ticks, DateTimeKind.Utc);
            }
            catch
            {
                return 0f;
            }

            double elapsedMinutes = (DateTime.UtcNow - last).TotalMinutes;
            return Mathf.Max(0f, cooldown - (float)elapsedMinutes);
        }
    }
}
