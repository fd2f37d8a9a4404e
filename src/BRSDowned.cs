/*
 * Replaces a player's death with a timed downed state, and stops the rest of the game from
 * treating a downed player as an active target or as dead. When Player.OnDeath runs on the owning
 * client, its prefix does one of three things: lets vanilla death run, holds health up during
 * revive grace, or enters the downed state. Entering that state sets a deadline, lowers health to
 * a small floor, clears hostile targets and switches the presentation. While the player is downed,
 * IsDowned and InReviveGrace checks gate many prefixes and postfixes: AI targeting and attacks,
 * damage, respawn, tombstone, input, hotbar, placement, the radial wheel, hover text and
 * interaction. The AI patches share one target-clearing helper and call it at several points in
 * MonsterAI's update, so a downed target set by any path is removed again.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BraleNo
{
    internal static class BRSAIIgnoreDownedPlayers
    {
        /// <summary>
        /// Harmony ID given to HarmonyAfter on the postfixes below, so that they run after patches
        /// registered under that ID and see their final result.
        /// </summary>
        internal const string MonsterMayhemGuid = "brivovel.beldevio.BrivovelMonsterMayhem";

        /// <summary>
        /// A null or non-Player character yields false, because the as-cast then gives null.
        /// </summary>
        internal static bool IsDownedPlayer(Character character)
        {
            Player player = character as Player;
            return player != null && player.IsDowned();
        }

        /// <summary>
        /// Returns true only when the AI's creature target is a downed player and this client owns
        /// the AI's network view, and only then is anything cleared. The UpdateTarget postfix uses
        /// the true result to reset its ref flags.
        /// </summary>
        internal static bool ClearCurrentDownedTarget(MonsterAI ai)
        {
            if (ai == null || !IsDownedPlayer(ai.m_targetCreature))
            {
                return false;
            }

            ZNetView nview = ai.m_nview;
            // Only the owner of the network object changes the AI state; on other peers the target
            // is left alone and false is returned.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return false;
            }

            ai.m_targetCreature = null;
            // Resets the stored target info along with the field so the two match.
            ai.SetTargetInfo(ZDOID.None);
            // Alert state and the retarget timer are reset only when no static target remains;
            // with a static target the AI stays alerted on that target.
            if (ai.m_targetStatic == null)
            {
                ai.SetAlerted(false);
                ai.m_updateTargetTimer = 0f;
            }

            return true;
        }

        /// <summary>
        /// Walks every character and clears the target of each MonsterAI whose creature target is
        /// this player. Returns early unless the player is already downed, so it must be called
        /// after SetDowned(true), as the OnDeath prefix does.
        /// </summary>
        internal static void ClearExistingTargetsFor(Player downedPlayer)
        {
            if (downedPlayer == null || !downedPlayer.IsDowned())
            {
                return;
            }

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null)
                {
                    continue;
                }

                // Only MonsterAI carries the creature target handled here; other BaseAI kinds are
                // skipped.
                MonsterAI ai = character.GetBaseAI() as MonsterAI;
                if (ai == null)
                {
                    continue;
                }

                if (ai.m_targetCreature == downedPlayer)
                {
                    ClearCurrentDownedTarget(ai);
                }
            }
        }
    }

    /// <summary>
    /// Turns an enemy verdict false when a non-player character is judged against a downed player;
    /// player-against-player verdicts are kept. Running last and after the listed ID lets it see
    /// the result of the other postfixes.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new Type[] { typeof(Character), typeof(Character) })]
    internal static class BRSBaseAIIsEnemyCharacterPatch
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(BRSAIIgnoreDownedPlayers.MonsterMayhemGuid)]
        private static void Postfix(Character __0, Character __1, ref bool __result)
        {
            if (__result && !(__0 is Player) && BRSAIIgnoreDownedPlayers.IsDownedPlayer(__1))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// A downed player picked by FindEnemy is discarded, so the caller gets null, as if no enemy
    /// had been found.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
    internal static class BRSBaseAIFindEnemyPatch
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(BRSAIIgnoreDownedPlayers.MonsterMayhemGuid)]
        private static void Postfix(ref Character __result)
        {
            if (BRSAIIgnoreDownedPlayers.IsDownedPlayer(__result))
            {
                __result = null;
            }
        }
    }

    /// <summary>
    /// Refuses a downed player as a target: the original SetTarget is skipped and any downed target
    /// already held is cleared. Every other target passes through unchanged.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetTarget), new Type[] { typeof(Character) })]
    internal static class BRSMonsterAISetTargetPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MonsterAI __instance, Character __0)
        {
            if (!BRSAIIgnoreDownedPlayers.IsDownedPlayer(__0))
            {
                return true;
            }

            BRSAIIgnoreDownedPlayers.ClearCurrentDownedTarget(__instance);
            return false;
        }
    }

    /// <summary>
    /// Clears a downed target both before UpdateAI and after it, including after the listed ID's
    /// postfixes, so a target picked up during the update is not kept past it.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) })]
    internal static class BRSMonsterAIUpdateAIPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(MonsterAI __instance)
        {
            BRSAIIgnoreDownedPlayers.ClearCurrentDownedTarget(__instance);
        }

        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(BRSAIIgnoreDownedPlayers.MonsterMayhemGuid)]
        private static void Postfix(MonsterAI __instance)
        {
            BRSAIIgnoreDownedPlayers.ClearCurrentDownedTarget(__instance);
        }
    }

    /// <summary>
    /// Patches UpdateTarget only when a method with exactly this signature exists; otherwise
    /// Prepare returns false, Harmony skips the patch and a warning is logged.
    /// </summary>
    [HarmonyPatch]
    internal static class BRSMonsterAIUpdateTargetPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(
                typeof(MonsterAI),
                "UpdateTarget",
                new Type[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() });
        }

        private static bool Prepare()
        {
            if (TargetMethod() != null)
            {
                return true;
            }

            Debug.LogWarning("[RalmeRa] Optional MonsterAI.UpdateTarget guard unavailable; verify the current Valheim AI API.");
            return false;
        }

        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(BRSAIIgnoreDownedPlayers.MonsterMayhemGuid)]
        private static void Postfix(MonsterAI __instance, ref bool __2, ref bool __3)
        {
            if (BRSAIIgnoreDownedPlayers.ClearCurrentDownedTarget(__instance))
            {
                __2 = false;
                __3 = false;
            }
        }
    }

    /// <summary>
    /// The method must also return bool because the prefix writes __result; if it does not,
    /// TargetMethod gives null and Prepare skips the patch.
    /// </summary>
    [HarmonyPatch]
    internal static class BRSMonsterAIDoAttackPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            System.Reflection.MethodInfo method = AccessTools.DeclaredMethod(
                typeof(MonsterAI),
                nameof(MonsterAI.DoAttack),
                new Type[] { typeof(Character), typeof(bool) });
            return method != null && method.ReturnType == typeof(bool) ? method : null;
        }

        private static bool Prepare()
        {
            if (TargetMethod() != null)
            {
                return true;
            }

            Debug.LogWarning("[RalmeRa] Optional MonsterAI.DoAttack guard unavailable; verify the current Valheim AI API.");
            return false;
        }

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MonsterAI __instance, Character __0, ref bool __result)
        {
            if (!BRSAIIgnoreDownedPlayers.IsDownedPlayer(__0))
            {
                return true;
            }

            BRSAIIgnoreDownedPlayers.ClearCurrentDownedTarget(__instance);
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Attaches a BRSDownedBehaviour to each player; the GetComponent check keeps a second one from
    /// being added to the same object.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    internal static class BRSPlayerAwakePatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null)
            {
                return;
            }

            if (__instance.GetComponent<BRSDownedBehaviour>() == null)
            {
                __instance.gameObject.AddComponent<BRSDownedBehaviour>();
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class BRSPlayerOnDeathPatch
    {
        /// <summary>
        /// Returning true lets vanilla death run and returning false suppresses it. The checks run
        /// in order: override flag, valid and owned view, already downed, revive grace, revive
        /// options, cooldown; only a player that passes all of them enters the downed state.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // Launch.AllowOriginalDeath lets vanilla death through whatever the player's state.
            if (Launch.AllowOriginalDeath)
            {
                return true;
            }

            // Only the owning client decides; on peers or with an invalid view the original method
            // runs.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            if (!__instance.IsOwner())
            {
                return true;
            }

            // A second death pass while already downed does nothing.
            if (__instance.IsDowned())
            {
                return false;
            }

            // During revive grace death is suppressed, and health at or below 0 is raised to 1 so
            // the player is alive again.
            if (__instance.InReviveGrace())
            {
                if (__instance.GetHealth() <= 0f)
                {
                    __instance.SetHealth(1f);
                }

                if (BRSConfig.DebugLogging != null && BRSConfig.DebugLogging.Value)
                {
                    Debug.LogWarning("[RalmeRa] Prevented death during revive grace.");
                }

                return false;
            }

            // Self-revive is off unless its entry exists and is true, while friend revive is on
            // unless its entry exists and is false. With both off no revive is possible, so
            // vanilla death runs.
            bool selfReviveAllowed = BRSConfig.AllowSelfPotionRevive != null
                && BRSConfig.AllowSelfPotionRevive.Value;
            bool friendAllowed = BRSConfig.AllowFriendRevive == null || BRSConfig.AllowFriendRevive.Value;

            if (!selfReviveAllowed && !friendAllowed)
            {
                return true;
            }

            // On cooldown the vanilla death path runs.
            if (BRSReviveRules.IsPotionReviveOnCooldown(__instance, out float remainingMinutes))
            {
                if (BRSConfig.DebugLogging != null && BRSConfig.DebugLogging.Value)
                {
                    Debug.LogWarning("[RalmeRa] Normal death allowed: potion-revive cooldown active (" + remainingMinutes.ToString("0.0") + " minutes left).");
                }

                return true;
            }

            // The downed time is at least 1 second: DownedSeconds 0 gives 1 s, and 30 gives a
            // deadline of Time.time + 30.
            float downedSeconds = Mathf.Max(1f, BRSConfig.DownedSeconds.Value);
            float downedUntil = Time.time + downedSeconds;
            // Downed health is 1% of max health, floored at 1: max 150 gives 1.5, max 80 gives 1.
            float downedHealth = Mathf.Max(1f, __instance.GetMaxHealth() * 0.01f);

            // Must come before ClearExistingTargetsFor, since that sweep does nothing unless
            // IsDowned is already true.
            __instance.SetDowned(true, downedUntil);

            if (BRSConfig.DebugLogging != null && BRSConfig.DebugLogging.Value)
            {
                Debug.Log("[RalmeRa][Downed] Owner entered Downed State; local="
                    + (__instance == Player.m_localPlayer)
                    + ", duration=" + downedSeconds + "s, HUD=" + (Hud.instance != null ? "present" : "missing"));
            }

            // Existing hostile targets must not keep this Downed player as their target.
            BRSAIIgnoreDownedPlayers.ClearExistingTargetsFor(__instance);

            // Never inherit a stale release request.
            __instance.ClearReleaseRequest();

            // Replaces the dying health value with the downed floor worked out above.
            __instance.SetHealth(downedHealth);

            BRSPlayerPresentation.SetDownedPresentation(__instance, true);

            // Only the local player's own screen shows the waiting message.
            if (__instance == Player.m_localPlayer)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$tag_brs_death_wait_message_bal", 0, null, false, true);
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.UpdateRespawn))]
    internal static class BRSGameUpdateRespawnPatch
    {
        /// <summary>
        /// Skips the game's respawn handling while the local player is downed; with no local player
        /// it runs as usual.
        /// </summary>
        private static bool Prefix()
        {
            Player localPlayer = Player.m_localPlayer;
            return localPlayer == null || !localPlayer.IsDowned();
        }
    }

    // No tombstone is created while the player is downed.
    [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
    internal static class BRSCreateTombStonePatch
    {
        private static bool Prefix(Player __instance)
        {
            return __instance == null || !__instance.IsDowned();
        }
    }

    // A Downed or revive-grace player's incoming damage is dropped.
    internal static class BRSReviveDamageProtection
    {
        /// <summary>
        /// True for a player who is downed or in revive grace; a non-player is never protected.
        /// </summary>
        internal static bool IsProtected(Character character)
        {
            Player player = character as Player;
            return player != null && (player.IsDowned() || player.InReviveGrace());
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class BRSDownedPlayerDamagePatch
    {
        private static bool Prefix(Character __instance)
        {
            return !BRSReviveDamageProtection.IsProtected(__instance);
        }
    }

    // Damage applied through Character.ApplyDamage is dropped the same way.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class BRSReviveApplyDamagePatch
    {
        private static bool Prefix(Character __instance)
        {
            return !BRSReviveDamageProtection.IsProtected(__instance);
        }
    }

    // Hud Awake binds the HUD controller and OnDestroy unbinds it.
    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
    internal static class BRSHudAwakePatch
    {
        /// <summary>
        /// EnsureInstance runs first so that Instance is set before BindHud.
        /// </summary>
        private static void Postfix(Hud __instance)
        {
            BRSHudController.EnsureInstance();
            BRSHudController.Instance.BindHud(__instance);
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.OnDestroy))]
    internal static class BRSHudOnDestroyPatch
    {
        /// <summary>
        /// Unbinds only when a controller exists, so a Hud torn down without one needs nothing.
        /// </summary>
        private static void Prefix(Hud __instance)
        {
            if (BRSHudController.HasInstance)
            {
                BRSHudController.Instance.UnbindHud(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
    internal static class BRSPlayerControllerTakeInputPatch
    {
        /// <summary>
        /// While the local player is downed, the original is skipped and the controller reports
        /// that it takes no input.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !localPlayer.IsDowned())
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class BRSPlayerUpdatePatch
    {
        private static bool Prefix(Player __instance)
        {
            // Owner-local only: a peer's downed avatar keeps normal locomotion.
            if (__instance == null)
            {
                return true;
            }

            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
            {
                return true;
            }

            // For the owner, the whole of Player.Update is skipped while the player is downed.
            if (!__instance.IsDowned())
            {
                return true;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    internal static class BRSUseHotbarItemPatch
    {
        /// <summary>
        /// Hotbar items cannot be used while downed; a null player falls through to the original.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            return __instance == null || !__instance.IsDowned();
        }
    }
    
    // Block the radial item-switch wheel while downed.
    [HarmonyPatch(typeof(Player), nameof(Player.HandleRadialInput))]
    internal static class BRSHandleRadialInputPatch
    {
        private static bool Prefix(Player __instance)
        {
            return __instance == null || !__instance.IsDowned();
        }
    }

    // Block constructing a build preview while downed.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    internal static class BRSUpdatePlacementPatch
    {
        private static bool Prefix(Player __instance)
        {
            return __instance == null || !__instance.IsDowned();
        }
    }

    // Report the mouse as active whenever the HUD controller needs the cursor.
    [HarmonyPatch(typeof(ZInput), "IsMouseActive")]
    internal static class BRSZInputIsMouseActivePatch
    {
        /// <summary>
        /// Can only force the result to true; it never turns an active mouse off.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (!BRSHudController.HasInstance)
            {
                return;
            }

            if (BRSHudController.Instance.ShouldForceMouseActive())
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
    internal static class BRSPlayerHoverTextPatch
    {
        /// <summary>
        /// A downed player's hover text comes from its BRSDownedBehaviour; without that component
        /// the vanilla text is used.
        /// </summary>
        private static bool Prefix(Player __instance, ref string __result)
        {
            if (__instance == null || !__instance.IsDowned())
            {
                return true;
            }

            BRSDownedBehaviour downedBehaviour = __instance.GetComponent<BRSDownedBehaviour>();
            if (downedBehaviour == null)
            {
                return true;
            }

            __result = downedBehaviour.GetHoverText();
            return false;
        }
    }

    // Interacting with another downed player goes to its BRSDownedBehaviour.
    // Returns false (consume the interact, never run vanilla) only when that interact was handled.
    [HarmonyPatch(typeof(Player), nameof(Player.Interact), new Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    internal static class BRSPlayerInteractBridgePatch
    {
        private static bool Prefix(Player __instance, GameObject __0, bool __1, bool __2)
        {
            if (__instance == null || __0 == null)
            {
                return true;
            }

            // GetComponentInParent also finds the Player when the hovered object is a child.
            // Interacting with yourself, or with a player who is not downed, falls through to
            // vanilla.
            Player targetPlayer = __0.GetComponentInParent<Player>();
            if (targetPlayer == null || targetPlayer == __instance || !targetPlayer.IsDowned())
            {
                return true;
            }

            BRSDownedBehaviour downedBehaviour = targetPlayer.GetComponent<BRSDownedBehaviour>();
            if (downedBehaviour == null)
            {
                return true;
            }

            // Interact's two bool arguments are passed on to the behaviour unchanged.
            return !downedBehaviour.Interact(__instance, __1, __2);
        }
    }
}
