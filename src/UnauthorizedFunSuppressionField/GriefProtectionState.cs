/*
 * Holds per-grid griefability verdicts keyed by grid entity id. SetState overwrites any earlier
 * verdict for the same id, and GetState returns null for an id that has no verdict.
 */
using System;
using System.Collections.Generic;
using VRage.Game.ModAPI;

namespace UnauthorizedFunSuppressionField {
    public class GridProtectionState {
        public long GridEntityId { get; set; }
        public bool CanBeGriefed { get; set; }
        public DateTimeOffset LastUpdated { get; set; }
        public string Reason { get; set; }
        public GridProtectionState() { }
        public GridProtectionState(
            long grid_entity_id,
            bool can_be_griefed,
            DateTimeOffset? last_updated = null,
            string reason = null
        ) {
            GridEntityId = grid_entity_id;
            CanBeGriefed = can_be_griefed;
            // When no timestamp is passed, the verdict is stamped with the current UTC time at
            // construction.
            LastUpdated = last_updated ?? DateTimeOffset.UtcNow;
            Reason = reason;
        }

    }
    public class SessionGriefState {

        public Dictionary<long, GridProtectionState> GridStates { get; set; }
            = new Dictionary<long, GridProtectionState>();
        public GridProtectionState GetState(long grid_id) {
            // TryGetValue leaves result null on a miss, and callers treat that null as griefable.
            GridStates.TryGetValue(grid_id, out var result);
            return result;
        }

        public void SetState(GridProtectionState grid_state) {
            GridStates[grid_state.GridEntityId] = grid_state;
        }

    }
}
