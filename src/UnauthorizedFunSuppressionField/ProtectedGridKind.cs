/*
 * Grid categories, by static flag, size and motion, a rule covers.
 */
namespace UnauthorizedFunSuppressionField {
    public enum ProtectedGridKind {
        Static,
        LargeMoving,
        LargeStationary,
        SmallMoving,
        SmallStationary
    }
}
