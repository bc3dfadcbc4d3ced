/*
 * Shipping-step strategy with the same shape as the pick-container check, but for the review
 * stage. All picks must be bound to containers, and none of those containers may have a Review
 * record without an execution end date. Messages come from localized format strings filled with
 * the order id and the SKU id of the first pick.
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
    public class OutboundStrategyShippingContainerReview : OutboundStrategyValidation
    {
        public OutboundStrategyShippingContainerReview(IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail,
            List<shipping_pick_detail> picks) : base(unity, rule, detail, picks)
        {
        }

        public override SCM.WMS7.DTO.Enum.OutboundStrategy Strategy => SCM.WMS7.DTO.Enum.OutboundStrategy.OutboundStrategyShippingContainerReview;

        public override List<int> ValidSteps => new List<int>() { OrderOptionStep.Shipping };

        public override void Check()
        {
            // Unbound picks are caught first, so the review lookup runs only when every pick is in
            // a container.
            if (PickIdsInContainer.Count() < Picks.Count)
            {
                throw new BusinessException(
                    string.Format(C.R("OutboundStrategy_000001"), Detail.SHIPPING_ORDER_ID, SkuId));
            }

            // A Review record that has an end date counts as finished and does not block.
            var reviewContainer = ShippingContainerStatus.FirstOrDefault(n => 
                n.STATUS == SCM.WMS7.DTO.Enum.ShippingContainerStatus.Review && !n.EXECUTE_E_DATE.HasValue);
            if (reviewContainer != null)
            {
                throw new BusinessException(
                    string.Format(C.R("OutboundStrategy_000002"), Detail.SHIPPING_ORDER_ID, SkuId, reviewContainer.ORDER_ID));
            }
        }
    }
}
