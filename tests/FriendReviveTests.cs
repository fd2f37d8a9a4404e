/*
 * Checks how a Downed friend is revived. The local player Alice targets Bjorn by hovering him,
 * then uses Interact, UseItem or a timed hold, and the request travels as RPCs that Host.Step
 * delivers. The receiving side decides and revives, and Alice's item is taken only when the
 * receipt comes back, so a refused or pending revive costs nothing. The hover text is checked too:
 * it shows the cost, the time left before release, or why a revive cannot happen.
 */
using System;
using System.Linq;
using BraleNo;
using UnityEngine;
using Xunit;

namespace RalmeRa.Tests
{
    public class FriendReviveTests
    {
        /// <summary>
        /// The message Alice gets back when the receiving side refuses her revive.
        /// </summary>
        private const string Rejected = "Revive rejected; no item was spent.";

        /// <summary>Alice, the local player, hovers Bjorn, who is Downed beside her.</summary>
        private static Player DownedFriend(Host host, Player alice, float distance = 1f)
        {
            // Made before Bjorn because the message asserts read MessageHud.instance.
            new GameObject("Hud").AddComponent<Hud>();
            // The default distance of 1 is within reach; TheHoverTellsWhyAFriendCantBeRevived uses
            // 5, which the hover reports as Too far.
            Player bjorn = GameScene.CreatePlayer("Bjorn", new Vector3(distance, 0f, 0f));
            Host.Kill(bjorn);
            alice.m_hovering = bjorn.gameObject;
            return bjorn;
        }

        private static int Meads(Player player)
        {
            // Adds up every stack Alice holds, of whatever item, so split stacks of mead are all
            // counted.
            return player.GetInventory().GetAllItems().Sum(item => item.m_stack);
        }

        private static ZDOID Id(Player player)
        {
            // The ZDOID that the revive RPCs carry to name the reviver.
            return player.m_nview.GetZDO().m_uid;
        }

        [Fact]
        public void UseRevivesADownedFriendAndTheItemIsTakenOnTheReceipt()
        {
            using Host host = new Host();
            Player alice = host.Local(meads: 2);
            Player bjorn = DownedFriend(host, alice);
            bjorn.GetSEMan().AddStatusEffect(SEMan.s_statusEffectPoison);
            // The hover shows the name, the use hint, the cost of one Minor healing mead and the
            // default 120 seconds left before release.
            Assert.Equal("Bjorn\n$tag_brs_hover_use_revive_bal\n1x Minor healing mead\n$tag_brs_release_in_bal <color=orange>120s</color>", bjorn.GetHoverText());

            alice.Interact(bjorn.gameObject, false, false);
            // One step delivers the request: Bjorn is up at 25 health, in grace, cleared of poison
            // and on potion cooldown, yet Alice still has both meads, because the item is taken a
            // step later when the receipt reaches her.
            Host.Step();
            Assert.False(bjorn.IsDowned());
            Assert.Equal(25f, bjorn.GetHealth());
            Assert.True(bjorn.InReviveGrace());
            Assert.Null(bjorn.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison));
            Assert.True(bjorn.HasActivePotionReviveCooldown());
            Assert.Equal(2, Meads(alice));
            Host.Step();
            Assert.Equal(1, Meads(alice));

            // A zero cooldown lets Bjorn be revived again despite the cooldown that the first
            // revive started; two steps carry the request and the receipt, and the last mead is
            // spent.
            Host.Step(40);
            BRSConfig.ResurrectionCooldownMinutes.Value = 0f;
            Host.Kill(bjorn);
            alice.Interact(bjorn.gameObject, false, false);
            Host.Step(2);
            Assert.False(bjorn.IsDowned());
            Assert.Equal(0, Meads(alice));
        }

