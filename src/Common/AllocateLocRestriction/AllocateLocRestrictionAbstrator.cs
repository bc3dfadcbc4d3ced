/*
 * Base class for allocation-rule restrictions on putaway locations. Each subclass reports its
 * restriction Type, whether it IsSwitchOn, and the text returned by AppendWhere, reading the
 * current rule detail through Rule.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.AllocateLocRestriction
{
    /// <summary>
    /// 分配规则 生成上架库位限制条件抽象类
    /// </summary>
    public abstract class AllocateLocRestrictionAbstrator
    {
        private IWmsWorkContext unity;
        private Model.Models.allocate_rule_detail rule;

        public abstract DTO.Enum.AllocateLocRestriction Type { get; }

        public abstract bool IsSwitchOn();

        public abstract string AppendWhere();

        protected Model.Models.allocate_rule_detail Rule
        {
            get { return rule; }
        }

        public AllocateLocRestrictionAbstrator(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// Replaces the detail that Rule returns. Rule stays null until this is called.
        /// </summary>
        public void SetRule(Model.Models.allocate_rule_detail rule)
        {
            this.rule = rule;
        }
    }
}
