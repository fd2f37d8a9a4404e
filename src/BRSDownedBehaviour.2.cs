/*
 * Per-player component that drives the downed state, polling the player every tenth of a second.
 * It keeps the downed pose in step with the synced downed flag. On the owning client it also pins
 * health low, and it ends the downed state with a real death when a release is requested or the
 * timer runs out. The component is also the hover and interaction target: another player revives
 * by plain interaction or by using the configured item on the downed body. A revive is checked and
 * paid for on the reviver's client, then sent as an RPC, and ReviveHere restores health and clears
 * the downed flags on the owner.
 */
using System;
using UnityEngine;

namespace BraleNo
{
    internal sealed class BRSDownedBehaviour : MonoBehaviour, Hoverable, Interactable
    {
        private const string RpcReviveRequest = "BRS_ReviveRequest";
        private const string RpcSelfReviveRequest = "BRS_SelfReviveRequest";

        private Player _player;
        private ZNetView _nview;

        private const float StatePollInterval = 0.1f;
        private const float PresentationHeartbeatInterval = 0.25f;

        private float _nextPresentationTick;
        private bool _registered;
        private bool _lastObservedDowned;
        private bool _hasObservedDownedState;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
            TryRegisterRpc();
        }

        private void OnEnable()
        {
            TryRegisterRpc();
            // Cancelling first stops a re-enable from stacking a second repeating Tick.
            CancelInvoke(nameof(Tick));
            InvokeRepeating(nameof(Tick), 0f, StatePollInterval);
        }

        private void OnDisable()
        {
            CancelInvoke(nameof(Tick));
        }

        private void Tick()
        {
            // The net view may not be valid yet in Awake or OnEnable, so registration is retried
            // on each tick until it succeeds.
            if (!_registered)
                TryRegisterRpc();

            if (_player == null || _nview == null || !_nview.IsValid())
                return;

            float now = Time.time;

            bool isDowned = _player.IsDowned();

            // Presentation is state based, not polling logic.
            // The global config is read at the transition into downed, or during this lightweight local heartbeat.
            if (!_hasObservedDownedState || isDowned != _lastObservedDowned)
            {
                // The first tick always applies the current state, so a player who is already
                // downed when this component starts still gets the pose. After that, presentation
                // is applied only on a change or on the heartbeat below.
                _hasObservedDownedState = true;
                _lastObservedDowned = isDowned;
                BRSPlayerPresentation.SetDownedPresentation(_player, isDowned);
                _nextPresentationTick = now + PresentationHeartbeatInterval;
            }
            else if (isDowned && now >= _nextPresentationTick)
            {
                // While downed, the pose is re-applied every 0.25 s rather than on every 0.1 s
                // poll. For example, a refresh at time 10.0 schedules the next one for 10.25.
                _nextPresentationTick = now + PresentationHeartbeatInterval;
                BRSPlayerPresentation.SetDownedPresentation(_player, true);
            }

            // Only the owner's instance enforces health, release and the timer; observers stop
            // after presentation.
            if (!isDowned || !_player.IsOwner())
                return;

            MaintainDownedOwnerState();

            // A release request is checked before the timer, and the return makes sure death runs
            // at most once per tick.
            if (_player.ReleaseRequested())
            {
                PerformRealDeath();
                return;
            }

            // With auto release off, the player stays downed after the timer reaches zero until
            // released or revived.
            if (BRSConfig.AutoReleaseWhenTimerEnds.Value && _player.GetRemainingDownedSeconds() <= 0f)
                PerformRealDeath();
        }

        public string GetHoverName()
        {
            return _player != null ? _player.GetPlayerName() : string.Empty;
        }

        public float GetHoverOffset()
        {
            return _player != null ? _player.GetHoverOffset() : 0f;
        }

