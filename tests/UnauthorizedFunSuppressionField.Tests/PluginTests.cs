/*
 * Drives the plugin through TorchServer and checks its outward behaviour. This covers the files
 * written on an empty folder, when the damage hook is active, how targets are mapped to grids,
 * activity records across a restart, update timing and rule changes, grid-kind limits and bad
 * history files. A hit of 10 that comes back as 0 means the grid was judged protected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Torch.Server;
using VRage.Game;
using VRage.Game.ModAPI;
using VRageMath;
using Xunit;

namespace UnauthorizedFunSuppressionField.Tests {
    public class PluginTests {
        [Fact]
        public void StartOnEmptyFolderWritesDefaultConfigAndEmptyHistory() {
            using var h = new Harness();
            Assert.Empty(h.Config.Rules);
            // The first start writes the default config, UpdateTicks 100 included, and an empty
            // JSON object as the history.
            Assert.Contains("<UpdateTicks>100</UpdateTicks>", File.ReadAllText(h.ConfigPath));
            Assert.Equal("{}", File.ReadAllText(h.HistoryPath));
        }

        [Fact]
        public void ProtectionHoldsOnlyWhileTheSessionRuns() {
            using var h = new Harness();
            h.AddRule(GriefAuthorizationKind.ByGridOwnerOnline);
            Grid grid = h.AddGrid(h.AddPlayer(1, join: false).IdentityId);
            Assert.False(h.Griefable(grid));
            // A blocked hit is expected to come back with zero amount and the deformation flag
            // cleared.
            MyDamageInformation info = h.World.Damage(grid, new MyDamageInformation(true, 10f));
            Assert.Equal(0f, info.Amount);
            Assert.False(info.IsDeformation);
            // Stop raises Unloading, whose handler removes the damage hook, so the full 10 gets
            // through afterwards.
            h.Server.Stop();
            Assert.Equal(10f, h.Hit(grid));
        }

        [Fact]
        public void DamageIsJudgedByTheGridOfItsTarget() {
            using var h = new Harness();
            h.AddRule(GriefAuthorizationKind.ByGridOwnerOnline);
            Grid griefable = h.AddGrid(h.AddPlayer(1).IdentityId);
            Grid protected_grid = h.AddGrid(h.AddPlayer(2, join: false).IdentityId);
            h.Server.Tick(h.Config.UpdateTicks);
            Assert.Equal(0f, h.Hit(protected_grid));
            // Blocks are judged by their CubeGrid, so both block types on the protected grid are
            // expected to take nothing.
            Assert.Equal(0f, h.Hit(new SlimBlock { CubeGrid = protected_grid }));
            Assert.Equal(0f, h.Hit(new CubeBlock { CubeGrid = protected_grid }));
            Assert.Equal(10f, h.Hit(new SlimBlock { CubeGrid = griefable }));
            Assert.Equal(10f, h.Hit(h.AddGrid(2))); // not evaluated yet
            Assert.Equal(10f, h.Hit("a character"));
        }

        [Fact]
        public void JoinsAndLeavesAreRecordedAndReadBackAtTheNextStart() {
            using var h = new Harness();
            Player player = h.AddPlayer(1);
            PlayerActivityRecord joined = h.Record(player);
            Assert.True(DateTimeOffset.UtcNow - joined.LastLogin < TimeSpan.FromMinutes(1));
            Assert.Null(joined.LastLogout);
            player.Position = new Vector3D(1, 2, 3);
            h.Server.Leave(player);
            h.Server.Stop();
            // A new server and plugin on the same folder read the history saved by the join, the
            // leave and Stop; Z 3 comes from the position set before Leave.
            PlayerActivityRecord read = Harness.StartPlugin(new TorchServer(h.Folder))
                .GetAllPlayerActivity().Records[player.SteamUserId];
            Assert.Equal(joined.LastLogin, read.LastLogin);
            Assert.True(read.LastLogout >= read.LastLogin);
            Assert.Equal(3, read.LastLocation.Value.Z);
            h.Server.Start();
            h.Server.Join(player);
            Assert.Null(h.Record(player).LastLogout);
        }

        [Fact]
        public void UpdateRunsEveryUpdateTicksWithTheConfigsCurrentRules() {
            using var h = new Harness();
            h.Config.UpdateTicks = 5;
            h.AddRule(GriefAuthorizationKind.ByGridOwnerOnline);
            long owner = h.AddPlayer(1, join: false).IdentityId;
            Grid grid = h.AddGrid(owner);
            Grid no_physics = h.AddGrid(owner);
            no_physics.Physics = null;
            Grid far_away = h.AddGrid(owner);
            far_away.GridPresenceTier = MyUpdateTiersGridPresence.Tier1;
            // Ticks 1 to 4 stay below UpdateTicks 5, so nothing has been evaluated; the fifth tick
            // runs the manager.
            h.Server.Tick(4);
            Assert.Equal(10f, h.Hit(grid));
            h.Server.Tick();
            Assert.Equal(0f, h.Hit(grid));
            // Grids without Physics or outside the Normal presence tier are expected to stay
            // unprotected after the update.
            Assert.Equal(10f, h.Hit(no_physics));
            Assert.Equal(10f, h.Hit(far_away));
            GriefRuleEntry added = h.AddRule(GriefAuthorizationKind.Always);
            // With an offline owner, ByGridOwnerOnline alone protects the grid, but the added
            // Always rule is enough to make it griefable.
            Assert.True(h.Griefable(grid));
            added.Kind = GriefAuthorizationKind.GridOwnerInactive;
            // Changing Kind in place takes effect at the next update. The owner never joined, so
            // the inactivity rule keeps the grid protected.
            Assert.False(h.Griefable(grid));
        }

        [Fact]
        public void RuleAppliesOnlyToItsGridKinds() {
            using var h = new Harness();
            GriefRuleEntry entry = h.AddRule(GriefAuthorizationKind.ByGridOwnerOnline);
            long owner = h.AddPlayer(1, join: false).IdentityId;
            var moving = new Vector3D(5, 0, 0);
            var grids = new Dictionary<ProtectedGridKind, Grid> {
                [ProtectedGridKind.Static] = h.AddGrid(owner),
                [ProtectedGridKind.LargeMoving] = h.AddGrid(owner),
                [ProtectedGridKind.LargeStationary] = h.AddGrid(owner),
                [ProtectedGridKind.SmallMoving] = h.AddGrid(owner),
                [ProtectedGridKind.SmallStationary] = h.AddGrid(owner),
            };
            // Each grid is set up to match one kind: static large, moving large, default large,
            // moving small, and static small.
            grids[ProtectedGridKind.Static].IsStatic = true;
            grids[ProtectedGridKind.LargeMoving].LinearVelocity = moving;
            grids[ProtectedGridKind.SmallMoving].LinearVelocity = moving;
            grids[ProtectedGridKind.SmallMoving].GridSizeEnum = MyCubeSize.Small;
            grids[ProtectedGridKind.SmallStationary].GridSizeEnum = MyCubeSize.Small;
            grids[ProtectedGridKind.SmallStationary].IsStatic = true;
            foreach (ProtectedGridKind kind in grids.Keys) {
                // The rule is limited to one kind at a time, so after each update only that kind's
                // grid should be protected.
                entry.ProtectedGridKinds = new ObservableCollection<ProtectedGridKindEntry> {
                    new ProtectedGridKindEntry(kind)
                };
                h.Server.Tick(h.Config.UpdateTicks);
                foreach (var pair in grids)
                    Assert.Equal(pair.Key == kind ? 0f : 10f, h.Hit(pair.Value));
            }
        }

        [Theory]
        [InlineData("  ")]
        [InlineData("{ not json")]
        public void EmptyOrBrokenHistoryFileLoadsAsNoRecords(string history_json) {
            using var h = new Harness(history_json: history_json);
            Assert.Empty(h.Plugin.GetAllPlayerActivity().Records);
        }
    }
}
