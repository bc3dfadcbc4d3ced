/*
 * Shipping-step strategy that stops shipping when any pick's lot has a production date later than
 * that pick's shipped date; only calendar days are compared.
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
    /// 出库策略:生产日期>发货日期禁止发货
    /// </summary>
    public class OutboundStrategyProduceDate : OutboundStrategyValidation
    {
        public OutboundStrategyProduceDate(IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail,
            List<shipping_pick_detail> picks) : base(unity, rule, detail, picks)
        {
        }

        public override SCM.WMS7.DTO.Enum.OutboundStrategy Strategy => SCM.WMS7.DTO.Enum.OutboundStrategy.OutboundStrategyProduceDate;

        public override List<int> ValidSteps => new List<int>() { OrderOptionStep.Shipping };
        
        public override void Check()
        {
            // Picks whose lot has no attribute record are skipped, and if either date is null the
            // lifted comparison is false, so that pick passes. For example, a lot produced the day
            // after shipping throws, while one produced on the same day passes.
            if (Picks.Any(x => LotAttrDic.ContainsKey(x.LOT) && LotAttrDic[x.LOT].PRODUCE_DATE?.Date > x.SHIPPED_DATE?.Date))
            {
                throw new BusinessException(C.R($"订单[{Detail.SHIPPING_ORDER_ID}]货品[{Detail.SKU_ID}]生产日期大于实际发货日期，不允许发货"));
            }
        }
    }
}
