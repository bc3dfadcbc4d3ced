/*
 * Whole-order shipping strategy: at the shipping step it refuses to ship until the order's pick
 * process record has status Complete, and otherwise throws the localized OutboundStrategy_000003
 * message.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OutboundStrategy
{
    /// <summary>
    /// 出库策略:整单出
    /// </summary>
    public class OutboundStrategyWholeOrderShipping : OutboundStrategyValidation
    {
        public OutboundStrategyWholeOrderShipping(IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail,
            List<shipping_pick_detail> picks) : base(unity, rule, detail, picks)
        {
        }

        public override SCM.WMS7.DTO.Enum.OutboundStrategy Strategy => SCM.WMS7.DTO.Enum.OutboundStrategy.OutboundStrategyWholeOrderShipping;

        public override List<int> ValidSteps => new List<int>() { OrderOptionStep.Shipping };
        
        public override void Check()
        {
            // The pick-step process record comes from the order's related data, so SetRelatedData
            // must have been called first.
            if (GetProcess(OrderOptionStep.Pick).PROCESS_STATUS!=ProcessStatus.Complete)
            {
                throw new BusinessException(C.R("OutboundStrategy_000003"));
            }
        }
    }
}
