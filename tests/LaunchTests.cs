/*
 * Loads the plugin once through Host and checks that every configuration entry starts at its
 * default and that the lock entry is the one handed to the config sync. While the plugin lives, a
 * kill only downs the player. Once the plugin object is destroyed, the same kill ends in a real
 * death that leaves exactly one tombstone.
 */
using System.Linq;
using BraleNo;
using UnityEngine;
using Xunit;

namespace RalmeRa.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void LoadingBindsDefaultsRegistersTheLockAndPatchesUntilThePluginIsDestroyed()
        {
            using Host host = new Host();
            Assert.True(BRSConfig.LockConfiguration.Value);
            Assert.False(BRSConfig.DebugLogging.Value);
            Assert.Equal(120f, BRSConfig.DownedSeconds.Value);
            Assert.True(BRSConfig.AutoReleaseWhenTimerEnds.Value);
            Assert.Equal(10f, BRSConfig.ResurrectionCooldownMinutes.Value);
            Assert.Equal(0.25f, BRSConfig.ReviveHealthPercent.Value);
            Assert.Equal(3f, BRSConfig.ReviveDistance.Value);
            Assert.Equal("Sit", BRSConfig.DownedPresentationMode.Value);
            Assert.True(BRSConfig.AllowSelfPotionRevive.Value);
            Assert.True(BRSConfig.RequireItemForSelfRevive.Value);
            Assert.True(BRSConfig.AllowFriendRevive.Value);
            Assert.True(BRSConfig.RequirePotionForFriendRevive.Value);
            Assert.False(BRSConfig.EnableTimedFriendRevive.Value);
            Assert.Equal(4f, BRSConfig.FriendReviveHoldSeconds.Value);
            Assert.Equal("MeadHealthMinor", BRSConfig.ResurrectionPotionPrefabName.Value);
            Assert.Equal(1, BRSConfig.ResurrectionItemAmount.Value);
            // Reference equality, not a value match: the sync object must hold the very entry
            // bound in BRSConfig.
            Assert.Same(BRSConfig.LockConfiguration, Launch.configSync.LockingConfigEntry);

            Player player = host.Local();
            Host.Kill(player);
            Assert.True(player.IsDowned());
            Assert.False(player.IsDead());

            // With the plugin gone its patches no longer apply, so this second kill takes the
            // game's own death path.
            Object.Destroy(host.Plugin);
            Host.Kill(player);
            Assert.True(player.IsDead());
            Assert.Single(Resources.FindObjectsOfTypeAll<TombStone>());
        }
    }
}
