/*
 * Test fixture: each Harness gets its own temporary instance folder and can seed the config XML
 * and history JSON there. It then loads the plugin through TorchServer.LoadPlugin and starts a
 * session. Helpers add rules, players and grids to the live config and world, and Hit deals 10
 * damage through the registered handlers. Griefable first ticks UpdateTicks times, so the manager
 * has run before the hit. Tests run one at a time, since MyAPIGateway and the plugin's Instance
 * are static.
 */
using System;
using System.IO;
using System.Linq;
using Sandbox.ModAPI;
using Torch.Server;
using VRage.Game.ModAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnauthorizedFunSuppressionField.Tests {
    // An instance folder, the plugin loaded on it by the stand-in server, and a running session.
    public sealed class Harness : IDisposable {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ufsf-" + Guid.NewGuid().ToString("N"));
        public readonly TorchServer Server;
        public readonly UnauthorizedFunSuppressionFieldPlugin Plugin;
        public readonly World World;

        /// <summary>
        /// Seed files are written before the plugin loads so its Init reads them. The session
        /// starts afterwards so the Loaded handler attaches the hooks.
        /// </summary>
        public Harness(string config_xml = null, string history_json = null) {
            Server = new TorchServer(Folder);
            if (config_xml != null)
                File.WriteAllText(ConfigPath, config_xml);
            if (history_json != null) {
                Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath));
                File.WriteAllText(HistoryPath, history_json);
            }
            Plugin = StartPlugin(Server);
            World = Server.Start();
        }

        public string ConfigPath => Path.Combine(Folder, "UnauthorizedFunSuppressionField.cfg");
        public string HistoryPath => Path.Combine(Folder, "UnauthorizedFunSuppressionField", "UFSFLoginRecords.json");
        public UnauthorizedFunSuppressionFieldConfig Config => Plugin.Config;

        public static UnauthorizedFunSuppressionFieldPlugin StartPlugin(TorchServer server) {
            return (UnauthorizedFunSuppressionFieldPlugin)server.LoadPlugin(AppDomain.CurrentDomain.BaseDirectory);
        }

        public GriefRuleEntry AddRule(GriefAuthorizationKind kind, double join = 0, double leave = 500, double proximity = 0) {
            Config.AddRule(kind);
            GriefRuleEntry entry = Config.Rules.Last();
            if (entry.Rule is IHasOnlineConfig online)
                online.OnlineRules = new OnlineRuleConfig(join, leave, proximity);
            return entry;
        }

        // A player the game knows; one that joins is recorded by the plugin.
        public Player AddPlayer(long identity_id, bool join = true) {
            // Steam ids are 1000 plus the identity id, so identity 2 gets 1002.
            var player = new Player { IdentityId = identity_id, SteamUserId = 1000 + (ulong)identity_id };
            World.Identities.Add(player);
            if (join)
                Server.Join(player);
            return player;
        }

        public PlayerActivityRecord Record(Player player) {
            return Plugin.GetAllPlayerActivity().Records[player.SteamUserId];
        }

        public Grid AddGrid(params long[] owners) {
            var grid = new Grid { BigOwners = owners.ToList(), SmallOwners = owners.ToList() };
            World.Grids.Add(grid);
            return grid;
        }

        public float Hit(object target) {
            return World.Damage(target, new MyDamageInformation(true, 10f)).Amount;
        }

        public bool Griefable(Grid grid) {
            // From any count below UpdateTicks, this many ticks cross the threshold at least once.
            Server.Tick(Config.UpdateTicks);
            return Hit(grid) > 0;
        }

        public void Dispose() {
            // A test may have stopped the session already; Stop sets Session to null.
            if (MyAPIGateway.Session != null)
                Server.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
