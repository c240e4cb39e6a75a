/*
 * Implemented by rules that carry join, leave and proximity settings.
 */
namespace UnauthorizedFunSuppressionField {
    public interface IHasOnlineConfig {
        OnlineRuleConfig OnlineRules { get; set; }
    }
}
