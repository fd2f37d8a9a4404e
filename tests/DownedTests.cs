/*
 * Checks the Downed state that a lethal hit puts a player into instead of death. Each test builds
 * its own Host in a using block and advances time with Host.Step. It sets BRSConfig values or
 * Launch.AllowOriginalDeath where a rule needs them, and kills players with Host.Kill or a monster
 * hit. It then asserts on health, ZDO flags, tombstones, monster targets and poses. The cases
 * cover when a death still goes through, what a Downed player may not do, how monsters treat one,
 * and how a release or the end of the timer leads to the real death and respawn.
 */
using System;
using BraleNo;
using UnityEngine;
using Xunit;

namespace RalmeRa.Tests
{
    public class DownedTests
    {
        [Fact]
        public void ADeathBecomesDowned()
        {
            using Host host = new Host();
            // The Hud is made first because the message assert at the end reads
            // MessageHud.instance.
            new GameObject("Hud").AddComponent<Hud>();
            Player player = host.Local();
            // A max health of 250 makes the Downed health easy to see: the player is left at 2.5,
            // a hundredth of it, just as a player at the default 100 keeps 1 in the later tests.
            player.m_health = 250f;
            MonsterAI monster = GameScene.CreateMonster("Greyling", new Vector3(1f, 0f, 0f));
            Host.Step();
            Assert.Same(player, monster.m_targetCreature);

            // A hit of 1000 is far above the 250 health, so this step's attack is lethal; the
            // asserts show it Downs the player instead, with no tombstone, and the monster drops
            // its target.
            monster.m_attackDamage = 1000f;
            Host.Step();
            Assert.True(player.IsDowned());
            Assert.False(player.IsDead());
            Assert.Empty(Resources.FindObjectsOfTypeAll<TombStone>());
            Assert.Equal(2.5f, player.GetHealth());
            Assert.Equal("$tag_brs_death_wait_message_bal", MessageHud.instance.m_lastMessage);
            Assert.Null(monster.m_targetCreature);
            Assert.True(player.GetDownedUntilNetworkTicks() > 0L);
            // The timer starts at the default 120 seconds (the hover text in FriendReviveTests
            // shows 120s), so ten one-second steps leave 110, compared to one decimal place.
            Host.Step(10, 1f);
            Assert.Equal(110f, player.GetRemainingDownedSeconds(), 1);
        }

        [Fact]
        public void DeathRules()
        {
            using Host host = new Host();
            Player.m_localPlayer = host.Local();

            // A DownedSeconds of 0 is raised to one second, as the next assert shows, rather than
            // skipping the Downed state.
            BRSConfig.DownedSeconds.Value = 0f;
            Player downed = GameScene.CreatePlayer("Downed", Vector3.zero);
            Host.Kill(downed);
            Assert.Equal(1f, downed.GetRemainingDownedSeconds(), 2);
            // Calling OnDeath again on a player who is already Downed neither kills them nor ends
            // the Downed state.
            downed.OnDeath();
            Assert.True(downed.IsDowned());
            Assert.False(downed.IsDead());

            Player graced = GameScene.CreatePlayer("Graced", Vector3.zero);
            // Within revive grace a lethal OnDeath is turned away altogether: the player ends up
            // neither Downed nor dead, and health is set to 1.
            graced.SetReviveGrace(3f);
            graced.SetHealth(0f);
            graced.OnDeath();
            Assert.False(graced.IsDowned() || graced.IsDead());
            Assert.Equal(1f, graced.GetHealth());

            Player cooling = GameScene.CreatePlayer("Cooling", Vector3.zero);
            // A potion revive logged just now, on the wall clock rather than the ZNet clock, puts
            // the player on cooldown, and the death then goes straight through.
            cooling.SetLastPotionReviveTicks(DateTime.UtcNow.Ticks);
            Host.Kill(cooling);
            Assert.True(cooling.IsDead());

            // The flag is cleared in finally so that a failed assert cannot leave original deaths
            // allowed for the checks that follow.
            Launch.AllowOriginalDeath = true;
            try
            {
                Player allowed = GameScene.CreatePlayer("Allowed", Vector3.zero);
                Host.Kill(allowed);
                Assert.True(allowed.IsDead());
            }
            finally
            {
                Launch.AllowOriginalDeath = false;
            }

            // With both self potion and friend revive turned off, Host.Kill ends in a real death.
            BRSConfig.AllowSelfPotionRevive.Value = false;
            BRSConfig.AllowFriendRevive.Value = false;
            Player plain = GameScene.CreatePlayer("Plain", Vector3.zero);
            Host.Kill(plain);
            Assert.True(plain.IsDead());
            // Cooling, Allowed and Plain died for real and each left a tombstone, while Downed and
            // Graced did not, which gives three.
            Assert.Equal(3, Resources.FindObjectsOfTypeAll<TombStone>().Length);
        }