        public string GetHoverText()
        {
            if (_player == null || !_player.IsDowned())
                return string.Empty;

            var localPlayer = Player.m_localPlayer;
            float remaining = _player.GetRemainingDownedSeconds();
            string name = _player.GetPlayerName();

            // Remaining seconds are formatted with no decimals, so 12.6 shows as 13.
            string timer =
                "$tag_brs_release_in_bal <color=orange>"
                + remaining.ToString("0")
                + "s</color>";

            string deny;
            bool canRevive = BRSReviveRules.CanFriendRevive(localPlayer, _player, out deny);

            if (BRSConfig.RequireItemForFriendReviveEffective)
            {
                string item = BRSConfig.ResurrectionItemPrefab;
                // The displayed amount is at least one, the same minimum used when the item is
                // consumed.
                int amount = Mathf.Max(1, BRSConfig.ResurrectionItemAmount.Value);

                if (canRevive)
                {
                    return Localization.instance.Localize(
                        name + "\n"
                        + "$tag_brs_hover_use_revive_bal\n"
                        + amount + "x " + item + "\n"
                        + timer);
                }

                return Localization.instance.Localize(
                    name + "\n"
                    + timer + "\n"
                    + deny);
            }

            if (canRevive)
            {
                return Localization.instance.Localize(
                    name + "\n"
                    + "$tag_brs_hover_use_revive_bal\n"
                    + timer);
            }

            return Localization.instance.Localize(
                name + "\n"
                + timer + "\n"
                + deny);
        }

        public bool Interact(Humanoid user, bool repeat, bool alt)
        {
            // Held (repeat) and alternate presses return false and never start a revive.
            if (repeat || alt)
                return false;

            var reviver = user as Player;

            if (reviver == null || _player == null || !_player.IsDowned())
                return false;

            // Plain interaction passes no item, so any item requirement is paid from the reviver's
            // inventory through ConsumeResurrectionPotion.
            return TryReviveFromActor(reviver, null, false);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            var reviver = user as Player;

            if (reviver == null || item == null || _player == null || !_player.IsDowned())
                return false;

            // Any item other than the configured one returns false and is not used.
            if (!IsResurrectionPotion(item))
                return false;

            return TryReviveFromActor(reviver, item, true);
        }

        internal void TrySelfReviveLocal()
        {
            // Runs on the downed player's own client. Each rejection below only logs a warning and
            // sends nothing.
            if (_player == null || !_player.IsOwner() || !_player.IsDowned())
            {
                UnityEngine.Debug.LogWarning("[RalmeRa] Self-revive click rejected before rules: player/owner/downed state invalid.");
                return;
            }

            TryRegisterRpc();

            if (_nview == null || !_nview.IsValid())
            {
                UnityEngine.Debug.LogWarning("[RalmeRa] Self-revive click rejected: ZNetView is not valid.");
                return;
            }

            string deny;
            if (!BRSReviveRules.CanSelfRevive(_player, out deny))
            {
                UnityEngine.Debug.LogWarning("[RalmeRa] Self-revive click rejected by rules: " + deny);
                return;
            }

            // The item is consumed locally before the RPC is sent.
            if (BRSConfig.RequireItemForSelfReviveEffective)
            {
                if (!BRSItemUtils.ConsumeResurrectionPotion(_player))
                {
                    UnityEngine.Debug.LogWarning("[RalmeRa] Self-revive click passed rules but potion consumption failed.");
                    return;
                }
            }

            UnityEngine.Debug.Log("[RalmeRa] Self-revive validated; invoking " + RpcSelfReviveRequest + ".");
            _nview.InvokeRPC(RpcSelfReviveRequest);
        }

        /// <summary>
        /// Returns true after every attempt, including refusals, so the interaction counts as
        /// handled and the reason is shown as a center message. The checks run in this order:
        /// distance, revive rules, item payment, then the RPC.
        /// </summary>
        private bool TryReviveFromActor(Player reviver, ItemDrop.ItemData directItem, bool fromUseItem)
        {
            if (!BRSReviveRules.IsWithinReviveDistance(reviver, _player))
            {
                reviver.Message(MessageHud.MessageType.Center, "$msg_toofar");
                return true;
            }

            string deny;
            if (!BRSReviveRules.CanFriendRevive(reviver, _player, out deny))
            {
                reviver.Message(MessageHud.MessageType.Center, deny);
                return true;
            }

            if (BRSConfig.RequireItemForFriendReviveEffective)
            {
                // Using an item passes that used item to ConsumeSpecificItem. Plain interaction
                // lets ConsumeResurrectionPotion find the configured item.
                bool consumed = fromUseItem
                    ? BRSItemUtils.ConsumeSpecificItem(
                        reviver,
                        directItem,
                        Mathf.Max(1, BRSConfig.ResurrectionItemAmount.Value))
                    : BRSItemUtils.ConsumeResurrectionPotion(reviver);

                if (!consumed)
                {
                    string deny2 =
                        "$tag_brs_need_item_bal "
                        + Mathf.Max(1, BRSConfig.ResurrectionItemAmount.Value)
                        + "x "
                        + BRSConfig.ResurrectionItemPrefab
                        + ".";

                    reviver.Message(MessageHud.MessageType.Center, deny2);
                    return true;
                }
            }

            // The owner of the downed player's view handles this in RPC_ReviveRequest.
            _nview.InvokeRPC(RpcReviveRequest);
            return true;
        }

