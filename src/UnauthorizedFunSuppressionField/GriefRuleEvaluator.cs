/*
 * Decides whether one grid may currently be damaged, by running the configured GriefRuleEntry list
 * against it. Each entry first checks the grid's classified kind and is skipped if that kind is
 * not covered; otherwise it dispatches on its rule kind. The first applicable rule that returns
 * true makes the grid griefable. If some rules apply but none pass, the grid is protected, and if
 * no rule applies it is griefable. The three online rules differ only in which owner ids they pass
 * to the shared online check, which compares those owners against the activity history and the
 * currently connected players.
 */
using Sandbox.ModAPI;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using VRage.Game;
using VRage.Game.ModAPI;
using VRageMath;
using NLog;

namespace UnauthorizedFunSuppressionField {
    public class GriefRuleEvaluator {
        private static readonly NLog.Logger Log =
            NLog.LogManager.GetCurrentClassLogger();
        public List<GriefRuleEntry> GriefRules { get; set; }
            = new List<GriefRuleEntry>();
        public GriefRuleEvaluator() { }
        public GriefRuleEvaluator(List<GriefRuleEntry> rules) {
            GriefRules = rules;
        }
        /// <summary>
        /// Builds a lookup of connected players by steam id; if two players share an id, the later
        /// one wins.
        /// </summary>
        private Dictionary<ulong, IMyPlayer> OnlinePlayers() {
            List<IMyPlayer> players = new List<IMyPlayer>();
            MyAPIGateway.Players.GetPlayers(players);
            var result = new Dictionary<ulong, IMyPlayer>();
            foreach (IMyPlayer p in players)
                result[p.SteamUserId] = p;
            return result;
        }
        /// <summary>
        /// A maximum distance of 0 turns the check off. Otherwise it measures from
        /// grid.GetPosition: with a limit of 1000 m, a grid 1200 m away fails.
        /// </summary>
        private bool _radiusCheck(Vector3D player_pos, IMyCubeGrid grid,
            double max_distance) {
            if (max_distance == 0)
                return true;
            Vector3D grid_pos = grid.GetPosition();
            double distance = (grid_pos - player_pos).Length();
            return distance <= max_distance;
        }
        private bool _evaluateOnlineRuleGriefability(
            OnlineRuleConfig rule,
            PlayerActivityHistory all_player_histories,
            IMyCubeGrid grid,
            List<long> owners
        ) {
            // Connected players and the current time are captured once and reused for every owner
            // in this call.
            Dictionary<ulong, IMyPlayer> online_players = OnlinePlayers();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The loop returns true as soon as any owner qualifies. An empty owner list, or owners
            // that never qualify, give false.
            foreach (var owner_id in owners) {
                // convert owner id to steam id
                ulong steam_id = MyAPIGateway.Players.TryGetSteamId(owner_id);
                // A zero steam id cannot be matched against history, so that owner is skipped.
                if (steam_id == 0)
                    continue;
                if (!all_player_histories.Records.TryGetValue(
                    steam_id,
                    out var history_record)
                ) {
                    Log.Warn(
                        $"Owner {owner_id} / Steam {steam_id} has no PlayerActivityRecord. Not enabling griefing."
                    );
                    continue;
                }
                if (online_players.TryGetValue(
                    steam_id,
                    out var player_info)
                ) {
                    // Player online - griefable once the join window has passed and the proximity check holds
                    TimeSpan elapsed_since_login = now - history_record.LastLogin;
                    // While the owner is inside the join window they do not qualify. For example,
                    // with a 30 s window and a login 20 s ago, this owner is skipped.
                    if (elapsed_since_login.TotalSeconds < rule.SecondsAfterJoinGriefAllowed)
                        continue;
                    if (_radiusCheck(
                        player_info.GetPosition(),
                        grid,
                        rule.RequiredProximityMeters
                    ))
                        return true;
                }
                else {
                    // An offline owner with no recorded logout cannot have their window measured,
                    // so they never qualify.
                    if (!history_record.LastLogout.HasValue) {
                        Log.Warn(
                            $"Owner {owner_id} / Steam {steam_id} is offline but has no logout record. Not enabling griefing."
                        );
                        continue;
                    }
                    // Player offline, we must check when they logged out
                    TimeSpan elapsed = now - history_record.LastLogout.Value;
                    // The window is inclusive. With a 500 s window, a logout exactly 500 s ago
                    // still qualifies, while one 600 s ago does not.
                    if (elapsed.TotalSeconds <= rule.SecondsAfterLeaveGriefAllowed) {
                        // They still qualify as owners
                        if (rule.RequiredProximityMeters == 0d)
                            // still inside the logout window and no proximity
                            // required, so the grid is griefable
                            return true;
                        // if we require proximity, but we don't have an offline player location
                        // how sad!
                        if (!history_record.LastLocation.HasValue) {
                            Log.Warn(
                                $"Player {steam_id} and Grid {grid.Name} met logout griefability window, but player last position was not registered."
                            );
                            continue;
                        }
                        // Let's check the proximity vs offline player location
                        if (_radiusCheck(
                            history_record.LastLocation.Value,
                            grid,
                            rule.RequiredProximityMeters
                        ))
                            return true;
                    }
                }
            }
            return false;
        }
        private bool _evaluateGridOwnerOnline(
            GridOwnerOnlineRule grief_rule,
            PlayerActivityHistory all_player_histories,
            IMyCubeGrid grid
        ) {
            // The grid-owner rule checks the grid's BigOwners list.
            return _evaluateOnlineRuleGriefability(
                grief_rule.OnlineRules,
                all_player_histories,
                grid,
                grid.BigOwners
            );
        }
        private bool _evaluateBlockOwnerOnline(
            BlockOwnerOnlineRule grief_rule,
            PlayerActivityHistory all_player_histories,
            IMyCubeGrid grid
        ) {
            // The block-owner rule checks SmallOwners instead.
            return _evaluateOnlineRuleGriefability(
                grief_rule.OnlineRules,
                all_player_histories,
                grid,
                grid.SmallOwners
            );
        }
        private bool _evaluateFactionMemberOnline(
            FactionMemberOnlineRule grief_rule,
            PlayerActivityHistory all_player_histories,
            IMyCubeGrid grid
        ) {
            // Collects every member of each big owner's faction. An owner without a faction adds
            // nobody, not even themselves. Owners who share a faction add its members more than
            // once, which only repeats those checks.
            List<long> all_owners = grid.BigOwners;
            List<long> faction_members = new();

            
            foreach(long owner in all_owners) {
                var faction = MyAPIGateway.Session.Factions.TryGetPlayerFaction(owner);
                if (faction != null) {
                    List<long> members = faction.Members.Keys.ToList();
                    faction_members.AddList(members);
                }
            }
            return _evaluateOnlineRuleGriefability(
                grief_rule.OnlineRules,
                all_player_histories,
                grid,
                faction_members
            );
        }
        private bool _evaluateGridOwnerInactiveRule(
            GridOwnerInactiveRule grief_rule,
            PlayerActivityHistory all_player_histories,
            IMyCubeGrid grid
        ) {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            List<long> owners = grid.BigOwners;
            foreach (var owner_id in owners) {
                ulong steam_id = MyAPIGateway.Players.TryGetSteamId(owner_id);
                // A missing record, including the one looked up for a zero steam id, leaves
                // ownerHistory null, and that owner is skipped.
                all_player_histories.Records.TryGetValue(steam_id, out var ownerHistory);
                if (ownerHistory == null)
                    continue;
                if (ownerHistory.LastLogout == null)
                    continue;
                double days_elapsed_inactive = (
                    now - ownerHistory.LastLogout.Value
                ).TotalDays;
                // With a 30-day limit, an owner who logged out 31.5 days ago makes the grid
                // griefable, while one gone 29 days does not.
                if (days_elapsed_inactive >= grief_rule.GriefableInactivityDays)
                    return true;
            }
            return false;
        }

