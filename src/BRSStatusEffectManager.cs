/*
 * Adds a cooldown status effect to ObjectDB by cloning the existing effect named SoftDeath and
 * renaming it. It caches the clone and applies it to a player with a duration matching the time
 * left on the potion-revive cooldown. Two Harmony postfixes on ObjectDB Awake and CopyOtherDB
 * clear the cache and register the effect again, so the cached reference follows the current
 * database.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BraleNo
{
    /// <summary>
    /// Shows a HUD/status-bar icon and status text during Resurrection Sickness.
    ///
    /// Visual only — does not block revive rules.
    /// The cooldown effect's TTL is kept in sync with the remaining cooldown.
    /// </summary>
    internal static class BRSStatusEffectManager
    {
        private const string SourceEffectName = "SoftDeath";
        private const string CooldownEffectObjectName = "RessurectCooldown_bal";
        private const string CooldownDisplayName = "$tag_brs_ressurection_sickness_bal";
        private const string CooldownTooltip = "$tag_brs_ressurection_sickness_tooltip_bal";

        /// <summary>
        /// May still point into an earlier ObjectDB until ResetCachedEffect clears it.
        /// </summary>
        private static StatusEffect _cachedEffect;

        internal static void ResetCachedEffect()
        {
            _cachedEffect = null;
        }

        /// <summary>
        /// Returns the cached clone if present, otherwise one already registered under the object
        /// name. Failing both, it clones the source effect, sets the name, tooltip and a default
        /// duration of the configured minutes in seconds (at least 1), and adds the clone. Returns
        /// null when ObjectDB or the source effect is missing.
        /// </summary>
        internal static StatusEffect EnsureCooldownEffect()
        {
            if (_cachedEffect != null)
            {
                return _cachedEffect;
            }

            var objectDb = ObjectDB.instance;
            if (objectDb == null)
            {
                return null;
            }

            var existing = FindEffectByObjectName(CooldownEffectObjectName);
            if (existing != null)
            {
                _cachedEffect = existing;
                return _cachedEffect;
            }

            var source = FindEffectByObjectName(SourceEffectName);
            if (source == null)
            {
                return null;
            }

            var effect = UnityEngine.Object.Instantiate(source);
            effect.name = CooldownEffectObjectName;
            effect.m_name = CooldownDisplayName;
            effect.m_tooltip = CooldownTooltip;
            effect.m_ttl = Mathf.Max(1f, BRSConfig.ResurrectionCooldownMinutes.Value * 60f);

            if (objectDb.m_StatusEffects == null)
            {
                objectDb.m_StatusEffects = new List<StatusEffect>();
            }

            objectDb.m_StatusEffects.Add(effect);
            _cachedEffect = effect;
            return _cachedEffect;
        }

        internal static void ApplyCooldownVisual(Player player)
        {
            if (player == null)
            {
                return;
            }

            EnsureCooldownEffect();

            var seMan = player.GetSEMan();
            if (seMan == null)
            {
                return;
            }

            // Looks up effects by the stable hash of the object name, which is the name given to
            // the clone.
            int hash = CooldownEffectObjectName.GetStableHashCode();
            var previous = seMan.GetStatusEffect(hash);
            // Removing and then adding restarts the effect instead of keeping an earlier timer.
            if (previous != null)
            {
                seMan.RemoveStatusEffect(hash, true);
            }

            seMan.AddStatusEffect(hash, true, 0, 0f, -1);

            var applied = seMan.GetStatusEffect(hash);
            if (applied != null)
            {
                // Sets the lifetime to the remaining cooldown in seconds. When the stored time
                // gives no remaining minutes, the full configured length is used instead. Example:
                // 4.5 minutes left gives 270 seconds, with a floor of 1 second.
                float remainingMinutes = player.GetRemainingPotionReviveCooldownMinutes();
                if (remainingMinutes <= 0f)
                {
                    remainingMinutes = Mathf.Max(0f, BRSConfig.ResurrectionCooldownMinutes.Value);
                }

                applied.m_ttl = Mathf.Max(1f, remainingMinutes * 60f);
            }
        }

        /// <summary>
        /// Searches by Unity object name, skipping null entries. The first match wins.
        /// </summary>
        private static StatusEffect FindEffectByObjectName(string objectName)
        {
            var objectDb = ObjectDB.instance;
            if (objectDb == null || objectDb.m_StatusEffects == null)
            {
                return null;
            }

            for (int i = 0; i < objectDb.m_StatusEffects.Count; i++)
            {
                var effect = objectDb.m_StatusEffects[i];
                if (effect == null)
                {
                    continue;
                }

                if (effect.name == objectName)
                {
                    return effect;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Re-registers the cooldown status effect whenever ObjectDB is created or copied.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class BRSObjectDBAwakeStatusEffectPatch
    {
        /// <summary>
        /// Runs after ObjectDB.Awake. It also clears the cached item display name in
        /// BRSHudController.
        /// </summary>
        private static void Postfix()
        {
            BRSStatusEffectManager.ResetCachedEffect();
            BRSStatusEffectManager.EnsureCooldownEffect();
            BRSHudController.ClearCachedItemDisplayName();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class BRSObjectDBCopyOtherDBStatusEffectPatch
    {
        private static void Postfix()
        {
            BRSStatusEffectManager.ResetCachedEffect();
            BRSStatusEffectManager.EnsureCooldownEffect();
            BRSHudController.ClearCachedItemDisplayName();
        }
    }
}
