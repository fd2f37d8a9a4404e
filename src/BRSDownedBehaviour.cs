/*
 * Turns a downed player into a hoverable, interactable target that other players can revive, and
 * settles any item cost through a receipt exchange over the downed player's ZNetView. A repeating
 * Tick on every copy keeps the downed presentation current. On the owner's client, Tick also holds
 * health at a low floor, expires stale holds and receipts, and triggers real death on release or
 * when the timer runs out. A reviver either sends one direct request or runs a timed hold:
 * HoldBegin, the owner accepts, a local timer runs, then HoldComplete. The owner revives and
 * resends a success receipt until the payer's client charges its inventory and answers with a paid
 * acknowledgement, while a rejection clears the pending payment with nothing spent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BraleNo;

internal sealed class BRSDownedBehaviour : MonoBehaviour, Hoverable, Interactable
{
    private Player _player;
    private ZNetView _nview;
    /// <summary>
    /// Tick runs at this period through InvokeRepeating, so the downed state is sampled ten times a
    /// second.
    /// </summary>
    private const float StatePollInterval = 0.1f;
    /// <summary>
    /// While the downed state is unchanged, presentation is reapplied at most this often; a Tick at
    /// 1.0 s sets the next refresh for 1.25 s, so roughly every third Tick acts.
    /// </summary>
    private const float PresentationHeartbeatInterval = 0.25f;
    private float _nextPresentationTick;
    /// <summary>
    /// Set once the handlers are registered on a valid view; Awake, OnEnable, Tick and the revive
    /// entry points all call TryRegisterRpc, and this flag stops a second registration.
    /// </summary>
    private bool _registered;
    private const string RpcReviveRequest = "BRS_ReviveRequest";
    private const float ReviveGraceSeconds = 3f;
    private bool _lastObservedDowned;
    /// <summary>
    /// False until the first Tick, which forces that Tick to apply presentation even when the
    /// player is not downed.
    /// </summary>
    private bool _hasObservedDownedState;
    private const string RpcHoldBegin = "BRS_ReviveHoldBegin";
    private const string RpcHoldAccepted = "BRS_ReviveHoldAccepted";
    private const string RpcHoldCancel = "BRS_ReviveHoldCancel";
    private const string RpcHoldComplete = "BRS_ReviveHoldComplete";
    /// <summary>
    /// Slack applied on both sides: the reviver waits RequiredHoldSeconds plus this before
    /// completing, and the owner accepts a completion once its own elapsed time plus this reaches
    /// RequiredHoldSeconds.
    /// </summary>
    private const float NetworkTimingToleranceSeconds = 0.15f;
    /// <summary>
    /// The owner drops an accepted hold that has run past RequiredHoldSeconds plus this padding;
    /// with a 3 s hold, that is after 9 s.
    /// </summary>
    private const float OwnerSessionExpiryPaddingSeconds = 6.0f;
    /// <summary>
    /// The reviver cancels its hold if the owner's acceptance has not arrived this many seconds
    /// after HoldBegin was sent.
    /// </summary>
    private const float BeginAckTimeoutSeconds = 4.0f;

    /// <summary>
    /// Static, so one client runs at most one hold across all downed players; starting a new hold
    /// cancels the previous one.
    /// </summary>
    private static BRSDownedBehaviour _localActiveHold;
    /// <summary>
    /// Shared counter for hold session ids; zero means "no session" and is skipped if the counter
    /// wraps.
    /// </summary>
    private static int _nextHoldSession;
    /// <summary>
    /// Reviver-side state for the hold this instance is running; it matters only while
    /// _localActiveHold is this instance.
    /// </summary>
    private Player _localHoldReviver;
    private float _localHoldStart;
    private float _localBeginRequestTime;
    private bool _localHoldAccepted;
    private int _localHoldSession;
    /// <summary>
    /// Owner-side record of the single accepted hold; _ownerHoldSession equal to zero means no hold
    /// is accepted.
    /// </summary>
    private ZDOID _ownerHoldReviverId = ZDOID.None;
    private long _ownerHoldSender;
    private int _ownerHoldSession;
    private long _ownerHoldStartTicks;

    private const string RpcReviveSuccess = "BRS_FriendReviveSucceeded_v2";
    private const string RpcReviveRejected = "BRS_FriendReviveRejected_v2";
    private const string RpcRevivePaid = "BRS_FriendRevivePaid_v2";
    /// <summary>
    /// The owner resends the success receipt at this interval until the payer acknowledges payment.
    /// </summary>
    private const float ReceiptRetryInterval = 1.0f;
    /// <summary>
    /// The owner gives up resending after this long, while the payer keeps its own paid record 30 s
    /// longer so a late resend still gets an acknowledgement.
    /// </summary>
    private const float ReceiptLifetimeSeconds = 120f;

    /// <summary>
    /// Static pending payment, so one client can have only one revive awaiting settlement; it is
    /// set by BeginLocalPayment and cleared on rejection or after a successful charge.
    /// </summary>
    private static BRSDownedBehaviour _localPendingTarget;
    private static Player _localPendingPayer;
    private static ZDOID _localPendingPayerId = ZDOID.None;
    private static int _localPendingSession;
    private static bool _localPendingRequireItem;
    private static int _localPendingAmount;
    /// <summary>
    /// The item passed to UseItem, if any; AttemptLocalCharge tries to consume it before any other
    /// matching potion.
    /// </summary>
    private static ItemDrop.ItemData _localPendingSelectedItem;
    private static bool _localPendingReceiptReceived;
    private static float _localNextChargeAttempt;
    private static float _localNextChargeWarning;
    private static float _localPendingSince;
    private static float _localNextAwaitWarning;
    /// <summary>
    /// Counter for direct-request transactions; hold revives reuse their hold session as the
    /// transaction instead.
    /// </summary>
    private static int _nextPaymentTransaction;
    /// <summary>
    /// Once the list holds this many receipts, the oldest is evicted before a new one is added.
    /// </summary>
    private const int MaxPaidReceiptCache = 128;
    /// <summary>
    /// Remembers a payment that has already been charged, so a repeated success receipt produces
    /// another paid acknowledgement rather than a second charge.
    /// </summary>
    private sealed class PaidReceipt
    {
        internal BRSDownedBehaviour Target;
        internal ZDOID PayerId;
        internal int Session;
        internal float Expires;
    }

    private static readonly List<PaidReceipt> PaidReceipts = new List<PaidReceipt>(8);
    /// <summary>
    /// Owner-side outstanding success receipt; while _ownerReceiptSession is non-zero, any revive
    /// request other than a repeat of this one is rejected.
    /// </summary>
    private long _ownerReceiptPeer;
    private ZDOID _ownerReceiptPayerId = ZDOID.None;
    private int _ownerReceiptSession;
    private float _ownerReceiptExpires;
    private float _ownerReceiptNextRetry;

    /// <summary>
    /// Caches components; if the view is not valid yet, registration waits for OnEnable or a later
    /// Tick.
    /// </summary>
    private void Awake()
    {
        _player = GetComponent<Player>();
        _nview = GetComponent<ZNetView>();
        TryRegisterRpc();
    }

    /// <summary>
    /// Cancelling first keeps a re-enable from stacking a second repeating timer; the first Tick
    /// runs immediately.
    /// </summary>
    private void OnEnable()
    {
        TryRegisterRpc();
        CancelInvoke(nameof(Tick));
        InvokeRepeating(nameof(Tick), 0f, StatePollInterval);
    }

    /// <summary>
    /// Stops polling, abandons any local hold (sending a cancel), and forgets the owner's accepted
    /// hold. The pending payment and receipt fields are left as they are.
    /// </summary>
    private void OnDisable()
    {
        CancelInvoke(nameof(Tick));
        CancelLocalHold();
        ClearOwnerHold();
    }

    private void Tick()
    {
        if (!_registered) TryRegisterRpc();
        if (_player == null || _nview == null || !_nview.IsValid()) return;

        float now = Time.time;
        bool downed = _player.IsDowned();

        // Owner bookkeeping runs before presentation: MaintainOwnerHold may drop a stale hold, and
        // TickOwnerReceipt resends or expires the success receipt.
        if (_player.IsOwner())
        {
            MaintainOwnerHold(downed);
            TickOwnerReceipt();
        }

        // The first observation, or any change of state, applies presentation at once and restarts
        // the heartbeat.
        if (!_hasObservedDownedState || downed != _lastObservedDowned)
        {
            _hasObservedDownedState = true;
            _lastObservedDowned = downed;
            BRSPlayerPresentation.SetDownedPresentation(_player, downed);
            _nextPresentationTick = now + PresentationHeartbeatInterval;
        }
        else if (downed && now >= _nextPresentationTick)
        {
            // The player is still downed, so presentation is reapplied on each heartbeat.
            _nextPresentationTick = now + PresentationHeartbeatInterval;
            BRSPlayerPresentation.SetDownedPresentation(_player, true);
        }
        else if (!downed && _player.IsOwner() && now >= _nextPresentationTick)
        {
            // The owner is not downed, so presentation is reset only while a BRSDownedVisualState
            // still reports an AnchorRoot.
            _nextPresentationTick = now + PresentationHeartbeatInterval;
            BRSDownedVisualState visual = _player.GetComponent<BRSDownedVisualState>();
            if (visual != null && visual.AnchorRoot != null) BRSPlayerPresentation.SetDownedPresentation(_player, false);
        }

        // Everything below runs only on the downed owner's client.
        if (!downed || !_player.IsOwner()) return;

        // Health is clamped on every Tick. A release request, or the remaining time reaching zero
        // with auto-release on, ends in real death.
        MaintainDownedOwnerState();
        if (_player.ReleaseRequested())
        {
            PerformRealDeath();
        }
        else if (BRSConfig.AutoReleaseWhenTimerEnds.Value && _player.GetRemainingDownedSeconds() <= 0f) PerformRealDeath();
    }

    public string GetHoverName()
    {
        return _player != null ? _player.GetPlayerName() : string.Empty;
    }
    public float GetHoverOffset()
    {
        return _player != null ? _player.GetHoverOffset() : 0f;
    }

    /// <summary>
    /// Builds the hover lines in this order: name, then either the revive prompt (plus item cost
    /// when required) or the countdown and refusal reason. Remaining 12.6 s formats as "13s",
    /// because the "0" format rounds.
    /// </summary>
    public string GetHoverText()
    {
        if (_player == null || !_player.IsDowned()) return string.Empty;

        Player localPlayer = Player.m_localPlayer;
        float remaining = _player.GetRemainingDownedSeconds();
        string playerName = _player.GetPlayerName();
        string bar = "$tag_brs_release_in_bal <color=orange>" + remaining.ToString("0") + "s</color>";
        bool canRevive = BRSReviveRules.CanFriendRevive(localPlayer, _player, out string reason);

        if (BRSConfig.RequireItemForFriendReviveEffective)
        {
            string itemName = BRSHudController.GetResurrectionItemDisplayName();
            // The cost is at least one item, even when the config value is zero or negative.
            int itemAmount = Mathf.Max(1, BRSConfig.ResurrectionItemAmount.Value);
            if (canRevive)
            {
                return LocalizeHover(playerName + "\n" + FriendReviveHoverPrompt() + "\n" + itemAmount + "x " + itemName + "\n" + bar);
            }
            return LocalizeHover(playerName + "\n" + bar + "\n" + reason);
        }

        if (canRevive)
        {
            return LocalizeHover(playerName + "\n" + FriendReviveHoverPrompt() + "\n" + bar);
        }
        return LocalizeHover(playerName + "\n" + bar + "\n" + reason);
    }

    /// <summary>
    /// Alt-use is ignored, and only a Player acting on a downed target counts. Timed mode receives
    /// repeats too, so it can track a held key. Instant mode ignores repeats, so holding the key
    /// sends only one request.
    /// </summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (alt) return false;
        if (!(user is Player reviver) || _player == null || !_player.IsDowned()) return false;
        if (TimedFriendReviveEnabled) return InteractTimed(reviver, repeat);
        if (repeat) return false;
        return TryReviveFromActor(reviver);
    }

    /// <summary>
    /// Only a resurrection potion is accepted. In timed mode, using it only shows the hold hint and
    /// reports the interaction as handled. In instant mode, the chosen item is recorded so it is
    /// charged first.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!(user is Player reviver) || item == null || _player == null || !_player.IsDowned()) return false;
        if (!IsResurrectionPotion(item)) return false;
        if (TimedFriendReviveEnabled)
        {
            reviver.Message(MessageHud.MessageType.Center, "Hold your Use key to revive this player.");
            return true;
        }
        return TryReviveFromActor(reviver, directItem: item, fromUseItem: true);
    }

    /// <summary>Self-revive at current position. Item is consumed when payment is enabled.</summary>
    internal void TrySelfReviveLocal()
    {
        // Only the downed player's own client can self-revive; each rejected click is logged with
        // its cause.
        if (_player == null || !_player.IsOwner() || !_player.IsDowned()) {
            Debug.LogWarning("[RalmeRa] Self-revive click rejected before rules: player/owner/downed state invalid.");
            return;
        }
        TryRegisterRpc();
        if (_nview == null || !_nview.IsValid()) {
            Debug.LogWarning("[RalmeRa] Self-revive click rejected: ZNetView is not valid.");
            return;
        }
        string reason;
        if (!BRSReviveRules.CanSelfRevive(_player, out reason)) {
            Debug.LogWarning("[RalmeRa] Self-revive click rejected by rules: " + reason);
            return;
        }

        // Self-revive pays locally after a successful ReviveHere, with no receipt exchange; a
        // failed charge is logged but the revive stands.
        bool requireItem = BRSConfig.RequireItemForSelfReviveEffective;
        bool revived = ReviveHere(true, true);
        if (revived && requireItem && !BRSItemUtils.ConsumeResurrectionPotion(_player))
            Debug.LogError("[RalmeRa] Self-revive succeeded but local payment failed; inspect inventory mods.");
    }

    /// <summary>
    /// Runs on the reviver's client. It returns false only when the basic actor and view checks
    /// fail; any other outcome, including a refusal message, counts as handled. Nothing is charged
    /// here: BeginLocalPayment only reserves the payment until the owner's receipt arrives.
    /// </summary>
    private bool TryReviveFromActor(Player reviver, ItemDrop.ItemData directItem = null, bool fromUseItem = false, int holdSession = 0)
    {
        if (reviver == null || reviver != Player.m_localPlayer || !reviver.IsOwner() ||
            _player == null || _nview == null || !_nview.IsValid() || reviver.m_nview == null || !reviver.m_nview.IsValid()) return false;

        ZDO reviverZdo = reviver.m_nview.GetZDO();
        if (reviverZdo == null) return false;

        if (!BRSReviveRules.CanFriendRevive(reviver, _player, out string reason))
        {
            reviver.Message(MessageHud.MessageType.Center, reason);
            return true;
        }

        // A hold revive reuses its hold session as the transaction, so the owner can match it
        // against the accepted hold.
        int session = holdSession != 0 ? holdSession : NextPaymentSession();
        if (!BeginLocalPayment(reviver, directItem, fromUseItem, reviverZdo.m_uid, session, holdSession != 0, out int transaction))
        {
            reviver.Message(MessageHud.MessageType.Center, "Another revive is pending or the configured item is missing.");
            return true;
        }

        // Both requests carry the reviver's ZDO id and the transaction; the owner answers with a
        // success receipt or a rejection.
        if (holdSession != 0) _nview.InvokeRPC(RpcHoldComplete, reviverZdo.m_uid, transaction);
        else _nview.InvokeRPC(RpcReviveRequest, reviverZdo.m_uid, transaction);
        return true;
    }

    private static bool IsResurrectionPotion(ItemDrop.ItemData item)
    {
        return BRSItemUtils.IsResurrectionPotion(item);
    }

    /// <summary>
    /// Localizes the text; any remaining "$KEY_USE" token is rewritten to "$KEY_Use" and the text
    /// is localized again.
    /// </summary>
    private static string LocalizeHover(string text)
    {
        Localization localization = Localization.instance;
        if (localization == null) return text;
        string result = localization.Localize(text);
        if (result.Contains("$KEY_USE")) result = localization.Localize(result.Replace("$KEY_USE", "$KEY_Use"));
        return result;
    }

    /// <summary>
    /// All eight handlers share the (ZDOID, int) signature. Registration is skipped until the view
    /// is valid, and _registered is set before the calls, so each copy registers once.
    /// </summary>
    private void TryRegisterRpc()
    {
        if (_registered || _nview == null || !_nview.IsValid()) return;
        _registered = true;
        _nview.Register<ZDOID, int>(RpcReviveRequest, RPC_ReviveRequest);
        _nview.Register<ZDOID, int>(RpcReviveSuccess, RPC_ReviveSuccess);
        _nview.Register<ZDOID, int>(RpcReviveRejected, RPC_ReviveRejected);
        _nview.Register<ZDOID, int>(RpcRevivePaid, RPC_RevivePaid);
        _nview.Register<ZDOID, int>(RpcHoldBegin, RPC_HoldBegin);
        _nview.Register<ZDOID, int>(RpcHoldAccepted, RPC_HoldAccepted);
        _nview.Register<ZDOID, int>(RpcHoldCancel, RPC_HoldCancel);
        _nview.Register<ZDOID, int>(RpcHoldComplete, RPC_HoldComplete);
    }

    /// <summary>
    /// Owner handler for instant revives. A repeat of the transaction already revived just gets its
    /// receipt again. A new request succeeds only while the player is downed, in instant mode, with
    /// no release requested and no receipt outstanding; every other case is rejected.
    /// </summary>
    private void RPC_ReviveRequest(long sender, ZDOID reviverId, int transaction)
    {
        if (_player == null || !_player.IsOwner() || transaction == 0) return;
        if (TryResendCompletedReceipt(sender, reviverId, transaction)) return;
        if (_player.IsDowned() && !TimedFriendReviveEnabled && !_player.ReleaseRequested() && _ownerReceiptSession == 0)
        {
            // The reviver id must resolve to a live Player whose ZDO is owned by the sending peer.
            Player reviver = ResolveRemoteReviver(sender, reviverId);
            if (reviver != null && BRSReviveRules.CanFriendRevive(reviver, _player, out _, false))
            {
                CommitFriendRevive(sender, reviverId, transaction);
                return;
            }
        }
        RejectFriendRevive(sender, reviverId, transaction);
    }

    /// <summary>
    /// Caps health at 1% of max, but never below 1: max 250 gives 2.5, and max 50 gives 1.
    /// </summary>
    private void MaintainDownedOwnerState()
    {
        float lethalFloor = Mathf.Max(1f, _player.GetMaxHealth() * 0.01f);

        if (_player.GetHealth() > lethalFloor) _player.SetHealth(lethalFloor);
    }

    /// <summary>
    /// Owner-only. Holds are cleared first so none outlives the revive. Health is max times the
    /// clamped percent, at least 1: max 200 at 0.3 gives 60, and a percent of 1.7 clamps to the
    /// full 200. Returns false when the result cannot be confirmed, and callers then reject instead
    /// of sending a receipt.
    /// </summary>
    private bool ReviveHere(bool usedPotion, bool selfRevive)
    {
        if (_player == null || !_player.IsOwner() || !_player.IsDowned() || _player.ReleaseRequested()) return false;

        CancelLocalHold();
        ClearOwnerHold();

        float health = Mathf.Max(1f, _player.GetMaxHealth() * Mathf.Clamp01(BRSConfig.ReviveHealthPercent.Value));
        // Grace is set before the damage-over-time effects and the downed flag are cleared.
        _player.SetReviveGrace(ReviveGraceSeconds);
        ClearReviveDamageOverTime();
        _player.SetDowned(false, 0f);
        _player.ClearReleaseRequest();
        _player.SetHealth(health);
        // A presentation failure is logged and does not undo the revive.
        try {
            BRSPlayerPresentation.SetDownedPresentation(_player, false);
        } catch (System.Exception x) {
            Debug.LogWarning("[RalmeRa] Revive presentation failed: " + x);
        }

        // Success is re-read from the player rather than assumed from the calls above.
        bool restored = !_player.IsDowned() && _player.GetHealth() > 0f && !_player.IsDead();
        if (!restored) {
            Debug.LogError("[RalmeRa] Revive postcondition failed; refusing success receipt.");
            return false;
        }

        // Cooldown starts only after the downed flag and health have really changed.
        if (usedPotion) {
            // A cooldown failure is logged, but the revive still counts as successful.
            try {
                BRSReviveRules.MarkPotionReviveUsed(_player);
            } catch (System.Exception x) {
                Debug.LogError("[RalmeRa] Cooldown state update failed after revive: " + x);
            }
        }

        Debug.Log("[RalmeRa] Revive completed; self=" + selfRevive +
                  ", downed=" + _player.IsDowned() + ", hp=" + _player.GetHealth().ToString("0.0") +
                  ", grace=" + _player.InReviveGrace() + ".");
        if (_player == Player.m_localPlayer)
        {
            MessageHud hud = MessageHud.instance;
            if (hud != null) hud.ShowMessage(MessageHud.MessageType.Center, selfRevive ? "$tag_brs_self_revived_bal" : "$tag_brs_revived_by_player_bal", 0, null, false, true);
        }
        return true;
    }

    /// <summary>
    /// Removes the poison, burning and spirit effects; any exception is logged and the revive
    /// continues.
    /// </summary>
    private void ClearReviveDamageOverTime()
    {
        try
        {
            SEMan seMan = _player.GetSEMan();
            if (seMan == null) return;
            seMan.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            seMan.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            seMan.RemoveStatusEffect(SEMan.s_statusEffectSpirit, true);
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[RalmeRa] Could not clear a revive DoT: " + exception);
        }
    }

    /// <summary>
    /// Clears downed state and presentation first. Launch.AllowOriginalDeath is true only while
    /// SetHealth(0) and OnDeath run, and the finally block resets it even if OnDeath throws.
    /// </summary>
    private void PerformRealDeath()
    {
        CancelLocalHold();
        ClearOwnerHold();
        _player.SetDowned(false, 0f);
        _player.ClearReleaseRequest();
        BRSPlayerPresentation.SetDownedPresentation(_player, false);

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

    /// <summary>
    /// True only when both config entries exist, timed revive is enabled and the hold time is above
    /// zero.
    /// </summary>
    private static bool TimedFriendReviveEnabled => BRSConfig.EnableTimedFriendRevive != null && BRSConfig.EnableTimedFriendRevive.Value && BRSConfig.FriendReviveHoldSeconds != null && BRSConfig.FriendReviveHoldSeconds.Value > 0f;
    /// <summary>
    /// Clamped to 0..60, so a configured 90 becomes 60.
    /// </summary>
    private static float RequiredHoldSeconds => Mathf.Clamp(BRSConfig.FriendReviveHoldSeconds.Value, 0f, 60f);

    /// <summary>
    /// After acceptance the prompt shows progress such as "1.5 / 3.0s"; while the owner's
    /// acceptance is awaited it shows "...".
    /// </summary>
    private string FriendReviveHoverPrompt()
    {
        if (!TimedFriendReviveEnabled) return "$tag_brs_hover_use_revive_bal";
        string prompt = "[<color=yellow><b>HOLD $KEY_Use</b></color>] Revive";
        if (_localActiveHold == this && _localHoldReviver == Player.m_localPlayer)
        {
            if (_localHoldAccepted)
            {
                float elapsed = Mathf.Clamp(Time.time - _localHoldStart, 0f, RequiredHoldSeconds);
                prompt += " <color=orange>" + elapsed.ToString("0.0") + " / " + RequiredHoldSeconds.ToString("0.0") + "s</color>";
            }
            else prompt += " <color=orange>...</color>";
        }
        return prompt;
    }

    /// <summary>
    /// A first press starts a hold, and repeat events only report whether this client is holding
    /// this target. Starting cancels any other hold this client has, with a notice to its owner.
    /// The timer does not run until RPC_HoldAccepted arrives.
    /// </summary>
    private bool InteractTimed(Player reviver, bool repeat)
    {
        if (reviver != Player.m_localPlayer) return false;
        if (repeat) return _localActiveHold == this && _localHoldReviver == reviver;
        if (_localActiveHold != null) _localActiveHold.CancelLocalHold();
        if (!BRSReviveRules.CanFriendRevive(reviver, _player, out string reason))
        {
            reviver.Message(MessageHud.MessageType.Center, reason);
            return true;
        }
        TryRegisterRpc();
        ZDO reviverZdo = reviver.m_nview != null && reviver.m_nview.IsValid() ? reviver.m_nview.GetZDO() : null;
        if (_nview == null || !_nview.IsValid() || reviverZdo == null) return false;
        _localHoldReviver = reviver;
        _localHoldStart = 0f;
        _localBeginRequestTime = Time.time;
        _localHoldAccepted = false;
        // Zero marks "no session", so if the increment wraps to zero it is bumped once more.
        _localHoldSession = _nextHoldSession = _nextHoldSession + 1;
        if (_localHoldSession == 0) _localHoldSession = _nextHoldSession = _nextHoldSession + 1;
        _localActiveHold = this;
        _nview.InvokeRPC(RpcHoldBegin, reviverZdo.m_uid, _localHoldSession);
        return true;
    }

    /// <summary>
    /// Runs every frame on each instance; RetryLocalCharge acts only on the instance with the
    /// pending payment. The hold continues only while the key is down, the target is hovered and
    /// the revive is still allowed.
    /// </summary>
    private void Update()
    {
        RetryLocalCharge();
        if (_localActiveHold != this || _localHoldReviver == null) return;
        Player reviver = _localHoldReviver;
        if (!TimedFriendReviveEnabled || _player == null || !_player.IsDowned() ||
            reviver != Player.m_localPlayer || (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse")) || !IsHoveringDownedPlayer(reviver))
        {
            CancelLocalHold();
            return;
        }
        if (!BRSReviveRules.CanFriendRevive(reviver, _player, out _))
        {
            CancelLocalHold();
            return;
        }
        if (!_localHoldAccepted)
        {
            // No acceptance yet: wait, or give up once BeginAckTimeoutSeconds have passed since
            // HoldBegin.
            if (Time.time - _localBeginRequestTime >= BeginAckTimeoutSeconds) CancelLocalHold();
            return;
        }
        // With a 3 s hold accepted at t = 10, completion is sent at t = 13.15 or later.
        if (Time.time - _localHoldStart < RequiredHoldSeconds + NetworkTimingToleranceSeconds) return;
        // State is cleared before sending, so the next frame cannot send a second completion;
        // CancelLocalHold is not used here because it would send HoldCancel.
        int session = _localHoldSession;
        _localActiveHold = null;
        _localHoldReviver = null;
        _localHoldSession = 0;
        _localHoldAccepted = false;
        _localHoldStart = 0f;
        _localBeginRequestTime = 0f;
        TryReviveFromActor(reviver, fromUseItem: false, holdSession: session);
    }

    private bool IsHoveringDownedPlayer(Player reviver)
    {
        GameObject hover = reviver.GetHoverObject();
        // Any child collider of the downed player counts as hovering it.
        return hover != null && hover.GetComponentInParent<Player>() == _player;
    }

    /// <summary>
    /// Acts only on the instance running the hold. State is cleared first, then the owner is told,
    /// but only if a session existed and both views are valid; with sendCancel false, the state is
    /// only cleared.
    /// </summary>
    private void CancelLocalHold(bool sendCancel = true)
    {
        if (_localActiveHold != this) return;
        Player reviver = _localHoldReviver;
        int session = _localHoldSession;
        _localActiveHold = null; _localHoldReviver = null; _localHoldSession = 0; _localHoldStart = 0f; _localBeginRequestTime = 0f; _localHoldAccepted = false;
        if (!sendCancel || session == 0 || _nview == null || !_nview.IsValid() || reviver == null || reviver.m_nview == null || !reviver.m_nview.IsValid()) return;
        ZDO reviverZdo = reviver.m_nview.GetZDO();
        if (reviverZdo != null) _nview.InvokeRPC(RpcHoldCancel, reviverZdo.m_uid, session);
    }

    private void ClearOwnerHold()
    {
        _ownerHoldReviverId = ZDOID.None;
        _ownerHoldSender = 0L;
        _ownerHoldSession = 0;
        _ownerHoldStartTicks = 0L;
    }

    /// <summary>
    /// Drops the accepted hold once the player is no longer downed, timed mode is off, release is
    /// requested, the reviver's ZDO is gone, or the hold has run past its expiry.
    /// </summary>
    private void MaintainOwnerHold(bool downed)
    {
        if (_ownerHoldSession == 0) return;
        if (!downed || !TimedFriendReviveEnabled || _player.ReleaseRequested() ||
            !OwnerHoldReviverPresent() || ElapsedOwnerHoldSeconds() > RequiredHoldSeconds + OwnerSessionExpiryPaddingSeconds)
            ClearOwnerHold();
    }

    private bool OwnerHoldReviverPresent()
    {
        return _ownerHoldReviverId != ZDOID.None && ZDOMan.instance != null && ZDOMan.instance.GetZDO(_ownerHoldReviverId) != null;
    }

    /// <summary>
    /// Measured on the network clock in ticks; a 30,000,000-tick difference is 3 s. Returns 0 when
    /// no hold is recorded.
    /// </summary>
    private float ElapsedOwnerHoldSeconds()
    {
        if (_ownerHoldStartTicks == 0L || ZNet.instance == null) return 0f;
        return (float)((ZNet.instance.GetTime().Ticks - _ownerHoldStartTicks) / (double)System.TimeSpan.TicksPerSecond);
    }

    /// <summary>
    /// The ZDO must be owned by the sending peer, so the reviver id has to belong to the caller;
    /// the downed player itself resolves to null.
    /// </summary>
    private Player ResolveRemoteReviver(long sender, ZDOID id)
    {
        if (id == ZDOID.None || ZDOMan.instance == null || ZNetScene.instance == null) return null;
        ZDO reviverZdo = ZDOMan.instance.GetZDO(id);
        if (reviverZdo == null || reviverZdo.GetOwner() != sender) return null;
        ZNetView reviverView = ZNetScene.instance.FindInstance(reviverZdo);
        if (reviverView == null || !reviverView.IsValid()) return null;
        Player reviver = reviverView.GetComponent<Player>();
        return reviver != _player ? reviver : null;
    }
    /// <summary>
    /// The owner accepts one hold at a time, and MaintainOwnerHold runs first so a stale hold is
    /// dropped before comparing. A different sender or reviver is ignored. The same session is
    /// acknowledged again, while a new session from the same reviver is ignored until the old one
    /// clears.
    /// </summary>
    private void RPC_HoldBegin(long sender, ZDOID reviverId, int session)
    {
        if (_player == null || !_player.IsOwner() || !_player.IsDowned() || !TimedFriendReviveEnabled || session == 0 || ZNet.instance == null) return;
        Player reviver = ResolveRemoteReviver(sender, reviverId);
        if (reviver == null || !BRSReviveRules.CanFriendRevive(reviver, _player, out _, false)) return;
        MaintainOwnerHold(true);
        if (_ownerHoldSession != 0 && (_ownerHoldSender != sender || _ownerHoldReviverId != reviverId)) return;
        if (_ownerHoldSession != 0) { if (_ownerHoldSession == session && _ownerHoldSender == sender && _ownerHoldReviverId == reviverId) _nview.InvokeRPC(sender, RpcHoldAccepted, reviverId, session); }
        else { _ownerHoldSender = sender; _ownerHoldReviverId = reviverId; _ownerHoldSession = session; _ownerHoldStartTicks = ZNet.instance.GetTime().Ticks; _nview.InvokeRPC(sender, RpcHoldAccepted, reviverId, session); }
    }
    /// <summary>
    /// Reviver side: the sender must own the target's ZDO, the id must match, and the key must
    /// still be held. The local timer starts on arrival, not at the key press.
    /// </summary>
    private void RPC_HoldAccepted(long sender, ZDOID reviverId, int session)
    {
        if (_localActiveHold != this || _localHoldSession != session || _localHoldReviver == null || _localHoldAccepted || _nview == null || !_nview.IsValid()) return;
        ZDO owner = _nview.GetZDO(), myReviver = _localHoldReviver.m_nview != null && _localHoldReviver.m_nview.IsValid() ? _localHoldReviver.m_nview.GetZDO() : null;
        if (owner == null || myReviver == null || sender != owner.GetOwner() || reviverId != myReviver.m_uid || _localHoldReviver != Player.m_localPlayer || (!ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse"))) return;
        _localHoldAccepted = true;
        _localHoldStart = Time.time;
    }
    /// <summary>
    /// Clears only on a full match, so a cancel for an older session leaves a newer hold in place.
    /// </summary>
    private void RPC_HoldCancel(long sender, ZDOID reviverId, int session)
    {
        if (_player == null || !_player.IsOwner()) return;
        if (_ownerHoldSession == session && _ownerHoldSender == sender && _ownerHoldReviverId == reviverId) ClearOwnerHold();
    }
    /// <summary>
    /// A repeat of a completed revive gets its receipt again. Otherwise the hold must match and the
    /// owner's elapsed time plus tolerance must reach the hold time: with a 3 s hold, 2.9 s (3.05)
    /// passes, while 2.8 s (2.95) is rejected and clears the hold.
    /// </summary>
    private void RPC_HoldComplete(long sender, ZDOID reviverId, int session)
    {
        if (_player == null || !_player.IsOwner() || session == 0) return;
        if (TryResendCompletedReceipt(sender, reviverId, session)) return;
        if (!_player.IsDowned() || !TimedFriendReviveEnabled || _player.ReleaseRequested() || _ownerReceiptSession != 0) { RejectFriendRevive(sender, reviverId, session); return; }
        if (_ownerHoldSession != session || _ownerHoldSender != sender || _ownerHoldReviverId != reviverId)
        {
            RejectFriendRevive(sender, reviverId, session);
            return;
        }
        float elapsed = ElapsedOwnerHoldSeconds();
        Player reviver = ResolveRemoteReviver(sender, reviverId);
        if (reviver == null || !BRSReviveRules.CanFriendRevive(reviver, _player, out _, false) || elapsed + NetworkTimingToleranceSeconds < RequiredHoldSeconds)
        {
            ClearOwnerHold();
            RejectFriendRevive(sender, reviverId, session);
            Debug.LogWarning("[RalmeRa] Rejected timed revive: actor, range, cooldown or hold time invalid.");
            return;
        }
        ClearOwnerHold();
        CommitFriendRevive(sender, reviverId, session);
    }

    /// <summary>
    /// Pre-increments the shared counter and skips zero if it wraps.
    /// </summary>
    private static int NextPaymentSession()
    {
        int session = ++_nextPaymentTransaction;
        if (session == 0)
            session = ++_nextPaymentTransaction;
        return session;
    }

    /// <summary>
    /// Reserves a payment without charging anything. It fails when any payment is already pending
    /// on this client, when the timed flag no longer matches the config, or when the item is
    /// missing. A UseItem revive also needs the chosen item to cover the amount. The transaction
    /// returned equals the requested session.
    /// </summary>
    private bool BeginLocalPayment(
        Player payer, ItemDrop.ItemData selectedItem, bool fromUseItem,
        ZDOID payerId, int requestedSession, bool timed, out int transaction)
    {
        transaction = 0;
        if (requestedSession == 0 || payer == null || !payer.IsOwner() || _localPendingTarget != null || _player == null ||
            !_player.IsDowned() || payer.m_nview == null || !payer.m_nview.IsValid() ||
            payer.m_nview.GetZDO() == null || payer.m_nview.GetZDO().m_uid != payerId ||
            timed != TimedFriendReviveEnabled)
            return false;

        bool requireItem = BRSConfig.RequireItemForFriendReviveEffective;
        int amount = Mathf.Max(1, BRSConfig.ResurrectionItemAmount.Value);
        if (requireItem)
        {
            if (!BRSItemUtils.TryFindResurrectionPotion(payer, out _))
                return false;
            if (fromUseItem && !BRSItemUtils.CanPayWithSpecificItem(payer, selectedItem, amount))
                return false;
        }

        _localPendingTarget = this;
        _localPendingPayer = payer;
        _localPendingPayerId = payerId;
        _localPendingSession = requestedSession;
        _localPendingRequireItem = requireItem; _localPendingAmount = amount;
        _localPendingSelectedItem = fromUseItem ? selectedItem : null;
        _localPendingReceiptReceived = false;
        _localNextChargeAttempt = 0f;
        _localNextChargeWarning = 0f;
        // Unscaled time is independent of Time.timeScale; the first delay warning comes 12 s after
        // the reservation.
        _localPendingSince = Time.unscaledTime;
        _localNextAwaitWarning = Time.unscaledTime + 12f;
        transaction = requestedSession;
        return true;
    }

    private static void ClearLocalPayment()
    {
        _localPendingTarget = null;
        _localPendingPayer = null;
        _localPendingPayerId = ZDOID.None;
        _localPendingSession = 0;
        _localPendingRequireItem = false;
        _localPendingAmount = 0;
        _localPendingSelectedItem = null;
        _localPendingReceiptReceived = false;
        _localNextChargeAttempt = 0f;
        _localNextChargeWarning = 0f;
        _localPendingSince = 0f;
        _localNextAwaitWarning = 0f;
    }

    /// <summary>
    /// Accepts only a reply from the current owner of this player's ZDO that matches this
    /// instance's pending payment, the local payer, its id and its session.
    /// </summary>
    private bool VerifyOwnerResponse(long sender, ZDOID payerId, int transaction)
    {
        if (transaction == 0 || _nview == null || !_nview.IsValid()) return false;
        ZDO ownerZdo = _nview.GetZDO();
        return ownerZdo != null && sender == ownerZdo.GetOwner() && payerId != ZDOID.None &&
               _localPendingTarget == this && _localPendingPayer == Player.m_localPlayer &&
               _localPendingPayerId == payerId && _localPendingSession == transaction;
    }

    /// <summary>
    /// A matching receipt marks the payment owed and tries to charge it; if charging fails, Update
    /// retries. A receipt for a payment already settled gets another paid acknowledgement, so the
    /// owner stops resending without a second charge.
    /// </summary>
    private void RPC_ReviveSuccess(long sender, ZDOID payerId, int transaction)
    {
        if (VerifyOwnerResponse(sender, payerId, transaction))
        {
            _localPendingReceiptReceived = true;
            AttemptLocalCharge();
        }
        else
        {
            ZDO ownerZdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (ownerZdo == null || sender != ownerZdo.GetOwner()) return;
            PrunePaidReceipts();
            foreach (PaidReceipt receipt in PaidReceipts)
                if (receipt.Target == this && receipt.PayerId == payerId && receipt.Session == transaction)
                {
                    _nview.InvokeRPC(RpcRevivePaid, payerId, transaction);
                    return;
                }
        }
    }
    private static void PrunePaidReceipts()
    {
        float now = Time.unscaledTime;
        // Iterates backwards so RemoveAt does not skip the next entry; receipts whose target was
        // destroyed are dropped too.
        for (int i = PaidReceipts.Count - 1; i >= 0; i--)
        {
            PaidReceipt receipt = PaidReceipts[i];
            if (receipt.Target == null || now >= receipt.Expires) PaidReceipts.RemoveAt(i);
        }
    }

    private void RPC_ReviveRejected(long sender, ZDOID payerId, int transaction)
    {
        // Ignored once a success receipt has arrived, so a late rejection cannot cancel a payment
        // that is already owed.
        if (!VerifyOwnerResponse(sender, payerId, transaction) || _localPendingReceiptReceived) return;
        Player payer = _localPendingPayer;
        ClearLocalPayment();
        if (payer != null) payer.Message(MessageHud.MessageType.Center, "Revive rejected; no item was spent.");
    }

    /// <summary>
    /// Throttled to one attempt every 0.5 s. With no item required, payment counts at once.
    /// Otherwise the chosen item is tried first, then any potion. On failure the payment stays
    /// pending and a warning is shown at most every 15 s.
    /// </summary>
    private void AttemptLocalCharge()
    {
        if (_localPendingTarget != this || !_localPendingReceiptReceived || Time.unscaledTime < _localNextChargeAttempt) return;
        _localNextChargeAttempt = Time.unscaledTime + 0.5f;
        Player payer = _localPendingPayer;
        if (payer == null || payer != Player.m_localPlayer || !payer.IsOwner()) return;
        bool paid = !_localPendingRequireItem;
        if (!paid && _localPendingSelectedItem != null)
            paid = BRSItemUtils.ConsumeSpecificItem(payer, _localPendingSelectedItem, _localPendingAmount);
        if (!paid) paid = BRSItemUtils.ConsumeResurrectionPotion(payer, _localPendingAmount);
        if (!paid)
        {
            if (Time.unscaledTime >= _localNextChargeWarning)
            {
                _localNextChargeWarning = Time.unscaledTime + 15f;
                Debug.LogError("[RalmeRa] Revive succeeded, but required items are unavailable for settlement. Waiting for inventory recovery.");
                payer.Message(MessageHud.MessageType.Center, "Revive completed, but payment is pending: required item unavailable.");
            }
            return;
        }

        ZDOID paidPayer = _localPendingPayerId;
        int paidSession = _localPendingSession;
        PrunePaidReceipts();
        // Receipts are appended, so index 0 is the oldest.
        if (PaidReceipts.Count >= MaxPaidReceiptCache) PaidReceipts.RemoveAt(0);
        // The payer's record outlives the owner's 120 s resend window by 30 s, for 150 s in total.
        PaidReceipts.Add(new PaidReceipt { Target = this, PayerId = paidPayer, Session = paidSession, Expires = Time.unscaledTime + ReceiptLifetimeSeconds + 30f });
        ClearLocalPayment();
        if (_nview != null && _nview.IsValid()) _nview.InvokeRPC(RpcRevivePaid, paidPayer, paidSession);
    }

    /// <summary>
    /// Settled payments are retried here. Unsettled ones only warn, every 30 s after the first
    /// warning at 12 s, and the inventory stays untouched.
    /// </summary>
    private void RetryLocalCharge()
    {
        if (_localPendingTarget != this) return;
        if (_localPendingReceiptReceived) AttemptLocalCharge();
        else if (Time.unscaledTime >= _localNextAwaitWarning)
        {
            _localNextAwaitWarning = Time.unscaledTime + 30f;
            Debug.LogWarning("[RalmeRa] Revive outcome still unknown after " + (Time.unscaledTime - _localPendingSince).ToString("0") + " seconds; keeping inventory untouched until a verified receipt/rejection.");
            if (_localPendingPayer != null) _localPendingPayer.Message(MessageHud.MessageType.Center, "Revive confirmation delayed; no item has been spent.");
        }
    }

    /// <summary>
    /// Owner side. Only one receipt can be outstanding at a time, and a failed ReviveHere becomes a
    /// rejection. On success the receipt is recorded with a 120 s expiry and sent immediately.
    /// </summary>
    private void CommitFriendRevive(long sender, ZDOID payerId, int transaction)
    {
        if (_ownerReceiptSession != 0 || !ReviveHere(true, false))
        {
            RejectFriendRevive(sender, payerId, transaction);
            return;
        }
        _ownerReceiptPeer = sender;
        _ownerReceiptPayerId = payerId;
        _ownerReceiptSession = transaction;
        _ownerReceiptExpires = Time.unscaledTime + ReceiptLifetimeSeconds;
        _ownerReceiptNextRetry = 0f;
        SendOwnerReceipt();
    }

    /// <summary>
    /// Sent only to the requesting peer; transaction zero is never answered.
    /// </summary>
    private void RejectFriendRevive(long sender, ZDOID payerId, int transaction)
    {
        if (_nview != null && _nview.IsValid() && transaction != 0)
            _nview.InvokeRPC(sender, RpcReviveRejected, payerId, transaction);
    }

    /// <summary>
    /// Schedules the next resend one second ahead and targets only the payer's peer.
    /// </summary>
    private void SendOwnerReceipt()
    {
        if (_ownerReceiptSession == 0 || _nview == null || !_nview.IsValid()) return;
        _ownerReceiptNextRetry = Time.unscaledTime + ReceiptRetryInterval;
        _nview.InvokeRPC(_ownerReceiptPeer, RpcReviveSuccess, _ownerReceiptPayerId, _ownerReceiptSession);
    }

    /// <summary>
    /// True when the request repeats the outstanding receipt exactly; the receipt is resent and the
    /// caller stops there.
    /// </summary>
    private bool TryResendCompletedReceipt(long sender, ZDOID payerId, int transaction)
    {
        if (_ownerReceiptSession == 0 || _ownerReceiptPeer != sender ||
            _ownerReceiptPayerId != payerId || _ownerReceiptSession != transaction) return false;
        SendOwnerReceipt();
        return true;
    }

    /// <summary>
    /// On expiry the receipt is logged and dropped, which again lets new revive requests through;
    /// before that it is resent on each retry interval.
    /// </summary>
    private void TickOwnerReceipt()
    {
        if (_ownerReceiptSession == 0) return;
        if (Time.unscaledTime >= _ownerReceiptExpires)
        {
            Debug.LogError("[RalmeRa] Revive receipt expired without payment ACK; network settlement unconfirmed.");
            _ownerReceiptSession = 0; _ownerReceiptPayerId = ZDOID.None; _ownerReceiptPeer = 0L;
        }
        else if (Time.unscaledTime >= _ownerReceiptNextRetry) SendOwnerReceipt();
    }

    /// <summary>
    /// Clears the outstanding receipt only on a full match of session, payer and peer, which ends
    /// resends and unblocks new revives.
    /// </summary>
    private void RPC_RevivePaid(long sender, ZDOID payerId, int transaction)
    {
        if (_player == null || !_player.IsOwner() || _ownerReceiptSession != transaction ||
            _ownerReceiptPayerId != payerId || _ownerReceiptPeer != sender) return;
        _ownerReceiptSession = 0; _ownerReceiptPayerId = ZDOID.None; _ownerReceiptPeer = 0L;
    }
}
