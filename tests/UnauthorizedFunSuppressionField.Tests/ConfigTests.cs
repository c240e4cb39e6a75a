/*
 * Checks that rules survive a save and reload through the XML config file. Also checks that a
 * config file written by hand is read at start and that its grid-kind limit is honoured. Reloading
 * is done by starting a second plugin on the same folder, whose Init reads the file.
 */
using System;
using System.Linq;
using Torch;
using Torch.Server;
using VRageMath;
using Xunit;

namespace UnauthorizedFunSuppressionField.Tests {
    public class ConfigTests {
        [Fact]
        public void RulesOfEveryKindSaveAndLoadWithTheirSettings() {
            using var h = new Harness();
            var saved = Persistent<UnauthorizedFunSuppressionFieldConfig>.Load(h.ConfigPath);
            // Enum.GetValues yields the kinds in declared order, and the file's default list
            // starts empty. So Rules[2] and Rules[3] are the faction and inactivity rules cast
            // below.
            foreach (GriefAuthorizationKind kind in Enum.GetValues(typeof(GriefAuthorizationKind)))
                saved.Data.AddRule(kind);
            ((FactionMemberOnlineRule)saved.Data.Rules[2].Rule).OnlineRules.RequiredProximityMeters = 75;
            ((GridOwnerInactiveRule)saved.Data.Rules[3].Rule).GriefableInactivityDays = 12;
            saved.Data.Rules[4].ProtectedGridKinds.RemoveAt(0);
            saved.Save();
            UnauthorizedFunSuppressionFieldConfig loaded = Harness.StartPlugin(h.Server).Config;
            Assert.Equal(saved.Data.Rules.Select(r => r.Rule.GetType()), loaded.Rules.Select(r => r.Rule.GetType()));
            Assert.Equal(75, ((FactionMemberOnlineRule)loaded.Rules[2].Rule).OnlineRules.RequiredProximityMeters);
            Assert.Equal(12, ((GridOwnerInactiveRule)loaded.Rules[3].Rule).GriefableInactivityDays);
            // Each rule's grid kinds are joined into one string, so both their order and content
            // must match.
            Assert.Equal(
                saved.Data.Rules.Select(r => string.Join(",", r.ProtectedGridKinds.Select(k => k.Kind))),
                loaded.Rules.Select(r => string.Join(",", r.ProtectedGridKinds.Select(k => k.Kind))));
        }

        [Fact]
        public void RuleLimitedToStaticGridsInTheConfigFileJudgesOnlyStaticGrids() {
            using var h = new Harness(
                "<UnauthorizedFunSuppressionFieldConfig><Rules><GriefRuleEntry><ProtectedGridKinds>"
                + "<ProtectedGridKindEntry><Kind>Static</Kind></ProtectedGridKindEntry>"
                + "</ProtectedGridKinds></GriefRuleEntry></Rules></UnauthorizedFunSuppressionFieldConfig>");
            Assert.Single(h.Config.Rules[0].ProtectedGridKinds);
            Grid station = h.AddGrid(1);
            station.IsStatic = true;
            Grid ship = h.AddGrid(1);
            // Moving and not static, the ship falls outside a Static-only rule. Griefable has
            // already ticked, so the ship is evaluated and keeps the full 10.
            ship.LinearVelocity = new Vector3D(5, 0, 0);
            Assert.False(h.Griefable(station));
            Assert.Equal(10f, h.Hit(ship));
        }
    }
}