        [Fact]
        public void DownedBlocksHitsInputActionsRespawnAndTombstone()
        {
            using Host host = new Host();
            new GameObject("Game").AddComponent<Game>();
            // The meads argument puts a stack of two in the first inventory slot, which the hotbar
            // use below aims at.
            Player player = host.Local(meads: 2);
            Host.Kill(player);
            Host.Step();
            Vector3 place = player.transform.position;

            // Each of these would change something if the Downed lock let it through: a move
            // direction, a hit through each damage entry point, a hotbar use, the radial menu and
            // building placement.
            player.m_moveDir = new Vector3(1f, 0f, 0f);
            player.Damage(new HitData { m_damage = 1f });
            player.ApplyDamage(new HitData { m_damage = 1f });
            player.UseHotbarItem(1);
            player.HandleRadialInput();
            player.UpdatePlacement(true, 0.1f);
            Host.Step();
            // Downed health stays at 1, a hundredth of the default 100, through both hits.
            Assert.Equal(1f, player.GetHealth());
            Assert.False(player.GetComponent<PlayerController>().TakeInput());
            Assert.Equal(place, player.transform.position);
            Assert.Equal(2, player.GetInventory().GetAllItems()[0].m_stack);
            Assert.False(player.m_radialOpen);
            Assert.Null(player.m_placementGhost);

            // A real death forced while Downed leaves the player dead after a step, yet no
            // tombstone is made and Game.UpdateRespawn does not bring the player back.
            Launch.AllowOriginalDeath = true;
            player.OnDeath();
            Launch.AllowOriginalDeath = false;
            Host.Step();
            Assert.True(player.IsDead());
            Assert.Empty(Resources.FindObjectsOfTypeAll<TombStone>());
        }

        [Fact]
        public void DownedRulesForGraceAndOtherSessions()
        {
            using Host host = new Host();
            Player graced = host.Local();
            graced.SetReviveGrace(3f);
            // Revive grace blocks both damage entry points, so 100 health is kept after two hits
            // of 50.
            graced.Damage(new HitData { m_damage = 50f });
            graced.ApplyDamage(new HitData { m_damage = 50f });
            Assert.Equal(100f, graced.GetHealth());

            Player remote = GameScene.CreatePlayer("Remote", Vector3.zero);
            Host.Kill(remote);
            // The owner is moved to session 42 after the Kill, so this Downed player belongs to
            // another session; the movement lock is left to that session, and the player still
            // moves here.
            remote.m_nview.GetZDO().SetOwner(42L);
            remote.m_moveDir = new Vector3(1f, 0f, 0f);
            Host.Step();
            Assert.NotEqual(Vector3.zero, remote.transform.position);
        }

        [Fact]
        public void MonstersIgnoreADownedPlayer()
        {
            using Host host = new Host();
            Player downed = host.Local();
            Player standing = GameScene.CreatePlayer("Bjorn", new Vector3(5f, 0f, 0f));
            MonsterAI monster = GameScene.CreateMonster("Greyling", new Vector3(1f, 0f, 0f));
            Host.Kill(downed);

            // A Downed player counts as no enemy, so FindEnemy picks the standing player and
            // SetTarget refuses the Downed one.
            Assert.False(BaseAI.IsEnemy(monster.m_character, downed));
            Assert.True(BaseAI.IsEnemy(monster.m_character, standing));
            Assert.Same(standing, monster.FindEnemy());
            monster.SetTarget(downed);
            Assert.Null(monster.m_targetCreature);

            // A Downed target that is already held is dropped by UpdateTarget, along with the
            // alert, and the timer is zeroed so that a new target is sought at once; the monster
            // reports that it neither hears nor sees.
            monster.m_targetCreature = downed;
            monster.m_updateTargetTimer = 5f;
            monster.SetAlerted(true);
            monster.UpdateTarget(null, 0.1f, out bool canHear, out bool canSee);
            Assert.False(canHear || canSee);
            Assert.Null(monster.m_targetCreature);
            Assert.False(monster.m_alerted);
            Assert.Equal(0f, monster.m_updateTargetTimer);

            // UpdateAI swaps a held Downed target for the standing player, and an attack on the
            // Downed one is refused.
            monster.m_targetCreature = downed;
            monster.UpdateAI(0.1f);
            Assert.Same(standing, monster.m_targetCreature);
            Assert.False(monster.DoAttack(downed, false));
        }

