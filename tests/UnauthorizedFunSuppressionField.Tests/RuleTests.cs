/*
 * Checks, kind by kind, when a rule lets damage through. The cases are: an owner online past the
 * join window and near the grid; an owner who left within the leave window near their last
 * position; online small owners; online faction members; long inactivity; and owners who cannot be
 * placed. Each Griefable call ticks the plugin and then hits, and timestamps are backdated by
 * editing the live records.
 */
using System;
using Torch.Server;
using VRage.Game;
using VRageMath;
using Xunit;

namespace UnauthorizedFunSuppressionField.Tests {
    public class RuleTests {
        [Fact]
        public void OwnerOnlineAfterTheJoinWindowAndNearTheGrid() {
            using var h = new Harness();
            GriefRuleEntry entry = h.AddRule(GriefAuthorizationKind.ByGridOwnerOnline, join: 30);
            Player owner = h.AddPlayer(1);
            Grid grid = h.AddGrid(1);
            // The owner joined moments ago, inside the 30-second join window, so the grid is still
            // protected.
            Assert.False(h.Griefable(grid));
            h.Record(owner).LastLogin = DateTimeOffset.UtcNow.AddSeconds(-60);
            Assert.True(h.Griefable(grid));
            ((IHasOnlineConfig)entry.Rule).OnlineRules.RequiredProximityMeters = 50;
            // With a 50 m requirement, an owner 1000 m from the grid at the origin keeps it
            // protected, and one 30 m away does not.
            owner.Position = new Vector3D(1000, 0, 0);
            Assert.False(h.Griefable(grid));
            owner.Position = new Vector3D(30, 0, 0);
            Assert.True(h.Griefable(grid));
            Player far_owner = h.AddPlayer(2);
            h.Record(far_owner).LastLogin = DateTimeOffset.UtcNow.AddSeconds(-60);
            far_owner.Position = new Vector3D(1000, 0, 0);
            Assert.True(h.Griefable(h.AddGrid(2, 1))); // a near owner listed after a far one
        }

        [Fact]
        public void OwnerJustLeftWithinTheLeaveWindowAndNearTheLastPosition() {
            using var h = new Harness();
            GriefRuleEntry entry = h.AddRule(GriefAuthorizationKind.ByGridOwnerOnline, leave: 500);
            Player owner = h.AddPlayer(1);
            h.Server.Leave(owner);
            Grid grid = h.AddGrid(1);
            Assert.True(h.Griefable(grid));
            PlayerActivityRecord record = h.Record(owner);
            // 600 seconds since logout exceeds the 500-second leave window.
            record.LastLogout = DateTimeOffset.UtcNow.AddSeconds(-600);
            Assert.False(h.Griefable(grid));
            record.LastLogout = DateTimeOffset.UtcNow;
            ((IHasOnlineConfig)entry.Rule).OnlineRules.RequiredProximityMeters = 50;
            // Distance is measured from the owner's last location, the origin recorded at Leave:
            // 1000 m is too far, and 30 m is within 50.
            grid.Position = new Vector3D(0, 1000, 0);
            Assert.False(h.Griefable(grid));
            grid.Position = new Vector3D(0, 30, 0);
            Assert.True(h.Griefable(grid));
            Player far_owner = h.AddPlayer(2);
            far_owner.Position = new Vector3D(5000, 0, 0);
            h.Server.Leave(far_owner);
            Assert.True(h.Griefable(h.AddGrid(2, 1))); // a near owner listed after a far one
            // Without a last location there is nothing to measure from, so the grid is expected to
            // be protected again.
            record.LastLocation = null;
            Assert.False(h.Griefable(grid));
        }

        [Fact]
        public void BlockOwnerOnlineCountsSmallOwners() {
            using var h = new Harness();
            GriefRuleEntry entry = h.AddRule(GriefAuthorizationKind.ByBlockOwnerOnline);
            h.AddPlayer(1, join: false);
            h.AddPlayer(2);
            Grid grid = h.AddGrid(1);
            // Player 2 is online but only a small owner; the block-owner kind counts them, and the
            // grid-owner kind is expected not to.
            grid.SmallOwners.Add(2);
            Assert.True(h.Griefable(grid));
            entry.Kind = GriefAuthorizationKind.ByGridOwnerOnline;
            Assert.False(h.Griefable(grid));
        }

        [Fact]
        public void FactionMemberOnlineCountsTheOwnersFaction() {
            using var h = new Harness();
            h.AddRule(GriefAuthorizationKind.ByFactionMemberOnline);
            h.AddPlayer(1, join: false);
            h.AddPlayer(2);
            var faction = new Faction();
            faction.Members[1] = new MyFactionMember();
            h.World.FactionList.Add(faction);
            Grid grid = h.AddGrid(1);
            Assert.False(h.Griefable(grid));
            // Owner 1 is offline; adding online player 2 to the owner's faction makes the grid
            // griefable.
            faction.Members[2] = new MyFactionMember();
            Assert.True(h.Griefable(grid));
        }

        [Fact]
        public void OwnerInactiveForTheSetDaysOrAlways() {
            using var h = new Harness();
            GriefRuleEntry entry = h.AddRule(GriefAuthorizationKind.GridOwnerInactive);
            ((GridOwnerInactiveRule)entry.Rule).GriefableInactivityDays = 30;
            Player owner = h.AddPlayer(1);
            Grid grid = h.AddGrid(1);
            Assert.False(h.Griefable(grid)); // online: no logout
            h.Server.Leave(owner);
            h.Record(owner).LastLogout = DateTimeOffset.UtcNow.AddDays(-10);
            Assert.False(h.Griefable(grid));
            // 40 days exceeds the 30-day limit, where 10 did not.
            h.Record(owner).LastLogout = DateTimeOffset.UtcNow.AddDays(-40);
            Assert.True(h.Griefable(grid));
            entry.Kind = GriefAuthorizationKind.Always;
            // Always makes even a grid with no owners griefable.
            Assert.True(h.Griefable(h.AddGrid()));
        }

        [Theory]
        [InlineData(GriefAuthorizationKind.ByGridOwnerOnline)]
        [InlineData(GriefAuthorizationKind.GridOwnerInactive)]
        public void OwnersThatCannotBePlacedKeepTheGridProtected(GriefAuthorizationKind kind) {
            using var h = new Harness();
            GriefRuleEntry entry = h.AddRule(kind);
            h.AddPlayer(1, join: false); // no history record
            Player crashed = h.AddPlayer(2);
            crashed.Online = false; // offline with no logout recorded
            Assert.False(h.Griefable(h.AddGrid(1)));
            // Player 2 has a record with a login but no logout, yet GetPlayers no longer lists
            // them since Online is false.
            Assert.False(h.Griefable(h.AddGrid(2)));
            Assert.False(h.Griefable(h.AddGrid(99))); // unknown identity
        }
    }
}
