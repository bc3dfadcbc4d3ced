using SCM.WMS7.Service.Common.GridPortAssign.Strategy;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.DTO.Extensions;
using FENLARIA.WMS7.Model.Models;

namespace FENLARIA.WMS7.Service.Common.GridPortAssign.Strategy
{
    /// <summary>
    /// 格口指派策略工厂
    /// </summary>
    public class GridPortAssignStrategyFactory : IGridPortAssignStrategyFactory
    {
        private IWmsWorkContext unity;
        public GridPortAssignStrategyFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The strategy registered under the rule line's assignment formula (as the dimension factory
        /// resolves by ASSIGN_DIMENSION), set to the assignment type and initialised with the rule.
        /// </summary>
        public IGridPortAssignStrategy Create(grid_port_rule_detail rule, SCM.WMS7.DTO.Enum.AssignGridPortType type)
        {
            var item = unity.Resolve<IGridPortAssignStrategy>(rule.ASSIGN_FORMULA);
            item.AssignType = type;
            item.Init(rule);
            return item;
        }
    }
}
