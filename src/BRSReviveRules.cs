/*
 * Decides whether a friend revive or a self revive may happen. When it may not, it returns a
 * localization token or plain message as the reason. It also records potion-revive use. Checks run
 * in a fixed order and the first failing one supplies the reason. The cooldown compares the
 * last-use UTC ticks stored on the target's ZDO against the configured minutes. Item checks go
 * through BRSItemUtils using the configured amount.
 */
using System;
using UnityEngine;

namespace BraleNo
{
    /// <summary>
    /// Centralized validation for revive, shared by self/friend revive.
    /// </summary>
    internal static class BRSReviveRules
    {
        internal static bool IsWithinReviveDistance(Player reviver, Player target)
        {
            if (reviver == null || target == null)
            {
                return false;
            }

            // Uses straight-line distance between transforms. A negative configured distance is
            // treated as 0, so only players at exactly the same point qualify.
            float maxDistance = Mathf.Max(0f, BRSConfig.ReviveDistance.Value);
            return Vector3.Distance(reviver.transform.position, target.transform.position) <= maxDistance;
        }

        /// <summary>
        /// Uses the same arithmetic as GetRemainingPotionReviveCooldownMinutes, but returns true
        /// only when time is left and reports that time through the out value. Example: a 10-minute
        /// cooldown and a last use 12 minutes ago gives -2, so the result is false with 0.
        /// </summary>
        internal static bool IsPotionReviveOnCooldown(Player target, out float remainingMinutes)
        {
            remainingMinutes = 0f;

            if (target == null)
            {
                return false;
            }

            float cooldownMinutes = Mathf.Max(0f, BRSConfig.ResurrectionCooldownMinutes.Value);
            if (cooldownMinutes <= 0f)
            {
                return false;
            }

            long lastUse = target.GetLastPotionReviveTicks();
            if (lastUse <= 0L)
            {
                return false;
            }

            DateTime lastUseUtc;
            try
            {
                lastUseUtc = new DateTime(lastUse, DateTimeKind.Utc);
            }
            catch
            {
                return false;
            }

            double elapsedMinutes = (DateTime.UtcNow - lastUseUtc).TotalMinutes;
            double remainingMinutesRaw = cooldownMinutes - elapsedMinutes;
            if (remainingMinutesRaw <= 0.0)
            {
                return false;
            }

            remainingMinutes = (float)remainingMinutesRaw;
            return true;
        }

        /// <summary>
        /// This overload always includes the item check on the reviver.
        /// </summary>
        internal static bool CanFriendRevive(Player reviver, Player target, out string reason)
        {
            return CanFriendRevive(reviver, target, out reason, true);
        }

        /// <summary>
        /// The order fixes which message is shown. Identity, downed state and the enable switch
        /// come before distance, cooldown and item. Passing false for checkItem skips only the item
        /// check. The cooldown checked is the target's, while the potion is searched for in the
        /// reviver's inventory.
        /// </summary>
        internal static bool CanFriendRevive(Player reviver, Player target, out string reason, bool checkItem)
        {
            reason = string.Empty;

            if (reviver == null)
            {
                reason = "$tag_brs_reason_no_reviver_bal";
                return false;
            }

            if (target == null)
            {
                reason = "$tag_brs_reason_invalid_revive_target_bal";
                return false;
            }

            if (reviver == target)
            {
                reason = "$tag_brs_reason_use_self_revive_instead_bal";
                return false;
            }

            if (!target.IsDowned())
            {
                reason = "$tag_brs_reason_target_not_downed_bal";
                return false;
            }

            // A null config entry leaves friend revive allowed.
            if (BRSConfig.AllowFriendRevive != null && !BRSConfig.AllowFriendRevive.Value)
            {
                reason = "Friend revive is disabled.";
                return false;
            }

            if (!IsWithinReviveDistance(reviver, target))
            {
                reason = "$msg_toofar";
                return false;
            }

            float cooldownMinutes;
            if (IsPotionReviveOnCooldown(target, out cooldownMinutes))
            {
                reason = BuildCooldownReason(cooldownMinutes);
                return false;
            }

            if (checkItem &&
                BRSConfig.RequireItemForFriendReviveEffective &&
                !BRSItemUtils.TryFindResurrectionPotion(reviver, out _))
            {
                reason = "$tag_brs_need_item_bal " + BRSConfig.ResurrectionItemOptionsDisplay + ".";
                return false;
            }

            return true;
        }

        internal static bool CanSelfRevive(Player target, out string reason)
        {
            reason = string.Empty;

            if (target == null)
            {
                reason = "$tag_brs_reason_invalid_player_bal";
                return false;
            }

            if (!target.IsDowned())
            {
                reason = "$tag_brs_reason_you_are_not_downed_bal";
                return false;
            }

            if (!BRSConfig.AllowSelfPotionRevive.Value)
            {
                reason = "$tag_brs_reason_self_revive_disabled_bal";
                return false;
            }

            float cooldownMinutes;
            if (IsPotionReviveOnCooldown(target, out cooldownMinutes))
            {
                reason = BuildCooldownReason(cooldownMinutes);
                return false;
            }

            // For a self revive, the potion must be in the downed player's own inventory.
            if (BRSConfig.RequireItemForSelfReviveEffective &&
                !BRSItemUtils.TryFindResurrectionPotion(target, out _))
            {
                reason = "$tag_brs_need_item_bal " + BRSConfig.ResurrectionItemOptionsDisplay + " $tag_brs_in_your_inventory_bal";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stamps the current UTC ticks as the last use, which starts the cooldown, then shows the
        /// status effect. A failure there is only logged and does not undo the stamp. The stamp
        /// sticks only on the owning client, because SetLastPotionReviveTicks ignores non-owners.
        /// </summary>
        internal static void MarkPotionReviveUsed(Player target)
        {
            if (target == null)
            {
                return;
            }

            target.SetLastPotionReviveTicks(DateTime.UtcNow.Ticks);

            try
            {
                BRSStatusEffectManager.ApplyCooldownVisual(target);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[RalmeRa] Could not apply cooldown visual: " + ex);
            }
        }

        /// <summary>
        /// Formats to one decimal place. Example: 2.36 shows as 2.4, and negative inputs show as
        /// 0.0.
        /// </summary>
        internal static string BuildCooldownReason(float remainingMinutes)
        {
            float clamped = Mathf.Max(0f, remainingMinutes);
            return "$tag_brs_reason_soul_unstable_bal " +
                   clamped.ToString("0.0") +
                   " $tag_brs_reason_cooldown_left_bal";
        }
    }
}
