/*
 * Defines the configuration models for grief rules, which the Torch UI edits and XmlSerializer
 * saves. Each concrete GriefRuleBase subclass reports one fixed GriefAuthorizationKind, and the
 * evaluator relies on this to cast Rule back to its class. GriefRuleEntry pairs one rule with the
 * set of grid kinds it covers. Setting its Kind swaps in a fresh rule from GriefRuleFactory.
 * Numeric setters clamp negative input to zero.
 */
using Torch;
using Torch.Views;
using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace UnauthorizedFunSuppressionField {
    /// <summary>
    /// XmlSerializer can only write or read a concrete subclass through the GriefRuleBase-typed
    /// Rule property if that subclass is listed here. A new rule class needs an entry here, in
    /// GriefRuleFactory, and in the evaluator's switch.
    /// </summary>
    [XmlInclude(typeof(GridOwnerOnlineRule)), XmlInclude(typeof(BlockOwnerOnlineRule)),
     XmlInclude(typeof(FactionMemberOnlineRule)), XmlInclude(typeof(GridOwnerInactiveRule)),
     XmlInclude(typeof(AlwaysGriefableRule))]
    public abstract class GriefRuleBase : ViewModel {
        public abstract GriefAuthorizationKind Kind { get; }
    }

    /// <summary>
    /// Wraps a single enum value in a ViewModel so that each grid kind in a rule's list can be
    /// edited and serialized as its own item.
    /// </summary>
    public sealed class ProtectedGridKindEntry : ViewModel {
        private ProtectedGridKind _kind = ProtectedGridKind.Static;

        [Display(
            Name = "Grid Kind",
            Description = "A grid kind this rule applies to"
        )]
        public ProtectedGridKind Kind {
            get => _kind;
            set => SetValue(ref _kind, value);
        }
        public ProtectedGridKindEntry() { }
        public ProtectedGridKindEntry(ProtectedGridKind kind) {
            _kind = kind;
        }
    }
    public class OnlineRuleConfig : ViewModel {
        /// <summary>
        /// Defaults: griefing may begin 30 seconds after the owner joins, and stays allowed for 500
        /// seconds after they leave.
        /// </summary>
        private double _secondsAfterJoinGriefAllowed = 30;
        private double _secondsAfterLeaveGriefAllowed = 500;
        private double _requiredProximityMeters;

        [Display(
            Name = "Seconds After Join Grief Allowed",
            Description = "Time, in seconds, after the player joins in which griefing is allowed."
        )]
        public double SecondsAfterJoinGriefAllowed {
            get => _secondsAfterJoinGriefAllowed;
            // Negative input is clamped, so for example -10 is stored as 0.
            set => SetValue(ref _secondsAfterJoinGriefAllowed, Math.Max(0, value));
        }

        [Display(
            Name = "Seconds after Join Grief Allowed",
            Description = "Time, in seconds, after the player leaves, in which griefing is allowed"
        )]
        public double SecondsAfterLeaveGriefAllowed {
            get => _secondsAfterLeaveGriefAllowed;
            set => SetValue(ref _secondsAfterLeaveGriefAllowed, Math.Max(0, value));
        }

        [Display(
            Name = "Required Proximity",
            Description = "Required player proximity, in meters, to a grid before it can be griefed. Set to 0 to disable."
        )]
        public double RequiredProximityMeters {
            get => _requiredProximityMeters;
            // A stored 0 makes the evaluator's proximity check always pass.
            set => SetValue(ref _requiredProximityMeters, Math.Max(0, value));
        }
        public OnlineRuleConfig() { }
        public OnlineRuleConfig(
            double secondsAfterJoin,
            double secondsAfterLeave,
            double requiredProximityMeters = 0
        ) {
            // Assigns through the public setters rather than the fields, so the constructor
            // arguments are clamped too.
            SecondsAfterJoinGriefAllowed = secondsAfterJoin;
            SecondsAfterLeaveGriefAllowed = secondsAfterLeave;
            RequiredProximityMeters = requiredProximityMeters;
        }
    }
    public class GridOwnerOnlineRule : GriefRuleBase, IHasOnlineConfig {
        public override GriefAuthorizationKind Kind =>
            GriefAuthorizationKind.ByGridOwnerOnline;
        private OnlineRuleConfig _onlineRules = new OnlineRuleConfig();

        [Display(
            Name = "Online Rules",
            Description = "Rules detailing when something is considered 'online'."
        )]
        public OnlineRuleConfig OnlineRules {
            get => _onlineRules;
            set => SetValue(ref _onlineRules, value);
        }
    }
    public sealed class BlockOwnerOnlineRule : GriefRuleBase, IHasOnlineConfig {
        public override GriefAuthorizationKind Kind =>
            GriefAuthorizationKind.ByBlockOwnerOnline;
        private OnlineRuleConfig _onlineRules = new();
        [Display(
            Name = "Online Rules",
            Description = "Rules detailing when something is considered 'online'."
        )]
        public OnlineRuleConfig OnlineRules {
            get => _onlineRules;
            set => SetValue(ref _onlineRules, value);
        }
    }
    public sealed class FactionMemberOnlineRule : GriefRuleBase, IHasOnlineConfig {
        public override GriefAuthorizationKind Kind =>
            GriefAuthorizationKind.ByFactionMemberOnline;
        private OnlineRuleConfig _onlineRules = new();
        [Display(
            Name = "Online Rules",
            Description = "Rules detailing when something is considered 'online'."
        )]
        public OnlineRuleConfig OnlineRules {
            get => _onlineRules;
            set => SetValue(ref _onlineRules, value);
        }
    }
    public sealed class GridOwnerInactiveRule : GriefRuleBase {
        public override GriefAuthorizationKind Kind =>
            GriefAuthorizationKind.GridOwnerInactive;

        /// <summary>
        /// Default: an owner counts as inactive 30 days after their last logout.
        /// </summary>
        private double _griefableInactivityDays = 30;

        [Display(
            Name = "Inactivity Period",
            Description = "Time elapsed, in days, before a player's grid becomes inactive."
        )]
        public double GriefableInactivityDays {
            get => _griefableInactivityDays;
            // A value of 0 lets the rule pass for any owner who has a logout record at or before
            // the current time.
            set => SetValue(ref _griefableInactivityDays, Math.Max(0, value));
        }
    }

    /// <summary>
    /// Carries no settings; whenever this rule applies to a grid kind, it always allows griefing.
    /// </summary>
    public sealed class AlwaysGriefableRule : GriefRuleBase {
        public override GriefAuthorizationKind Kind => GriefAuthorizationKind.Always;
    }

    public static class GriefRuleFactory {
        /// <summary>
        /// This is the single place that maps a kind to its rule class. An unmapped kind throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static GriefRuleBase Create(GriefAuthorizationKind kind) {
            return kind switch {
                GriefAuthorizationKind.ByGridOwnerOnline => new GridOwnerOnlineRule(),
                GriefAuthorizationKind.ByBlockOwnerOnline => new BlockOwnerOnlineRule(),
                GriefAuthorizationKind.ByFactionMemberOnline => new FactionMemberOnlineRule(),
                GriefAuthorizationKind.GridOwnerInactive => new GridOwnerInactiveRule(),
                GriefAuthorizationKind.Always => new AlwaysGriefableRule(),
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
            };
        }
    }

    public class GriefRuleEntry : ViewModel {
        /// <summary>
        /// Default rule for the parameterless constructor that deserialization uses; a saved Rule
        /// replaces it.
        /// </summary>
        private GriefRuleBase _rule = new GridOwnerOnlineRule();

        // empty here: XmlSerializer adds the saved grid kinds to this list
        private ObservableCollection<ProtectedGridKindEntry> _protectedGridKinds
            = new ObservableCollection<ProtectedGridKindEntry>();
        [Display(
            Name = "Grief Kind",
            Description = "Type of grief rule"
        )]
        public GriefAuthorizationKind Kind {
            // Kind is not stored separately; it always reads the current rule's kind, so Kind and
            // Rule cannot disagree.
            get => _rule.Kind;
            set {
                // do nothing if the rule is already the correct one
                if (_rule.Kind == value)
                    return;
                // Replacing the rule throws away the old rule's settings. For example, switching
                // from a grid-owner online rule to a block-owner online rule resets its timings to
                // their defaults.
                Rule = GriefRuleFactory.Create(value);
                // and signal the UI
                OnPropertyChanged("Kind");
            }
        }

        [Display(
            Name = "Grid Kinds",
            Description = "Kinds of grids that the grief rule will apply to"
        )]
        public ObservableCollection<ProtectedGridKindEntry> ProtectedGridKinds {
            get => _protectedGridKinds;
            // A null assignment is turned into an empty list, so AppliesToGridKind never iterates
            // null. An empty list means the rule applies to no grid.
            set => SetValue(
                ref _protectedGridKinds,
                value ?? new ObservableCollection<ProtectedGridKindEntry>()
            );
        }

        [Display(
            Name = "Rule Settings",
            Description = "Grief Rule Paramteres"
        )]
        public GriefRuleBase Rule {
            get => _rule;
            set => SetValue(ref _rule, value);
        }
        // This section is required by Torch serialization mechanisms
        // They must stay here no matter what :)
        public GriefRuleEntry() { }
        /// <summary>
        /// A rule created from code starts out covering all five grid kinds.
        /// </summary>
        public GriefRuleEntry(GriefAuthorizationKind kind) {
            _rule = GriefRuleFactory.Create(kind);
            _protectedGridKinds = new ObservableCollection<ProtectedGridKindEntry>(){
                new ProtectedGridKindEntry(ProtectedGridKind.Static),
                new ProtectedGridKindEntry(ProtectedGridKind.LargeMoving),
                new ProtectedGridKindEntry(ProtectedGridKind.LargeStationary),
                new ProtectedGridKindEntry(ProtectedGridKind.SmallMoving),
                new ProtectedGridKindEntry(ProtectedGridKind.SmallStationary)
            };
        }
        /// <summary>
        /// Linear scan over the configured kinds; duplicate entries do no harm.
        /// </summary>
        public bool AppliesToGridKind(ProtectedGridKind kind) {
            foreach (var e in _protectedGridKinds) {
                if (e.Kind == kind)
                    return true;
            }
            return false;
        }
    }
}