        private ProtectedGridKind _getProtectedGridKind(IMyCubeGrid grid) {
            var size = grid.GridSizeEnum;
            // A speed of at most 0.01 counts as stationary.
            bool isStationary = grid.LinearVelocity.Length() <= 0.01;
            bool isStatic = grid.IsStatic;

            // Large static grids are classed as Static whatever their velocity. Small grids are
            // never classed as Static, even when they are static.
            return size switch {
                MyCubeSize.Large => isStatic
                    ? ProtectedGridKind.Static
                    : (isStationary
                        ? ProtectedGridKind.LargeStationary
                        : ProtectedGridKind.LargeMoving),
                MyCubeSize.Small => isStationary
                    ? ProtectedGridKind.SmallStationary
                    : ProtectedGridKind.SmallMoving,
                _ => throw new ArgumentOutOfRangeException("gridSize", size, null)
            };
        }
        private bool? _evaluateGriefRule(
            GriefRuleEntry grief_rule,
            PlayerActivityHistory all_player_histories,
            IMyCubeGrid grid
        ) {
            // A null result means this entry does not cover the grid's kind, and the caller
            // ignores it.
            ProtectedGridKind protectedGridKind = _getProtectedGridKind(grid);
            if (!grief_rule.AppliesToGridKind(protectedGridKind))
                return null;
            // Each cast is valid because every rule subclass reports a fixed Kind, so the kind
            // identifies the concrete class.
            return grief_rule.Rule.Kind switch {
                GriefAuthorizationKind.ByGridOwnerOnline => _evaluateGridOwnerOnline(
                    (GridOwnerOnlineRule)grief_rule.Rule,
                    all_player_histories,
                    grid
                ),
                GriefAuthorizationKind.ByBlockOwnerOnline => _evaluateBlockOwnerOnline(
                    (BlockOwnerOnlineRule)grief_rule.Rule,
                    all_player_histories,    
                    grid
                    ),
                GriefAuthorizationKind.ByFactionMemberOnline => _evaluateFactionMemberOnline(
                    (FactionMemberOnlineRule)grief_rule.Rule,
                    all_player_histories,    
                    grid
                ),
                GriefAuthorizationKind.GridOwnerInactive => _evaluateGridOwnerInactiveRule(
                    (GridOwnerInactiveRule)grief_rule.Rule,
                    all_player_histories,
                    grid
                ),
                GriefAuthorizationKind.Always => true,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(grief_rule.Rule.Kind),
                    grief_rule.Rule.Kind,
                    null
                    )
            };
        }
        /// <summary>
        /// Example: entry A covers the grid and returns false, and entry B does not cover it. Then
        /// one rule was processed and none passed, so the result is false (protected). An empty
        /// rule list returns true.
        /// </summary>
        public bool CanBeGriefed(PlayerActivityHistory all_player_histories, IMyCubeGrid grid) {
            bool processed_at_least_one_rule = false;
            foreach (var grief_rule in GriefRules) {
                bool? result = _evaluateGriefRule(grief_rule, all_player_histories, grid);
                if (!result.HasValue)
                    continue; // the grid doesn't qualify for this rule
                processed_at_least_one_rule = true;
                if (result.Value)
                    return true;
            }
            return !processed_at_least_one_rule; // no applicable rules
        }

    }
}
