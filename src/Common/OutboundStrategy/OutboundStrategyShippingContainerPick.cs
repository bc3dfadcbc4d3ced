/*
 * Shipping-step strategy on shipping containers. Every pick of the detail must be bound to a
 * container, and no container of those picks may still have an open pick record, meaning status
 * Pick with no execution end date.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OutboundStrategy
{
    /// <summary>
    /// 出库策略:出库容器校验，是否存在该出库单拣货后的容器未作业完成
    /// </summary>
    public class OutboundStrategyShippingContainerPick : OutboundStrategyValidation
    {
        public OutboundStrategyShippingContainerPick(IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail,
            List<shipping_pick_detail> picks) : base(unity, rule, detail, picks)
        {
        }

        public override SCM.WMS7.DTO.Enum.OutboundStrategy Strategy => SCM.WMS7.DTO.Enum.OutboundStrategy.OutboundStrategyShippingContainerPick;
        public override List<int> ValidSteps => new List<int>() { OrderOptionStep.Shipping };

        public override void Check()
        {
            // Fewer bound pick ids than picks means at least one pick is in no container; for
            // example, three picks with two bound throws.
            if (PickIdsInContainer.Count() < Picks.Count)
            {
                throw new BusinessException(C.R($"订单[{Detail.SHIPPING_ORDER_ID}]货品[{Detail.SKU_ID}]未绑定出库容器不允许发货"));
            }

            // Only the first open record is reported, and its ORDER_ID is the container shown in
            // the message.
            var pickContainer = ShippingContainerStatus.FirstOrDefault(n =>n.STATUS == SCM.WMS7.DTO.Enum.ShippingContainerStatus.Pick && !n.EXECUTE_E_DATE.HasValue);
            if (pickContainer != null)
            {
                throw new BusinessException(C.R($"订单[{Detail.SHIPPING_ORDER_ID}]货品[{Detail.SKU_ID}]对应的容器[{pickContainer.ORDER_ID}]未拣货完成不允许发货"));
            }
        }
    }
}
