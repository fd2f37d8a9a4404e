/*
 * Shows a downed player in the pose chosen by the server-synced presentation mode, with separate
 * paths for the owning client and for observers. On the owner, the player is attached to a hidden
 * anchor object at its own position, using the game's attach call with the mapped animation, then
 * snapped in place and stopped. On observers, a synced animator bool for the same animation is
 * switched on instead. Per-player bookkeeping lives in a BRSDownedVisualState component added on
 * first use. Leaving the downed state undoes either path, detaches only on the owner and destroys
 * the anchor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraleNo
{
    internal static class BRSPlayerPresentation
    {
        private const string AttachRootName = "BRS_DownedAttachRoot";
        private const string AttachPointName = "attachpoint";

        /// <summary>
        /// Passed to AttachStart as the offset applied when the attachment ends.
        /// </summary>
        private static readonly Vector3 DetachOffset = new Vector3(0f, 0.5f, 0f);

        // Vanilla animation names only.
        private const string BedAnimation = "attach_bed";
        private const string SitAnimation = "emote_sit";

        /// <summary>
        /// Keys match the config's acceptable values, ignoring case; the values are animator names.
        /// </summary>
        private static readonly Dictionary<string, string> DownedAnimations =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Sit", "emote_sit" },
                { "Bed", "attach_bed" },
                { "Dance", "emote_dance" },
                { "Headbang", "emote_headbang" }
            };

        internal static void SetDownedPresentation(Player player, bool downed)
        {
            if (player == null)
                return;

            // Owner status decides between attaching locally and setting observer animation bools.
            bool isOwner = player.m_nview != null && player.m_nview.IsValid() && player.IsOwner();

            if (!downed)
            {
                // Always clean up all possible presentation paths, including older builds and
                // failed/observer attach attempts. DetachPlayer only calls AttachStop locally
                // on the owner; observers clear the synced ZSyncAnimation bool only.
                var existingState = player.GetComponent<BRSDownedVisualState>();
                if (existingState != null)
                {
                    ClearObserverAnimation(player, existingState);
                    if (isOwner)
                        DetachPlayer(player, existingState);
                    else
                        ClearLocalAttachBookkeeping(existingState);
                    DestroyAnchor(existingState);
                }
                return;
            }

            var state = GetOrCreateState(player);

            // Read the global config only when the downed visual/timer state is applied,
            // not continuously during visual polling. All clients therefore see the same pose.
            string wantedAnimation = GetConfiguredAnimation();

            if (isOwner)
            {
                // An observer bool left from an earlier non-owner call is switched off before the
                // owner attaches.
                ClearObserverAnimation(player, state);
                EnsureAnchorAtPlayer(player, state);
                ApplyDownedPhysics(player);
                AttachPlayer(player, state, wantedAnimation);
            }
            else
            {
                // ZSyncAnimation only applies on non-owner ZNetViews. Never try to attach on observers.
                ApplyObserverAnimation(player, state, wantedAnimation);
            }
        }

        private static BRSDownedVisualState GetOrCreateState(Player player)
        {
            var state = player.GetComponent<BRSDownedVisualState>();
            if (state == null)
                state = player.gameObject.AddComponent<BRSDownedVisualState>();
            return state;
        }

        private static void EnsureAnchorAtPlayer(Player player, BRSDownedVisualState state)
        {
            // The anchor is created once, then moved to the player's current position and facing
            // on every call, so each heartbeat re-centres it under the player. HideAndDontSave
            // keeps it out of the hierarchy view and out of saved scenes.
            if (state.AnchorRoot == null)
            {
                state.AnchorRoot = new GameObject(AttachRootName);
                state.AnchorRoot.hideFlags = HideFlags.HideAndDontSave;
                state.AnchorRoot.layer = player.gameObject.layer;
            }

            state.AnchorRoot.transform.position = player.transform.position;
            state.AnchorRoot.transform.rotation = player.transform.rotation;

            // The attach point is a child with zero local offset, so attaching places the player
            // exactly at the anchor.
            if (state.AttachPoint == null)
            {
                var child = new GameObject(AttachPointName);
                child.hideFlags = HideFlags.HideAndDontSave;
                child.transform.SetParent(state.AnchorRoot.transform, false);
                state.AttachPoint = child.transform;
            }

            state.AttachPoint.localPosition = Vector3.zero;
            state.AttachPoint.localRotation = Quaternion.identity;
        }

        private static void ApplyDownedPhysics(Player player)
        {
            try
            {
                if (player.m_body != null)
                {
                    player.m_body.linearVelocity = Vector3.zero;
                    player.m_body.angularVelocity = Vector3.zero;
                }
            }
            catch
            {
            }
        }

        private static void AttachPlayer(Player player, BRSDownedVisualState state, string wantedAnimation)
        {
            if (state.AttachPoint == null)
                return;

            // Owner attach/detach is intentional and owner-local.
            // Non-owner Player instances are rejected by Character.AttachStart.
            if (!state.Attached || !string.Equals(state.AnimationName, wantedAnimation, StringComparison.Ordinal))
            {
                // Reached when the player is not yet attached or the wanted animation differs. An
                // existing attachment is stopped first, so the new attach starts from a detached
                // player.
                if (state.Attached)
                    DetachPlayer(player, state);

                string animationToUse = wantedAnimation;
                bool attached = TryAttach(player, state.AttachPoint, animationToUse);

                // If the wanted animation fails to attach, one retry with sitting follows. If that
                // also fails, the state stays unattached and the next heartbeat tries again.
                if (!attached && !string.Equals(animationToUse, SitAnimation, StringComparison.Ordinal))
                {
                    animationToUse = SitAnimation;
                    attached = TryAttach(player, state.AttachPoint, animationToUse);
                }

                if (!attached)
                    return;

                SnapPlayerToAnchor(player, state.AttachPoint);
                state.Attached = true;
                // The animation actually used is stored. A Sit fallback for a wanted Dance
                // therefore differs on the next call, and the attach is attempted again with
                // Dance.
                state.AnimationName = animationToUse;
                return;
            }

            // Already attached with the right animation, so the player is only snapped back to the
            // anchor.
            SnapPlayerToAnchor(player, state.AttachPoint);
        }

        private static string GetConfiguredAnimation()
        {
            // A missing entry means Sit, and blank or unknown modes also map to sitting. Lookup
            // trims and ignores case, so " bed " maps to attach_bed.
            string mode = BRSConfig.DownedPresentationMode != null ? BRSConfig.DownedPresentationMode.Value : "Sit";
            if (string.IsNullOrWhiteSpace(mode))
                return SitAnimation;

            string animation;
            if (DownedAnimations.TryGetValue(mode.Trim(), out animation))
                return animation;

            return SitAnimation;
        }

        /// <summary>
        /// Returns false only when AttachStart throws.
        /// </summary>
        private static bool TryAttach(Player player, Transform attachPoint, string animationName)
        {
            try
            {
                // No control mount offsets: simple local-player-only attach, without exposed BRS config.
                player.AttachStart(attachPoint, null, false, false, false, animationName, DetachOffset);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves both the transform and the rigidbody and zeroes the body's velocity. Each part is
        /// guarded separately, so a failure in one does not skip the other.
        /// </summary>
        private static void SnapPlayerToAnchor(Player player, Transform attachPoint)
        {
            Quaternion rotation = attachPoint.rotation;
            Vector3 position = attachPoint.position;

            try
            {
                player.transform.position = position;
                player.transform.rotation = rotation;
            }
            catch
            {
            }

            try
            {
                if (player.m_body != null)
                {
                    player.m_body.position = position;
                    player.m_body.rotation = rotation;
                    player.m_body.linearVelocity = Vector3.zero;
                    player.m_body.angularVelocity = Vector3.zero;
                }
            }
            catch
            {
            }
        }

        private static void ApplyObserverAnimation(Player player, BRSDownedVisualState state, string wantedAnimation)
        {
            // Observers do not call AttachStart because Character.AttachStart rejects non-owner ZNetViews.
            ZSyncAnimation sync = player != null ? player.m_zanim : null;
            if (sync == null)
                return;

            // Falls back to sitting when the controller lacks the wanted bool; when neither bool
            // exists, nothing changes.
            string animationToUse = HasBoolParameter(sync, wantedAnimation)
                ? wantedAnimation
                : SitAnimation;

            if (!HasBoolParameter(sync, animationToUse))
                return;

            // When the animation changes, the previous bool is switched off first so two pose
            // bools are never on together.
            if (!string.IsNullOrEmpty(state.ObserverAnimationName) && !string.Equals(state.ObserverAnimationName, animationToUse, StringComparison.Ordinal))
            {
                SetSyncedAnimatorBoolLocal(sync, state.ObserverAnimationName, false);
                state.ObserverAnimationName = string.Empty;
            }

            SetSyncedAnimatorBoolLocal(sync, animationToUse, true);
            state.ObserverAnimationName = animationToUse;
        }

        /// <summary>
        /// Does nothing unless an observer bool was set earlier through ApplyObserverAnimation.
        /// </summary>
        private static void ClearObserverAnimation(Player player, BRSDownedVisualState state)
        {
            if (string.IsNullOrEmpty(state.ObserverAnimationName))
                return;

            ZSyncAnimation sync = player != null ? player.m_zanim : null;
            if (sync != null)
                SetSyncedAnimatorBoolLocal(sync, state.ObserverAnimationName, false);

            state.ObserverAnimationName = string.Empty;
        }

        private static bool HasBoolParameter(ZSyncAnimation syncAnimation, string parameterName)
        {
            if (syncAnimation == null || string.IsNullOrEmpty(parameterName))
                return false;

            try
            {
                return syncAnimation.HasParameter(parameterName, AnimatorControllerParameterType.Bool);
            }
            catch
            {
                return false;
            }
        }

        private static void SetSyncedAnimatorBoolLocal(ZSyncAnimation syncAnimation, string parameterName, bool value)
        {
            // Do not route through ZSyncAnimation.UpdateValues(). That system explicitly skips
            // remote animators, which is right for avatar/update code but not for observer-only
            // downed presentation. ZSyncAnimation.SetBool() performs a non-local ZDO write; its
            // OnAnimatorBoolChanged handler applies the replicated bool back to the observer animator.
            if (syncAnimation == null || string.IsNullOrEmpty(parameterName))
                return;

            try
            {
                if (HasBoolParameter(syncAnimation, parameterName))
                    syncAnimation.SetBool(parameterName, value);
            }
            catch
            {
            }
        }

        private static void DetachPlayer(Player player, BRSDownedVisualState state)
        {
            // Returns early when not attached, so AttachStop is only called after a successful
            // attach by this code.
            if (!state.Attached)
                return;

            try
            {
                player.AttachStop();
            }
            catch
            {
            }

            state.Attached = false;
            state.AnimationName = string.Empty;
        }

        private static void ClearLocalAttachBookkeeping(BRSDownedVisualState state)
        {
            // Non-owner clients must never call AttachStop. Their Player.m_attached is false,
            // and AttachStop(0/1-arg) would log "Ending attachment (state)" from that invalid call.
            state.Attached = false;
            state.AnimationName = string.Empty;
        }

        private static void DestroyAnchor(BRSDownedVisualState state)
        {
            // The attach point is a child of the anchor root and is destroyed along with it.
            state.AttachPoint = null;

            if (state.AnchorRoot != null)
            {
                UnityEngine.Object.Destroy(state.AnchorRoot);
                state.AnchorRoot = null;
            }
        }
    }

    /// <summary>
    /// Component on the player that carries the anchor objects and attach bookkeeping between
    /// presentation calls. The anchor has no parent, so OnDestroy removes it when the player's
    /// object goes away.
    /// </summary>
    internal sealed class BRSDownedVisualState : MonoBehaviour
    {
        internal GameObject AnchorRoot;
        internal Transform AttachPoint;
        /// <summary>
        /// True only after a successful owner attach; cleared by DetachPlayer and
        /// ClearLocalAttachBookkeeping.
        /// </summary>
        internal bool Attached;

        private void OnDestroy()
        {
            if (AnchorRoot != null)
                UnityEngine.Object.Destroy(AnchorRoot);
        }

        /// <summary>
        /// Animator name used for the current owner attach; empty when detached.
        /// </summary>
        internal string AnimationName = string.Empty;
        /// <summary>
        /// The observer bool currently switched on, or empty when none is on.
        /// </summary>
        internal string ObserverAnimationName = string.Empty;
    }
}
