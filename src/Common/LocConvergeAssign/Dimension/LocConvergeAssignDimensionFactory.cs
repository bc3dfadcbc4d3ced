/*
 * Builds the grouping dimension for a converge rule line. Only the wave, customer and order assign
 * dimensions are accepted, and any other value throws a BusinessException naming the rule id and
 * line. The accepted value is also the name the implementation is resolved under from the
 * container. The result is initialised with the rule line before it is returned, so its Filters
 * can read Rule.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.Dimension
{
    public class LocConvergeAssignDimensionFactory : ILocConvergeAssignDimensionFactory
    {
        private IWmsWorkContext unity;

        public LocConvergeAssignDimensionFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public ILocConvergeAssignDimension Create(location_converge_rule_detail rule)
        {
            if (rule.ASSIGN_DIMENSION.IsNotIn(
                LocConvergeAssignDimension.LOC_CONVERGE_ASSIGN_DIMENSION_WAVE.Code().ToUpper(),
                LocConvergeAssignDimension.LOC_CONVERGE_ASSIGN_DIMENSION_CUSTOMER.Code().ToUpper(),
                LocConvergeAssignDimension.LOC_CONVERGE_ASSIGN_DIMENSION_ORDER.Code().ToUpper()))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]行号[{2}]暂不支持按线路和按承运商"),
                    C.R(nameof(location_converge_rule_detail.LOC_CONVERGE_RULE_ID)), 
                    rule.LOC_CONVERGE_RULE_ID, 
                    rule.LINE_ID));
            }

            var result = unity.Resolve<ILocConvergeAssignDimension>(rule.ASSIGN_DIMENSION);
            result.Init(rule);
            return result;
        }
    }
}