        private bool IsResurrectionPotion(ItemDrop.ItemData item)
        {
            if (item == null)
                return false;

            string prefabName = BRSConfig.ResurrectionItemPrefab;

            if (string.IsNullOrEmpty(prefabName))
                return false;

            // The drop prefab name is tried first, then the shared item name, both ignoring case.
            // A blank configured name never matches.
            if (item.m_dropPrefab != null &&
                string.Equals(item.m_dropPrefab.name, prefabName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (item.m_shared != null &&
                !string.IsNullOrEmpty(item.m_shared.m_name) &&
                string.Equals(item.m_shared.m_name, prefabName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        private void TryRegisterRpc()
        {
            // The flag is set only once the view is valid, so each component registers its two
            // handlers a single time.
            if (_registered || _nview == null || !_nview.IsValid())
                return;

            _registered = true;
            _nview.Register(RpcReviveRequest, RPC_ReviveRequest);
            _nview.Register(RpcSelfReviveRequest, RPC_SelfReviveRequest);
        }

        private void RPC_ReviveRequest(long sender)
        {
            // Rechecked on receipt, so only an owner that is still downed acts and a late or
            // duplicate request does nothing.
            if (_player == null || !_player.IsOwner() || !_player.IsDowned())
                return;

            // Both RPC handlers pass usedPotion as true, so every revive through them records the
            // potion-revive time, even when no item was required.
            ReviveHere(true, false);
        }

        private void RPC_SelfReviveRequest(long sender)
        {
            if (_player == null || !_player.IsOwner() || !_player.IsDowned())
                return;

            UnityEngine.Debug.Log("[RalmeRa] " + RpcSelfReviveRequest + " received by owner; reviving player.");
            ReviveHere(true, true);
        }

        private void MaintainDownedOwnerState()
        {
            // Keep a tiny symbolic health value so vanilla health/die logic never interprets the
            // downed placeholder as a normal survivable death state.
            float symbolicOne = Mathf.Max(1f, _player.GetMaxHealth() * 0.01f);
            if (_player.GetHealth() > symbolicOne)
                _player.SetHealth(symbolicOne);
        }

        private void ReviveHere(bool usedPotion, bool selfRevive)
        {
            // For example, max health 100 at 0.25 gives 25. A percent above 1 clamps to full
            // health, and the result is never below 1.
            float newHealth = Mathf.Max(1f, _player.GetMaxHealth() * Mathf.Clamp01(BRSConfig.ReviveHealthPercent.Value));

            // SetDowned also resets the release request in the ZDO, so the explicit clear that
            // follows writes the same value again.
            _player.SetDowned(false, 0f);
            _player.ClearReleaseRequest();
            _player.SetHealth(newHealth);

            // Do not reset stamina/eitr/exhaustion here. Revive should restore only health.
            BRSPlayerPresentation.SetDownedPresentation(_player, false);

            if (usedPotion)
                BRSReviveRules.MarkPotionReviveUsed(_player);

            if (_player == Player.m_localPlayer)
            {
                MessageHud.instance?.ShowMessage(
                    MessageHud.MessageType.Center,
                    selfRevive ? "$tag_brs_self_revived_bal" : "$tag_brs_revived_by_player_bal");
            }
        }

        private void PerformRealDeath()
        {
            // The downed flag is cleared and the pose removed before death runs, so IsDowned is
            // already false during OnDeath.
            _player.SetDowned(false, 0f);
            _player.ClearReleaseRequest();
            BRSPlayerPresentation.SetDownedPresentation(_player, false);

            // The static flag is raised only around SetHealth and OnDeath and lowered in finally,
            // even if they throw, so it reads true only during this call.
            Launch.AllowOriginalDeath = true;
            try
            {
                _player.SetHealth(0f);
                _player.OnDeath();
            }
            finally
            {
                Launch.AllowOriginalDeath = false;
            }
        }
    }
}
