/*
 * Turns a rule line into an initialised dimension handler. The line's ASSIGN_DIMENSION must be one
 * of four dimension codes, and the handler registered under that code is resolved from the work
 * context. The handler then receives the rule through Init before it is returned.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.GridPortAssign.Dimension;
using Autofac.Features.Indexed;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.DTO.Extensions;
using FENLARIA.WMS7.Model.Models;
using SCM.WMS7.Service;

namespace FENLARIA.WMS7.Service.Common.GridPortAssign.Dimension
{
    /// <summary>
    /// 格口指派规则工厂
    /// </summary>
    public class GridPortAssignDimensionFactory : IGridPortAssignDimensionFactory
    {
        private IWmsWorkContext unity;

        public GridPortAssignDimensionFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public IGridPortAssignDimension Create(grid_port_rule_detail rule)
        {
            // Any code other than by customer, by line, by logistics or by tag is rejected, with
            // the rule id and line number, before resolution is tried.
            if (rule.ASSIGN_DIMENSION
                .IsNotIn(GridPortAssignDimension.BY_CUSTOMER.OrdinalCode(),
                GridPortAssignDimension.BY_LINE.OrdinalCode(),
                GridPortAssignDimension.BY_LOGISTICS.OrdinalCode(),
                GridPortAssignDimension.BY_TAG.OrdinalCode()
                ))
            {
                throw new BusinessException("{0}[{1}]行号[{2}]暂不支持按线路和按承运商"
                    .R("GRID_PORT_RULE_ID".R(), rule.GRID_PORT_RULE_ID, rule.LINE_ID));
            }
            var item = unity.Resolve<IGridPortAssignDimension>(rule.ASSIGN_DIMENSION);
            // Init stores the rule that the handler's Group and filters read, so it has to run
            // before the handler is handed out.
            item.Init(rule);
            return item;
        }
    }
}
