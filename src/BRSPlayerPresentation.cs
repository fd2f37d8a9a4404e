/*
 * Puts a downed player into a held pose and takes them out of it. On the owning client, the player
 * is attached via AttachStart to a hidden anchor object at the player's position, velocities are
 * zeroed, and the body is snapped to the anchor. On other clients only an animator bool is set to
 * show the pose. Per-player bookkeeping lives in a BRSDownedVisualState component added on demand,
 * which also destroys the anchor when the player object is destroyed. SetDownedPresentation is the
 * entry point and can be called repeatedly: later calls with an unchanged animation just re-snap
 * the body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraleNo
{
    internal static class BRSPlayerPresentation
    {
        /// <summary>
        /// Passed to AttachStart on every attach as an offset of half a unit upward.
        /// </summary>
        private static readonly Vector3 DetachOffset = new Vector3(0f, 0.5f, 0f);
        /// <summary>
        /// Maps the configured mode, looked up trimmed and ignoring case, to an animator parameter
        /// name. Unknown modes fall back to the sit emote.
        /// </summary>
        private static readonly Dictionary<string, string> DownedAnimations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Sit", SitAnimation },
            { "Bed", BedAnimation },
            { "Dance", "emote_dance" },
            { "Headbang", "emote_headbang" }
        };
        private const string AttachRootName = "BRS_DownedAttachRoot";
        private const string AttachPointName = "attachpoint";
        private const string BedAnimation = "attach_bed";
        private const string SitAnimation = "emote_sit";

        internal static void SetDownedPresentation(Player player, bool downed)
        {
            if (player == null)
            {
                return;
            }

            // Ownership decides the path. Only the owner moves its own body through attach and
            // detach; observers only change the animator bool.
            bool ownsPlayerState = player.m_nview != null && player.m_nview.IsValid() && player.IsOwner();
            if (!downed)
            {
                // Without a state component there is nothing to undo.
                BRSDownedVisualState existingState = player.GetComponent<BRSDownedVisualState>();
                if (existingState == null)
                {
                    return;
                }

                ClearObserverAnimation(player, existingState);
                if (ownsPlayerState)
                {
                    // If the owner's detach throws, the anchor is kept and the method returns, so
                    // a later call can retry the release.
                    if (!DetachPlayer(player, existingState))
                        return;
                }
                else
                    ClearLocalAttachBookkeeping(existingState);
                DestroyAnchor(existingState);
                return;
            }

            BRSDownedVisualState state = GetOrCreateState(player);
            string animation = GetConfiguredAnimation();
            if (ownsPlayerState)
            {
                // Any observer-side bool recorded on this component is cleared before the owner
                // attaches, so the two ways of showing the pose do not stack.
                ClearObserverAnimation(player, state);
                EnsureAnchorAtPlayer(player, state);
                ApplyDownedPhysics(player);
                AttachPlayer(player, state, animation);
            }
            else
            {
                ApplyObserverAnimation(player, state, animation);
            }
        }

        private static BRSDownedVisualState GetOrCreateState(Player player)
        {
            BRSDownedVisualState state = player.GetComponent<BRSDownedVisualState>();
            if (state == null)
                state = player.gameObject.AddComponent<BRSDownedVisualState>();
            return state;
        }

        /// <summary>
        /// Creates the anchor root and its child attach point on first use, hidden and not saved,
        /// on the player's layer. Every call moves the root to the player's current position and
        /// rotation and resets the child's local offset, so the pose holds wherever the player
        /// stands when called.
        /// </summary>
        private static void EnsureAnchorAtPlayer(Player player, BRSDownedVisualState state)
        {
            if (state.AnchorRoot == null)
            {
                state.AnchorRoot = new GameObject(AttachRootName);
                state.AnchorRoot.hideFlags = HideFlags.HideAndDontSave;
                state.AnchorRoot.layer = player.gameObject.layer;
            }

            state.AnchorRoot.transform.position = player.transform.position;
            state.AnchorRoot.transform.rotation = player.transform.rotation;
            if (state.AttachPoint == null)
            {
                GameObject point = new GameObject(AttachPointName);
                point.hideFlags = HideFlags.HideAndDontSave;
                point.transform.SetParent(state.AnchorRoot.transform, false);
                state.AttachPoint = point.transform;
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

        /// <summary>
        /// Attaches only when not yet attached or when the wanted animation changed, detaching
        /// first in the second case; if that detach fails, nothing else is done. If attaching with
        /// the wanted animation throws, the sit emote is tried once. Attached and the animation
        /// actually used are recorded only after a successful attach, so a failed attempt is
        /// retried on the next call. When already attached with the same animation, the body is
        /// just snapped back to the anchor.
        /// </summary>
        private static void AttachPlayer(Player player, BRSDownedVisualState state, string wantedAnimation)
        {
            if (state.AttachPoint == null)
                return;
            if (!state.Attached || !string.Equals(state.AnimationName, wantedAnimation, StringComparison.Ordinal))
            {
                if (state.Attached && !DetachPlayer(player, state))
                    return;
                string animationToAttach = wantedAnimation;
                bool attached = TryAttach(player, state.AttachPoint, animationToAttach);
                if (!attached &&
                    !string.Equals(animationToAttach, SitAnimation, StringComparison.Ordinal))
                {
                    animationToAttach = SitAnimation;
                    attached = TryAttach(player, state.AttachPoint, animationToAttach);
                }

                if (!attached)
                    return;
                SnapPlayerToAnchor(player, state.AttachPoint);
                state.Attached = true;
                state.AnimationName = animationToAttach;
            }
            else
            {
                SnapPlayerToAnchor(player, state.AttachPoint);
            }
        }

        private static string GetConfiguredAnimation()
        {
            // A null config entry defaults to "Sit". Blank or unmapped values give the sit emote.
            string configuredValue = BRSConfig.DownedPresentationMode != null
                ? BRSConfig.DownedPresentationMode.Value
                : "Sit";
            if (string.IsNullOrWhiteSpace(configuredValue))
                return SitAnimation;
            string animation;
            return DownedAnimations.TryGetValue(configuredValue.Trim(), out animation) ? animation : SitAnimation;
        }

        /// <summary>
        /// Success only means AttachStart did not throw.
        /// </summary>
        private static bool TryAttach(Player player, Transform attachPoint, string animationName)
        {
            try
            {
                player.AttachStart(attachPoint, null, false, false, false, animationName, DetachOffset, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets both the transform and the rigidbody pose and clears velocity. Each part swallows
        /// its own exceptions, so a failure in one does not skip the other.
        /// </summary>
        private static void SnapPlayerToAnchor(Player player, Transform attachPoint)
        {
            Quaternion targetRotation = attachPoint.rotation;
            Vector3 targetPosition = attachPoint.position;
            try
            {
                player.transform.position = targetPosition;
                player.transform.rotation = targetRotation;
            }
            catch
            {
            }
            try
            {
                if (player.m_body != null)
                {
                    player.m_body.position = targetPosition;
                    player.m_body.rotation = targetRotation;
                    player.m_body.linearVelocity = Vector3.zero;
                    player.m_body.angularVelocity = Vector3.zero;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Falls back to sit when the animator lacks a bool named for the wanted animation, and
        /// gives up if sit is missing too. A different bool set earlier is turned off first, so
        /// only one pose bool stays on.
        /// </summary>
        private static void ApplyObserverAnimation(Player player, BRSDownedVisualState state, string wantedAnimation)
        {
            ZSyncAnimation syncAnimation = player != null ? player.m_zanim : null;
            if (syncAnimation == null)
                return;
            string animationToApply = HasBoolParameter(syncAnimation, wantedAnimation)
                ? wantedAnimation
                : SitAnimation;
            if (!HasBoolParameter(syncAnimation, animationToApply))
                return;
            if (!string.IsNullOrEmpty(state.ObserverAnimationName) && !string.Equals(state.ObserverAnimationName, animationToApply, StringComparison.Ordinal))
            {
                SetSyncedAnimatorBoolLocal(syncAnimation, state.ObserverAnimationName, false);
                state.ObserverAnimationName = string.Empty;
            }

            SetSyncedAnimatorBoolLocal(syncAnimation, animationToApply, true);
            state.ObserverAnimationName = animationToApply;
        }

        /// <summary>
        /// Turns off the recorded observer bool and forgets its name. The name is cleared even when
        /// the animator component is gone.
        /// </summary>
        private static void ClearObserverAnimation(Player player, BRSDownedVisualState state)
        {
            if (string.IsNullOrEmpty(state.ObserverAnimationName))
                return;
            ZSyncAnimation syncAnimation = player != null ? player.m_zanim : null;
            if (syncAnimation != null)
                SetSyncedAnimatorBoolLocal(syncAnimation, state.ObserverAnimationName, false);
            state.ObserverAnimationName = string.Empty;
        }

        /// <summary>
        /// Any exception from the parameter lookup counts as the parameter being absent.
        /// </summary>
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

        /// <summary>
        /// Does nothing for unknown parameter names and swallows exceptions.
        /// </summary>
        private static void SetSyncedAnimatorBoolLocal(ZSyncAnimation syncAnimation, string parameterName, bool value)
        {
            if (syncAnimation == null || string.IsNullOrEmpty(parameterName))
                return;
            try
            {
                if (!HasBoolParameter(syncAnimation, parameterName))
                    return;
                syncAnimation.SetBool(parameterName, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Nothing needs releasing when the player is neither attached nor holding an attach point.
        /// If AttachStop throws, the state stays marked as attached and false is returned, so
        /// callers keep the anchor and try again later.
        /// </summary>
        private static bool DetachPlayer(Player player, BRSDownedVisualState state)
        {
            if (!state.Attached && state.AttachPoint == null)
                return true;
            try
            {
                player.AttachStop();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[RalmeRa] Downed attachment release failed; will retry: " + ex);
                return false;
            }

            state.Attached = false;
            state.AnimationName = string.Empty;
            return true;
        }

        private static void ClearLocalAttachBookkeeping(BRSDownedVisualState state)
        {
            state.Attached = false;
            state.AnimationName = string.Empty;
        }

        /// <summary>
        /// The attach point is a child of the root, so destroying the root removes it too. The
        /// reference is dropped either way.
        /// </summary>
        private static void DestroyAnchor(BRSDownedVisualState state)
        {
            state.AttachPoint = null;
            if (state.AnchorRoot != null)
            {
                UnityEngine.Object.Destroy(state.AnchorRoot);
                state.AnchorRoot = null;
            }
        }
    }

    /// <summary>
    /// Per-player record of the anchor, the attached animation and the observer bool. OnDestroy
    /// removes the anchor, which has no parent and would otherwise outlive the player object.
    /// </summary>
    internal sealed class BRSDownedVisualState : MonoBehaviour
    {
        internal GameObject AnchorRoot;
        internal Transform AttachPoint;
        internal string AnimationName = string.Empty;
        internal bool Attached;
        internal string ObserverAnimationName = string.Empty;

        private void OnDestroy()
        {
            if (AnchorRoot != null)
            {
                UnityEngine.Object.Destroy(AnchorRoot);
            }
        }
    }
}
