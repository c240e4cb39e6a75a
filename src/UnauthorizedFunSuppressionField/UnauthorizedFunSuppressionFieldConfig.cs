/*
 * Root plugin configuration edited through Torch: an ordered list of grief rules plus the number
 * of ticks between griefability updates. AddRule appends a new entry of the given kind that covers
 * all five grid kinds.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Torch;
using Torch.Views;
using System.Xml.Serialization;
using NLog;

namespace UnauthorizedFunSuppressionField {
    public class UnauthorizedFunSuppressionFieldConfig : ViewModel {
        public void AddRule(GriefAuthorizationKind kind) {

            Rules.Add(new GriefRuleEntry(kind));
        }
        [Display(
            Name = "Grief Rules",
            Description = "Configurable rules that define when griefing can occur."
        )]
        public ObservableCollection<GriefRuleEntry> Rules { get; set; }
            = new ObservableCollection<GriefRuleEntry>();

        /// <summary>
        /// Defaults to 100 ticks between rebuilds of the grief state.
        /// </summary>
        [Display(Name = "Update Ticks", Description = "Number of ticks between griefability checks.")]
        public int UpdateTicks { get; set; } = 100;
    }
}
