/*
 * Conditions under which a grief rule lets damage reach a grid.
 */
namespace UnauthorizedFunSuppressionField {
    public enum GriefAuthorizationKind {
        ByGridOwnerOnline,
        ByBlockOwnerOnline,
        ByFactionMemberOnline,
        GridOwnerInactive,
        Always
    }
}
