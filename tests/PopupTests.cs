/*
 * Drives the downed popup through Host, which loads the plugin and steps frames. The popup is
 * located as the clone named BRS_DownedUnifiedPopup, and its panel's texts and buttons are read
 * directly. Each test downs a local player and steps so the popup refreshes. It then changes
 * config, menu, input or chat state and asserts what the popup shows and what its buttons do.
 * Further tests cover the fallback window drawn through GUI when the popup's parent is gone, what
 * self revive costs and grants, the cooldown status effect, and how the popup's audio sources are
 * routed.
 */
using System;
using System.Linq;
using BraleNo;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace RalmeRa.Tests
{
    public class PopupTests
    {
        private static Transform Clone()
        {
            // FindObjectsOfTypeAll also returns inactive objects, which the asserts on the hidden
            // clone rely on.
            return Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == "BRS_DownedUnifiedPopup");
        }

        private static Transform Panel()
        {
            // The path is relative to the clone, with the panel sitting under the blocking
            // background.
            return Clone().Find("PopupBlockingBackground/Popup");
        }

        private static string Text(string path)
        {
            return Panel().Find(path).GetComponent<TMP_Text>().text;
        }

        private static Button PopupButton(string name)
        {
            return Panel().Find(name).GetComponent<Button>();
        }

        /// <summary>A Hud, a camera and the local player, Downed, with the popup refreshed.</summary>
        private static Player DownedWithPopup(Host host, int meads)
        {
            // The Hud gives the popup a parent to be cloned under, and the GameCamera is what the
            // shown popup disables.
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("Camera").AddComponent<GameCamera>();
            Player player = host.Local(meads);
            Host.Kill(player);
            // Two steps let the downed state reach the popup before the caller reads its texts.
            Host.Step(2);
            return player;
        }

        [Fact]
        public void TheDownedPopupShowsTheStateAndReleasesTheSoul()
        {
            using Host host = new Host();
            // Creating the Hud alone builds the clone, hidden and parented under an object named
            // UnifiedPopup, before anyone is downed.
            new GameObject("Hud").AddComponent<Hud>();
            Assert.False(Clone().gameObject.activeSelf);
            Assert.Equal("UnifiedPopup", Clone().parent.name);

            Player player = DownedWithPopup(host, 1);
            Assert.True(Clone().gameObject.activeInHierarchy && Panel().gameObject.activeInHierarchy);
            Assert.Equal("$tag_brs_popup_header_bal", Text("HeaderText"));
            // With one mead and the default 120 seconds, the body joins the wait line, the release
            // countdown and the item cost with blank lines, using the item's display name rather
            // than its prefab name.
            Assert.Equal("$tag_brs_popup_wait_for_revive_bal\n\n$tag_brs_release_in_bal 120s\n\n"
                + "$tag_brs_popup_self_revive_use_item_bal 1x Minor healing mead $tag_brs_popup_self_revive_suffix_bal", Text("BodyText"));
            Assert.Equal("$tag_brs_button_resurrect_self_bal", Text("ButtonRight/Text"));
            Assert.Equal("$tag_brs_button_release_soul_bal", Text("ButtonLeft/Text"));
            Assert.True(PopupButton("ButtonRight").gameObject.activeSelf && PopupButton("ButtonRight").interactable);
            Assert.False(PopupButton("ButtonCenter").gameObject.activeSelf);
            Assert.False(Panel().Find("InputField").gameObject.activeSelf);
            // While shown, the popup frees the mouse and disables the game camera; both are given
            // back once the soul is released below.
            Assert.True(ZInput.IsMouseActive());
            Assert.False(GameCamera.instance.enabled);

            // Invoking onClick bypasses the EventSystem, so only the listener wired to the left
            // button is exercised.
            PopupButton("ButtonLeft").onClick.Invoke();
            Host.Step(2);
            Assert.True(player.IsDead());
            Assert.False(Clone().gameObject.activeSelf);
            Assert.False(ZInput.IsMouseActive());
            Assert.True(GameCamera.instance.enabled);
        }

        [Fact]
        public void ThePopupBodyAndButtonFollowTheSelfReviveRules()
        {
            using Host host = new Host();
            // With no meads and the item required, the body names the missing prefab and the right
            // button stays visible but not interactable; a click anyway leaves the player downed.
            Player player = DownedWithPopup(host, 0);
            Assert.EndsWith("\n\n$tag_brs_need_item_bal MeadHealthMinor $tag_brs_in_your_inventory_bal", Text("BodyText"));
            Assert.False(PopupButton("ButtonRight").interactable);
            PopupButton("ButtonRight").onClick.Invoke();
            Assert.True(player.IsDowned());

            // Config is read on each refresh, so one step is enough for the body to switch to the
            // free-revive line.
            BRSConfig.RequireItemForSelfRevive.Value = false;
            Host.Step();
            Assert.EndsWith("\n\n$tag_brs_popup_self_revive_free_bal", Text("BodyText"));

            // A revive stamped now leaves the whole default 10 minutes, shown as 10.0, and the
            // cooldown blocks the click even though no item is needed any more.
            player.SetLastPotionReviveTicks(DateTime.UtcNow.Ticks);
            Host.Step();
            Assert.EndsWith("\n\n$tag_brs_reason_soul_unstable_bal 10.0 $tag_brs_reason_cooldown_left_bal", Text("BodyText"));
            PopupButton("ButtonRight").onClick.Invoke();
            Assert.True(player.IsDowned());

            // Turning self revive off hides the right button instead of only disabling it.
            BRSConfig.AllowSelfPotionRevive.Value = false;
            Host.Step();
            Assert.EndsWith("\n\n$tag_brs_reason_self_revive_disabled_bal", Text("BodyText"));
            Assert.False(PopupButton("ButtonRight").gameObject.activeSelf);
        }

        [Fact]
        public void ThePopupGivesWayToTheMenuEscapeAndChat()
        {
            using Host host = new Host();
            // The EventSystem lets the chat check below see which object is selected.
            EventSystem events = new GameObject("EventSystem").AddComponent<EventSystem>();
            Player player = DownedWithPopup(host, 1);

            // With the pause menu open and time stopped, the popup hides and returns the mouse;
            // both are reset before the next case.
            Menu.m_visible = true;
            Time.timeScale = 0f;
            Host.Step();
            Assert.False(Clone().gameObject.activeSelf);
            Assert.False(ZInput.IsMouseActive());
            Menu.m_visible = false;
            Time.timeScale = 1f;

            // While Escape is held, the release click does nothing and the player stays downed.
            Input.SetKey(KeyCode.Escape, true);
            Host.Step();
            PopupButton("ButtonLeft").onClick.Invoke();
            Host.Step();
            Assert.True(player.IsDowned());
            Input.SetKey(KeyCode.Escape, false);
            Host.Step();

            // With chat focused, a refresh must leave the chat input selected, and the release
            // button still works afterwards.
            GameObject chatInput = new GameObject("ChatInput");
            events.SetSelectedGameObject(chatInput);
            new GameObject("Chat").AddComponent<Chat>().m_hasFocus = true;
            Host.Step();
            Assert.Same(chatInput, events.currentSelectedGameObject);

            PopupButton("ButtonLeft").onClick.Invoke();
            Host.Step();
            Assert.True(player.IsDead());
        }

        [Fact]
        public void TheFallbackWindowRebuildingAndUnbinding()
        {
            using Host host = new Host();
            Player player = DownedWithPopup(host, 1);

            // Destroying only the clone gets it rebuilt within twelve steps while its parent still
            // exists.
            UnityEngine.Object.Destroy(Clone().gameObject);
            Host.Step(12);
            Assert.NotNull(Clone());

            // With the parent destroyed there is nothing to rebuild into, so the fallback window
            // draws these four strings in order and still frees the mouse.
            UnityEngine.Object.Destroy(Clone().parent.gameObject);
            Host.Step(12);
            Assert.Equal(new[] { "Second Chance - Downed", "Recovery interface unavailable. You can still wait for assistance or release your soul.", "Try to resurrect", "Release soul" }, GUI.drawn);
            Assert.True(ZInput.IsMouseActive());

            // After a full press and release of Escape, the fallback release button only sets the
            // release request; the test clears it to reuse the player.
            Input.SetKey(KeyCode.Escape, true);
            Host.Step();
            Input.SetKey(KeyCode.Escape, false);
            Host.Step();
            GUI.Press("Release soul");
            Host.Step();
            Assert.True(player.ReleaseRequested());
            player.SetReleaseRequested(false);

            // Destroying the Hud hands mouse and camera back at once, and a press on the resurrect
            // entry still stands the player up.
            UnityEngine.Object.Destroy(Hud.instance);
            Assert.False(ZInput.IsMouseActive());
            Assert.True(GameCamera.instance.enabled);

            GUI.Press("Try to resurrect");
            Host.Step();
            Assert.False(player.IsDowned());
        }

        [Fact]
        public void SelfReviveStandsThePlayerUpAndStartsTheCooldown()
        {
            using Host host = new Host();
            // Two meads leave one after paying the default amount of one; the poison, burning and
            // spirit effects check that the revive clears them.
            Player player = DownedWithPopup(host, 2);
            SEMan seMan = player.GetSEMan();
            foreach (int effect in new[] { SEMan.s_statusEffectPoison, SEMan.s_statusEffectBurning, SEMan.s_statusEffectSpirit })
                seMan.AddStatusEffect(effect);

            PopupButton("ButtonRight").onClick.Invoke();
            Assert.False(player.IsDowned());
            // Health is the default fraction 0.25 of a maximum the asserts imply is 100, giving
            // 25.
            Assert.Equal(25f, player.GetHealth());
            Assert.Equal("$tag_brs_self_revived_bal", MessageHud.instance.m_lastMessage);
            Assert.Equal(1, player.GetInventory().GetAllItems()[0].m_stack);
            // Only the cooldown effect remains, lasting 10 minutes × 60 = 600 seconds.
            Assert.Equal(new[] { "RessurectCooldown_bal" }, seMan.m_statusEffects.Select(se => se.name));
            Assert.Equal(600f, seMan.m_statusEffects[0].m_ttl, 0);
            Assert.True(player.HasActivePotionReviveCooldown());

            // Right after the revive a 50 damage hit leaves health at 25, while after 31 steps a 5
            // damage hit lands in full, so the protection ends within those steps.
            player.Damage(new HitData { m_damage = 50f });
            Assert.Equal(25f, player.GetHealth());
            Host.Step(31);
            player.Damage(new HitData { m_damage = 5f });
            Assert.Equal(20f, player.GetHealth());
        }

        [Fact]
        public void TheItemSettingDecidesWhatSelfRevivePays()
        {
            // Entries split on semicolons and commas and are trimmed, and a duplicate differing
            // only in case is dropped, keeping the first spelling.
            Assert.Equal(new[] { "MeadHealthMinor", "X" }, ReadItems("MeadHealthMinor; meadhealthminor ,X"));

            // The string is passed to Host as config file text. Holding 1 mead and 3 stamina
            // meads, the player ends with one of each, so the whole cost of 2 came from the
            // stamina stack.
            using (Host host = new Host("[3 Items]\nResurrection Item Prefab = Missing, $ITEM_MEAD_HP_MINOR; MeadStaminaMinor\nResurrection Item Amount = 2\n"))
            {
                GameObject stamina = new GameObject("MeadStaminaMinor");
                stamina.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_mead_stamina_minor";
                Player player = host.Local(meads: 1);
                player.GetInventory().AddItem(stamina, 3);
                Host.Kill(player);
                player.GetComponent<BRSDownedBehaviour>().TrySelfReviveLocal();
                Assert.False(player.IsDowned());
                Assert.Equal(new[] { 1, 1 }, player.GetInventory().GetAllItems().Select(item => item.m_stack));
            }

            // An amount of 0 still takes the single mead, leaving the inventory empty.
            using (Host host = new Host("[3 Items]\nResurrection Item Amount = 0\n"))
            {
                Player player = host.Local(meads: 1);
                Host.Kill(player);
                player.GetComponent<BRSDownedBehaviour>().TrySelfReviveLocal();
                Assert.False(player.IsDowned());
                Assert.Empty(player.GetInventory().GetAllItems());
            }

            // An empty prefab setting still lets the revive go through.
            using (Host host = new Host("[3 Items]\nResurrection Item Prefab =\n"))
            {
                Player player = host.Local();
                Host.Kill(player);
                player.GetComponent<BRSDownedBehaviour>().TrySelfReviveLocal();
                Assert.False(player.IsDowned());
            }
        }

        /// <summary>
        /// Sets the raw string in its own short-lived Host and returns the parsed list BRSConfig
        /// builds from it.
        /// </summary>
        private static string[] ReadItems(string setting)
        {
            using Host host = new Host();
            BRSConfig.ResurrectionPotionPrefabName.Value = setting;
            return BRSConfig.ResurrectionItemPrefabs;
        }

        [Fact]
        public void TheCooldownEffectIsRegisteredWithObjectDB()
        {
            using Host host = new Host();
            // The ObjectDB that GameScene creates already holds RessurectCooldown_bal as an object
            // distinct from the game's SoftDeath effect.
            ObjectDB db = GameScene.CreateObjectDB();
            StatusEffect effect = db.m_StatusEffects.Single(se => se.name == "RessurectCooldown_bal");
            Assert.Equal("$tag_brs_ressurection_sickness_bal", effect.m_name);
            Assert.NotSame(db.m_StatusEffects.Single(se => se.name == "SoftDeath"), effect);
            // The display name comes from the default prefab's item in this database.
            Assert.Equal("Minor healing mead", BRSHudController.GetResurrectionItemDisplayName());

            // Copying from a second database, built inactive, must keep the cooldown effect and
            // make the display name follow the copied mead.
            GameObject source = new GameObject("OtherDB");
            source.SetActive(false);
            ObjectDB other = source.AddComponent<ObjectDB>();
            other.m_StatusEffects.Add(new StatusEffect { name = "SoftDeath" });
            GameObject mead = new GameObject("MeadHealthMinor");
            mead.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_other_mead";
            other.m_items.Add(mead);
            db.CopyOtherDB(other);
            Assert.Contains(db.m_StatusEffects, se => se.name == "RessurectCooldown_bal");
            Assert.Equal("$item_other_mead", BRSHudController.GetResurrectionItemDisplayName());
        }

        [Fact]
        public void TheCooldownEffectLastsWhatIsLeftAndRestarts()
        {
            using Host host = new Host();
            Player player = host.Local();
            // A revive 4 minutes ago against the default 10 minute cooldown leaves 6 minutes, so
            // the effect lasts 360 seconds.
            player.SetLastPotionReviveTicks(DateTime.UtcNow.AddMinutes(-4).Ticks);
            BRSStatusEffectManager.ApplyCooldownVisual(player);
            StatusEffect first = player.GetSEMan().m_statusEffects.Single();
            Assert.Equal(360f, first.m_ttl, 0);

            // Applying again replaces the effect with a new object, and with the cooldown at zero
            // its duration is 1 second.
            BRSConfig.ResurrectionCooldownMinutes.Value = 0f;
            BRSStatusEffectManager.ApplyCooldownVisual(player);
            StatusEffect second = player.GetSEMan().m_statusEffects.Single();
            Assert.NotSame(first, second);
            Assert.Equal(1f, second.m_ttl);
        }

        [Fact]
        public void ThePopupsSoundsFollowTheGamesMixerGroup()
        {
            using Host host = new Host();
            // The AudioMan's source supplies the game's mixer group, and the Hud built afterwards
            // must route all four popup sources to it.
            AudioMan audioMan = new GameObject("AudioMan").AddComponent<AudioMan>();
            UnityEngine.Audio.AudioMixerGroup game = audioMan.GetComponent<AudioSource>().outputAudioMixerGroup;
            new GameObject("Hud").AddComponent<Hud>();
            AudioSource[] sources = Clone().GetComponentsInChildren<AudioSource>(true);
            Assert.Equal(4, sources.Length);
            Assert.All(sources, source => Assert.Same(game, source.outputAudioMixerGroup));

            // A source that already has its own group is not moved onto the game's group by the
            // routing service.
            GameObject root = new GameObject("Other");
            AudioSource own = root.AddComponent<AudioSource>();
            own.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup();
            Brivovel.Shared.AudioRoutingService.Process(root);
            Assert.NotSame(game, own.outputAudioMixerGroup);
        }
    }
}