        [Fact]
        public void MonsterRulesForStaticTargetsAndOwnership()
        {
            using Host host = new Host();
            Player downed = host.Local();
            MonsterAI monster = GameScene.CreateMonster("Greyling", new Vector3(1f, 0f, 0f));
            Host.Kill(downed);

            // With a static target set, DoAttack on a Downed player clears only the creature
            // target and leaves the alert and the timer of 5 as they were.
            monster.m_targetStatic = new GameObject("Totem").AddComponent<StaticTarget>();
            monster.m_targetCreature = downed;
            monster.m_updateTargetTimer = 5f;
            monster.SetAlerted(true);
            Assert.False(monster.DoAttack(downed, false));
            Assert.Null(monster.m_targetCreature);
            Assert.True(monster.m_alerted);
            Assert.Equal(5f, monster.m_updateTargetTimer);

            // Once the monster's ZDO belongs to session 42 this session no longer owns it, so its
            // Downed target is left in place.
            monster.m_nview.GetZDO().SetOwner(42L);
            monster.m_targetCreature = downed;
            monster.DoAttack(downed, false);
            Assert.Same(downed, monster.m_targetCreature);
        }

        [Fact]
        public void AReleaseEndsInTheRealDeathAndTheRespawn()
        {
            using Host host = new Host();
            new GameObject("Game").AddComponent<Game>();
            Player player = host.Local();
            Host.Kill(player);
            // Health set above the Downed value is put back to 1 on the next step.
            player.SetHealth(50f);
            Host.Step();
            Assert.Equal(1f, player.GetHealth());

            // A release ends the Downed state in the real death: one tombstone is made, and
            // Game.UpdateRespawn brings the player back at full health within the same step.
            player.SetReleaseRequested(true);
            Host.Step();
            Assert.False(player.IsDowned());
            Assert.Single(Resources.FindObjectsOfTypeAll<TombStone>());
            Assert.False(player.IsDead());
            Assert.Equal(100f, player.GetHealth());
        }

        [Fact]
        public void TheTimersEndReleasesOnlyWithAutoRelease()
        {
            using Host host = new Host();
            Player player = host.Local();
            // With a one-second timer the player is dead after twelve default steps.
            BRSConfig.DownedSeconds.Value = 1f;
            Host.Kill(player);
            Host.Step(12);
            Assert.True(player.IsDead());

            // With AutoReleaseWhenTimerEnds off, the same wait leaves Kept Downed after the timer
            // has run out.
            BRSConfig.AutoReleaseWhenTimerEnds.Value = false;
            Player kept = GameScene.CreatePlayer("Kept", Vector3.zero);
            Host.Kill(kept);
            Host.Step(12);
            Assert.True(kept.IsDowned());
        }

        [Theory]
        [InlineData("Sit", "emote_sit")]
        [InlineData("Bed", "attach_bed")]
        [InlineData("Dance", "emote_dance")]
        [InlineData("Headbang", "emote_headbang")]
        [InlineData("Lie", "emote_sit")]
        public void TheOwnersDownedPlayerIsPosedUntilTheyDie(string mode, string animation)
        {
            using Host host = new Host();
            // Each presentation mode poses the owner's Downed player with its own animation (Lie
            // and Sit both use emote_sit) and attaches it to a point at the player's own position
            // of (3, 0, 4), whose parent object is hidden and not saved.
            BRSConfig.DownedPresentationMode.Value = mode;
            Player player = host.Local(position: new Vector3(3f, 0f, 4f));
            Host.Kill(player);
            Host.Step();
            Assert.True(player.m_attached);
            Assert.Equal(animation, player.m_attachAnimation);
            Assert.True(player.m_zanim.m_bools[animation]);
            Assert.Equal(HideFlags.HideAndDontSave, player.m_attachPoint.parent.gameObject.hideFlags);
            Assert.Equal(new Vector3(3f, 0f, 4f), player.m_attachPoint.position);

            // A release detaches the player and clears the animator bool of the pose.
            player.SetReleaseRequested(true);
            Host.Step();
            Assert.False(player.m_attached);
            Assert.False(player.m_zanim.m_bools[animation]);
        }

        [Fact]
        public void AnotherSessionsDownedPlayerGetsTheAnimatorBoolUntilRevived()
        {
            using Host host = new Host();
            Player remote = GameScene.CreatePlayer("Remote", Vector3.zero);
            ZDO zdo = remote.m_nview.GetZDO();
            zdo.SetOwner(42L);
            // The Downed flag is written straight to the ZDO of a player owned by session 42; the
            // next step sets the sit bool for it but does not attach it, since only the owner's
            // Downed player is posed.
            zdo.Set("brs_downed".GetStableHashCode(), true);
            Host.Step();
            Assert.True(remote.m_zanim.m_bools["emote_sit"]);
            Assert.False(remote.m_attached);

            // Clearing the flag clears the bool again on the next step.
            zdo.Set("brs_downed".GetStableHashCode(), false);
            Host.Step();
            Assert.False(remote.m_zanim.m_bools["emote_sit"]);
        }
    }
}
