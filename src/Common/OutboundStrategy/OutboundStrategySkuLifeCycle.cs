/*
 * Strategy that blocks a SKU whose life-cycle code appears in the rule's comma-separated list of
 * prohibited life cycles, at the stock-up, allocate, pick, shipping and review steps. The message
 * shows the readable life-cycle name from the LifeCycleType code dictionary when one exists, and
 * otherwise the raw code.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using SCM.Contract.ConvertValue.Configration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.OutboundStrategy
{
    /// <summary>
    /// 出库策略:禁止生命周期货品
    /// </summary>
    public class OutboundStrategySkuLifeCycle : OutboundStrategyValidation
    {
        public OutboundStrategySkuLifeCycle(IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail,
            List<shipping_pick_detail> picks) : base(unity, rule, detail, picks)
        {
        }

        public override SCM.WMS7.DTO.Enum.OutboundStrategy Strategy => SCM.WMS7.DTO.Enum.OutboundStrategy.OutboundStrategySkuLifeCycle;

        public override List<int> ValidSteps => new List<int>()
        {
            OrderOptionStep.Stockup, OrderOptionStep.Allocate, OrderOptionStep.Pick, OrderOptionStep.Shipping,
            OrderOptionStep.Review
        };

        public override void Check()
        {
            // If either side is empty there is nothing to compare, so the SKU passes.
            if (string.IsNullOrEmpty(Rule.PROHIBIT_SKU_LIFE_CYCLE)||string.IsNullOrEmpty(Sku.LIEF_CYCLE))
            {
                return;
            }
            //出库订单货品生命周期
            var lifeCycleCode = Sku.LIEF_CYCLE;
            //禁止出库的货品生命周期
            var cycleList = Rule.PROHIBIT_SKU_LIFE_CYCLE.Split(',');
            // Codes must match exactly; for example, rule "10,20" blocks code "20" but not "2" or
            // " 20".
            if (cycleList.Contains(lifeCycleCode))
            {
                // The code dictionary is fetched only when the SKU is about to be rejected, and
                // only to build the message.
                var lifeCycleDic = ConvertValueRegister
                    .ResolveConvertValue<IPrivateSysCodeConvert>()
                    .GetConvertDictionary("LifeCycleType");

                throw new BusinessException(string.Format(C.R("OutboundStrategy_000005"), Detail.SHIPPING_ORDER_ID, SkuId, C.R("LIEF_CYCLE"),
                    lifeCycleDic.ContainsKey(Sku.LIEF_CYCLE) ? lifeCycleDic[Sku.LIEF_CYCLE] : Sku.LIEF_CYCLE, C.R("PROHIBIT_SKU_LIFE_CYCLE")));
            }

        }
    }
}
