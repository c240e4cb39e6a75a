using System;
using System.Linq;
using Torch;
using Xunit;

namespace UnauthorizedFunSuppressionField.Tests {
    public class ConfigTests {
        [Fact]
        public void RulesOfEveryKindSaveAndLoadWithTheirSettings() {
            using var h = new Harness();
            var saved = Persistent<UnauthorizedFunSuppressionFieldConfig>.Load(h.ConfigPath);
            foreach (GriefAuthorizationKind kind in Enum.GetValues(typeof(GriefAuthorizationKind)))
                saved.Data.AddRule(kind);
            ((FactionMemberOnlineRule)saved.Data.Rules[2].Rule).OnlineRules.RequiredProximityMeters = 75;
            ((GridOwnerInactiveRule)saved.Data.Rules[3].Rule).GriefableInactivityDays = 12;
            saved.Save();
            UnauthorizedFunSuppressionFieldConfig loaded = Harness.StartPlugin(h.Server).Config;
            Assert.Equal(saved.Data.Rules.Select(r => r.Rule.GetType()), loaded.Rules.Select(r => r.Rule.GetType()));
            Assert.Equal(75, ((FactionMemberOnlineRule)loaded.Rules[2].Rule).OnlineRules.RequiredProximityMeters);
            Assert.Equal(12, ((GridOwnerInactiveRule)loaded.Rules[3].Rule).GriefableInactivityDays);
        }
    }
}
