/*
 * Shipping-step strategy that refuses to ship an order whose inspection status text is not the
 * name of InspectionStatus.Pass. Any other value, including null or empty, throws a
 * BusinessException built from localized text.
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
    /// 出库策略:订单的质检状态不通过禁止放行
    /// </summary>
    public class OutboundStrategyInspectStatus : OutboundStrategyValidation
    {
        public OutboundStrategyInspectStatus(IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail,
            List<shipping_pick_detail> picks) : base(unity, rule, detail, picks)
        {
        }

        public override SCM.WMS7.DTO.Enum.OutboundStrategy Strategy => SCM.WMS7.DTO.Enum.OutboundStrategy.OutboundStrategyInspectStatus;

        /// <summary>
        /// Limited to the shipping step, so the builder leaves this strategy out at every other
        /// step.
        /// </summary>
        public override List<int> ValidSteps => new List<int>() { OrderOptionStep.Shipping };

        public override void Check()
        {
            // Compares the enum's name string with the order field, so only an exact,
            // case-sensitive match passes.
            if (InspectionStatus.Pass.ToString()!=Order.INSPECT_STATUS_SC)
            {
                throw new BusinessException(C.R($"订单[{Detail.SHIPPING_ORDER_ID}]"+C.R("INSPECT_STATUS_SC")+"未通过，不允许发货"));
            }
        }
    }
}