        [Fact]
        public void TheHoverTellsWhyAFriendCantBeRevived()
        {
            using Host host = new Host();
            Player alice = host.Local();
            Player bjorn = DownedFriend(host, alice, 5f);
            // Too far is both the hover reason and the message shown when Alice tries to revive.
            Assert.EndsWith("\nToo far", bjorn.GetHoverText());
            alice.Interact(bjorn.gameObject, false, false);
            Assert.Equal("Too far", MessageHud.instance.m_lastMessage);

            bjorn.transform.position = Vector3.zero;
            // Once in reach, the reason is the missing MeadHealthMinor, as Alice was given no
            // meads.
            Assert.EndsWith("\n$tag_brs_need_item_bal MeadHealthMinor.", bjorn.GetHoverText());

            bjorn.SetLastPotionReviveTicks(DateTime.UtcNow.Ticks);
            // A potion revive logged just now puts Bjorn on cooldown, and the hover shows the full
            // 10.0 left.
            Assert.EndsWith("\n$tag_brs_reason_soul_unstable_bal 10.0 $tag_brs_reason_cooldown_left_bal", bjorn.GetHoverText());

            // With friend revive turned off, that reason replaces the cooldown, which is still in
            // force.
            BRSConfig.AllowFriendRevive.Value = false;
            Assert.EndsWith("\nFriend revive is disabled.", bjorn.GetHoverText());
        }

        [Fact]
        public void ARefusedOrPendingReviveTakesNothing()
        {
            using Host host = new Host();
            Player alice = host.Local(meads: 2);
            Player bjorn = DownedFriend(host, alice);
            Player carl = GameScene.CreatePlayer("Carl", Vector3.zero);
            Host.Kill(carl);

            // An Interact with hold set starts no revive.
            alice.Interact(bjorn.gameObject, true, false);
            Host.Step();
            Assert.True(bjorn.IsDowned());

            alice.Interact(bjorn.gameObject, false, false);
            // While the request to Bjorn is pending, a second one to Carl is refused at once, with
            // no step needed.
            alice.Interact(carl.gameObject, false, false);
            Assert.Equal("Another revive is pending or the configured item is missing.", MessageHud.instance.m_lastMessage);
            // Alice's ZDO is handed to session 42 before the request is delivered; the request is
            // then rejected and Bjorn stays Downed.
            alice.m_nview.GetZDO().SetOwner(42L);
            Host.Step(2);
            Assert.True(bjorn.IsDowned());
            Assert.Equal(Rejected, MessageHud.instance.m_lastMessage);
            // Ownership goes back to this session so that the last case runs as the local player.
            alice.m_nview.GetZDO().SetOwner(ZDOMan.instance.GetSessionID());

            alice.Interact(carl.gameObject, false, false);
            // Carl asks for release before Alice's request lands, so he dies for real and her
            // request is rejected; neither refusal spent a mead.
            carl.SetReleaseRequested(true);
            Host.Step(2);
            Assert.True(carl.IsDead());
            Assert.Equal(Rejected, MessageHud.instance.m_lastMessage);
            Assert.Equal(2, Meads(alice));
        }

        [Fact]
        public void UsingTheItemOnAFriendRevivesAndChargesThatStack()
        {
            using Host host = new Host();
            Player alice = host.Local(meads: 1);
            ItemDrop.ItemData chosen = alice.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadHealthMinor"), 1);
            GameObject stamina = new GameObject("MeadStaminaMinor");
            stamina.AddComponent<ItemDrop>();
            ItemDrop.ItemData other = alice.GetInventory().AddItem(stamina, 1);
            Player bjorn = DownedFriend(host, alice);
            Interactable target = bjorn.GetComponent<Interactable>();

            // An item other than the configured revive item is declined.
            Assert.False(target.UseItem(alice, other));
            // With timed revive on, the right item only prompts for a hold, yet UseItem still
            // reports it as handled.
            BRSConfig.EnableTimedFriendRevive.Value = true;
            Assert.True(target.UseItem(alice, chosen));
            Assert.Equal("Hold your Use key to revive this player.", MessageHud.instance.m_lastMessage);
            BRSConfig.EnableTimedFriendRevive.Value = false;

            // With timed revive off the revive goes through, and the mead is taken from the stack
            // that was used rather than the first one: chosen is gone, and the first mead stack
            // and the stamina mead remain.
            Assert.True(target.UseItem(alice, chosen));
            Host.Step(2);
            Assert.False(bjorn.IsDowned());
            Assert.DoesNotContain(chosen, alice.GetInventory().GetAllItems());
            Assert.Equal(2, alice.GetInventory().GetAllItems().Count);
        }

