/*
 * Connects Torch to the grief protection. It loads the config and the player activity history from
 * the instance folder, and builds a GriefProtectionManager from the config's rules. When a session
 * reaches Loaded, it subscribes to joins and leaves and attaches the damage hook. On Unloading, it
 * removes the hook and saves the history. Join and leave records are saved at once, and every
 * UpdateTicks-th Update refreshes the rules and runs the manager.
 */
using NLog;
using Sandbox.ModAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Session;
using VRage.Game.ModAPI;

namespace UnauthorizedFunSuppressionField {
    public class UnauthorizedFunSuppressionFieldPlugin : TorchPluginBase {
        private static readonly NLog.Logger Log =
            NLog.LogManager.GetCurrentClassLogger();
        public static UnauthorizedFunSuppressionFieldPlugin Instance { get; private set; }
        private Persistent<UnauthorizedFunSuppressionFieldConfig> _config;
        private PlayerActivityHistory _playerActivity;
        private GriefProtectionManager _griefProtectionManager;
        private int _ticksSinceUpdate;

        public UnauthorizedFunSuppressionFieldConfig Config => _config.Data;

        public override void Init(ITorchBase torch) {
            base.Init(torch);
            Instance = this;
            _config = Persistent<UnauthorizedFunSuppressionFieldConfig>.Load(
                Path.Combine(StoragePath, "UnauthorizedFunSuppressionField.cfg")
            );
            _playerActivity = new PlayerActivityHistory(
                Path.Combine(StoragePath, "UnauthorizedFunSuppressionField")
            );
            // The evaluator gets a copy of the rules list, so rules added to the config later
            // reach it only through the reassignment in Update.
            _griefProtectionManager = new GriefProtectionManager(
                new GriefRuleEvaluator(Config.Rules.ToList())
            );
            torch.Managers.GetManager<ITorchSessionManager>().SessionStateChanged += OnSessionStateChanged;
            Log.Info($"Initialised with {Config.Rules.Count} grief rule(s).");
        }

        private void OnSessionStateChanged(ITorchSession session, TorchSessionState state) {
            if (state == TorchSessionState.Loaded) {
                var multiplayer = session.Managers.GetManager<IMultiplayerManagerBase>();
                multiplayer.PlayerJoined += OnPlayerJoined;
                multiplayer.PlayerLeft += OnPlayerLeft;
                _griefProtectionManager.AttachDamageHook();
            }
            else if (state == TorchSessionState.Unloading) {
                _griefProtectionManager.RemoveDamageHook();
                _playerActivity.Save();
            }
        }

        private void OnPlayerJoined(IPlayer player) {
            // a fresh record: logged in now, and no logout while online
            _playerActivity.Records[player.SteamId] = new PlayerActivityRecord(player.SteamId);
            _playerActivity.Save();
        }

        private void OnPlayerLeft(IPlayer player) {
            List<IMyPlayer> players = new List<IMyPlayer>();
            MyAPIGateway.Players.GetPlayers(players);
            // If the game no longer lists the player, leaving is null and LastLocation is stored
            // as null.
            IMyPlayer leaving = players.Find(p => p.SteamUserId == player.SteamId);
            if (!_playerActivity.Records.TryGetValue(player.SteamId, out var record))
                _playerActivity.Records[player.SteamId] = record = new PlayerActivityRecord(player.SteamId);
            record.LastLogout = DateTimeOffset.UtcNow;
            record.LastLocation = leaving?.GetPosition();
            _playerActivity.Save();
        }

        public override void Update() {
            // With UpdateTicks 100, calls 1 to 99 return here and call 100 resets the counter and
            // runs; a value of 1 or less runs on every call.
            if (++_ticksSinceUpdate < Config.UpdateTicks)
                return;
            _ticksSinceUpdate = 0;
            _griefProtectionManager.RuleEvaluator.GriefRules = Config.Rules.ToList();
            _griefProtectionManager.Update();
        }

        public PlayerActivityHistory GetAllPlayerActivity() {
            return _playerActivity;
        }
    }
}
