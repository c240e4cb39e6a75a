/*
 * Blocks damage to grids that the configured rules mark as protected, using a per-grid verdict
 * snapshot rebuilt on demand. AttachDamageHook registers BeforeDamageApplied with the session
 * damage system and turns the hook on. RemoveDamageHook only turns it off, so the handler stays
 * registered and returns early. Update asks RuleEvaluator about every eligible grid, builds a new
 * SessionGriefState and swaps it in under _stateLock, the same lock the damage handler reads
 * through. A grid with no entry in the snapshot is treated as griefable.
 */
using NLog;
using Sandbox.ModAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRageMath;

namespace UnauthorizedFunSuppressionField {
    public sealed class GriefProtectionManager {
        private static readonly NLog.Logger Log =
            NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set once the handler has been registered, because no code removes it from the damage
        /// system; re-attaching must not register a second handler.
        /// </summary>
        private bool _damageHookRegistered = false;
        /// <summary>
        /// Checked on every damage event and toggled by attach and remove, giving an on/off switch
        /// without re-registering.
        /// </summary>
        private bool _damageHookEnabled = false;
        public GriefRuleEvaluator RuleEvaluator { get; set; }
        private readonly object _stateLock = new object();
        private SessionGriefState _sessionGriefState = new SessionGriefState();

        public GriefProtectionManager(GriefRuleEvaluator ruleEvaluator) {
            RuleEvaluator = ruleEvaluator;
        }
        public void AttachDamageHook() {
            if (MyAPIGateway.Session == null) {
                Log.Warn("Could not attach damage hook because MyAPIGateway.Session is null.");
                return;
            }
            // Registration happens only on the first attach; later calls just set the enabled flag
            // again.
            if (!_damageHookRegistered) {
                MyAPIGateway.Session.DamageSystem.RegisterBeforeDamageHandler(
                    0,
                    BeforeDamageApplied
                );
                _damageHookRegistered = true;
                Log.Info("Damage hook has been registered.");
            }
            _damageHookEnabled = true;
            Log.Info("Damage hook has been enabled.");
        }

        public void RemoveDamageHook() {
            // The handler stays registered with the damage system; with this flag false it returns
            // before looking at the target.
            _damageHookEnabled = false;
            Log.Info("Damage hook has been disabled.");
        }

        /// <summary>
        /// Protection works by editing the damage info in place: zeroing Amount and clearing
        /// IsDeformation cancels the hit for a grid whose verdict is false, and any other hit
        /// passes through unchanged.
        /// </summary>
        public void BeforeDamageApplied(object target, ref MyDamageInformation info) {
            if (!_damageHookEnabled)
                return;
            // Damage to anything that does not resolve to a grid is never touched.
            IMyCubeGrid damaged_grid = GetDamagedGrid(target);
            if (damaged_grid == null)
                return;
            // Reads only the snapshot from the last Update, so a verdict can lag by up to one
            // update interval.
            bool can_be_griefed = CanBeGriefed(damaged_grid.EntityId);
            if (!can_be_griefed) {
                info.Amount = 0f;
                info.IsDeformation = false;
            }
        }

        /// <summary>
        /// Slim blocks and full blocks are mapped to the grid that holds them, and a grid maps to
        /// itself. Any other target yields null.
        /// </summary>
        private static IMyCubeGrid GetDamagedGrid(object target) {
            switch (target) {
                case IMySlimBlock block:
                    return block.CubeGrid;

                case IMyCubeBlock cube_block:
                    return cube_block.CubeGrid;

                case IMyCubeGrid cube_grid:
                    return cube_grid;

                default:
                    return null;
            }
        }
        private bool CanBeGriefed(long gridId) {
            lock (_stateLock) {
                // A grid missing from the snapshot, such as one that is new or was skipped during
                // the last update, has a null state and defaults to griefable.
                return _sessionGriefState.GetState(gridId)?.CanBeGriefed ?? true;
            }
        }
        private void UpdateGriefStates() {
            if (MyAPIGateway.Session == null) {
                Log.Warn("Cannot update grief states because MyAPIGateway.Session is null.");
                return;
            }
            PlayerActivityHistory histories = UnauthorizedFunSuppressionFieldPlugin
                .Instance.GetAllPlayerActivity();
            if (histories == null) {
                Log.Warn("No player history could be loaded. Skipping grief state update.");
                return;
            }
            // The predicate keeps only grids in the set, and OfType below narrows the element
            // type.
            HashSet<IMyEntity> entities = new HashSet<IMyEntity>();
            MyAPIGateway.Entities.GetEntities(
                entities,
                entity => entity is IMyCubeGrid
            );
            SessionGriefState new_state = new SessionGriefState();
            int evaluated = 0;
            int skipped = 0;
            foreach (var cube_grid in entities.OfType<IMyCubeGrid>()) {
                // A grid without physics is counted as skipped and gets no entry, so it stays
                // griefable.
                if (cube_grid.Physics == null) {
                    skipped++;
                    continue;
                }
                // Only grids in the Normal presence tier are evaluated; every other tier is
                // skipped and left griefable.
                if (cube_grid.GridPresenceTier != MyUpdateTiersGridPresence.Normal) {
                    skipped++;
                    continue;
                }
                bool can_be_griefed = RuleEvaluator.CanBeGriefed(
                    histories,
                    cube_grid
                );
                new_state.SetState(new GridProtectionState(
                    cube_grid.EntityId,
                    can_be_griefed
                ));
                evaluated++;
            }
            // The new state is built outside the lock and published by a single reference swap, so
            // the damage handler never sees a half-filled dictionary.
            lock (_stateLock) {
                _sessionGriefState = new_state;
            }
            Log.Info($"Updated grief states. Evaluated={evaluated}, Skipped={skipped}.");
        }

        /// <summary>
        /// Wraps the rebuild so any exception is logged rather than thrown to the caller; on
        /// failure the previous snapshot stays in use.
        /// </summary>
        public void Update() {
            try {
                UpdateGriefStates();
            } catch (Exception ex) {
                Log.Error(ex, "GriefProtectionManager.Update failed.");
            }
        }
    }
}