        [Fact]
        public void HoldingUseRevivesAfterTheHoldTime()
        {
            using Host host = new Host("[2 Friend Revive]\nEnable Timed Friend Revive = true\n");
            Player alice = host.Local(meads: 1);
            Player bjorn = DownedFriend(host, alice);
            // Use is held down through ZInput; the next test shows that letting go ends the hold.
            ZInput.SetButton("Use", true);
            alice.Interact(bjorn.gameObject, false, false);
            Host.Step(12);
            // After twelve steps the hover shows one of the four hold seconds done and Bjorn is
            // still Downed; thirty-five more steps finish the hold, and only then is the mead
            // spent.
            Assert.Contains("HOLD E</b></color>] Revive <color=orange>1.0 / 4.0s</color>", bjorn.GetHoverText());
            Assert.True(bjorn.IsDowned());

            Host.Step(35);
            Assert.False(bjorn.IsDowned());
            Assert.Equal(0, Meads(alice));
        }

        [Fact]
        public void AHoldEndsWhenUseIsLetGoOrTheEyesLeaveAndTheOwnerKeepsItsRules()
        {
            using Host host = new Host("[2 Friend Revive]\nEnable Timed Friend Revive = true\n");
            Player alice = host.Local(meads: 1);
            Player bjorn = DownedFriend(host, alice);
            Player carl = GameScene.CreatePlayer("Carl", Vector3.zero);
            ZInput.SetButton("Use", true);

            alice.Interact(bjorn.gameObject, false, false);
            Host.Step(3);
            // Looking away ends the hold, and the progress disappears from the hover text.
            alice.m_hovering = null;
            Host.Step();
            Assert.DoesNotContain(" / 4.0s", bjorn.GetHoverText());

            alice.m_hovering = bjorn.gameObject;
            alice.Interact(bjorn.gameObject, false, false);
            Host.Step(3);
            // Letting go of Use ends a restarted hold in the same way.
            ZInput.SetButton("Use", false);
            Host.Step(2);
            Assert.DoesNotContain(" / 4.0s", bjorn.GetHoverText());

            // These RPCs go straight to Bjorn's owner with Carl named as the reviver; neither a
            // hold completed after only five steps nor a plain request made while timed revive is
            // on gives a revive.
            bjorn.m_nview.InvokeRPC("BRS_ReviveHoldBegin", Id(carl), 700);
            Host.Step(5);
            bjorn.m_nview.InvokeRPC("BRS_ReviveHoldComplete", Id(carl), 700);
            bjorn.m_nview.InvokeRPC("BRS_ReviveRequest", Id(carl), 701);
            Host.Step();
            Assert.True(bjorn.IsDowned());

            // Carl begins a hold first, so Alice's later hold is refused even after 42 steps;
            // Carl's completion then revives Bjorn, which shows that the first hold to begin keeps
            // the revive.
            bjorn.m_nview.InvokeRPC("BRS_ReviveHoldBegin", Id(carl), 702);
            Host.Step();
            bjorn.m_nview.InvokeRPC("BRS_ReviveHoldBegin", Id(alice), 703);
            Host.Step(42);
            bjorn.m_nview.InvokeRPC("BRS_ReviveHoldComplete", Id(alice), 703);
            Host.Step();
            Assert.True(bjorn.IsDowned());
            bjorn.m_nview.InvokeRPC("BRS_ReviveHoldComplete", Id(carl), 702);
            Host.Step();
            Assert.False(bjorn.IsDowned());
        }
    }
}
