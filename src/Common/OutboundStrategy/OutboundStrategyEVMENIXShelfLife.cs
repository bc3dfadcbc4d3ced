/*
 * Blocks shipping when a picked lot expires too soon after the order's requested arrival date. The
 * minimum gap is a shelf life in days, which GetShelfLife reads from the SKU's extra fields. Check
 * compares each pick's lot expiry with the requested arrival date, or today when none is set,
 * using date parts only. It throws a BusinessException on the first pick that falls short.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.OutboundStrategy
{
    public class OutboundStrategyEVMENIXShelfLife : OutboundStrategyValidation
    {
        Quantum.Framework.IWmsWorkContext unity;
        public OutboundStrategyEVMENIXShelfLife(Quantum.Framework.IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail, List<shipping_pick_detail> picks) : base(unity, rule, detail, picks)
        {
            this.unity = unity;
        }

        public override DTO.Enum.OutboundStrategy Strategy { get => DTO.Enum.OutboundStrategy.CFB出貨保質天數; }

        public override List<int> ValidSteps {
            // The Shipping step is the only one listed.
            get => new List<int> { OrderOptionStep.Shipping };
        }

        public override void Check()
        {
            if (Order == null)
            {
                return;
            }

            var shelfLifeDays = GetShelfLife();

            // A negative value turns the check off for this detail. This includes the "-1" default
            // that GetShelfLife keeps when no branch matches.
            if (shelfLifeDays < 0)
            {
                return;
            }

            //請求到貨日
            DateTime? requestArrivalDate = Order.REQUEST_ARRIVAL_DATE != null ? Order.REQUEST_ARRIVAL_DATE : DateTime.Now;

            foreach (var pick in Picks)
            {
                var lotAttribute = LotAttrDic[pick.LOT];

                // Lots with no EXPIRE_DATE are skipped. Example: expiry 20 days after arrival with
                // a shelf life of 30 gives 20 < 30, which throws; exactly 30 days passes.
                if (lotAttribute.EXPIRE_DATE != null)
                {
                    //效期
                    if (((DateTime)lotAttribute.EXPIRE_DATE).Date - ((DateTime)requestArrivalDate).Date < TimeSpan.FromDays(shelfLifeDays))
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"订单[{Detail.SHIPPING_ORDER_ID}]货品[{Detail.SKU_ID}]出库保质天数已大于失效日期，不允许发货".R());
                    }
                }

            }
        }

        /// <summary>
        /// For Transfer orders a non-empty SKU_UDF4 wins. Otherwise the partner's CUSTOMER_GROUP
        /// picks SKU_UDF2 (直营) or SKU_UDF3 (加盟), and other order types use only that group choice.
        /// A null text converts to 0, so the check still runs, and non-numeric text makes
        /// Convert.ToInt32 throw.
        /// </summary>
        private int GetShelfLife()
        {
            var shelfLife = "-1";
            if (Order.ORDER_TYPE_SC == "Transfer")
            {
                if (!String.IsNullOrEmpty(DetailSkuUdf?.SKU_UDF4))
                {
                    shelfLife = DetailSkuUdf?.SKU_UDF4;
                }
                else if (this.Parter?.CUSTOMER_GROUP == "直营")
                {
                    shelfLife = DetailSkuUdf?.SKU_UDF2;
                }
                else if (this.Parter?.CUSTOMER_GROUP == "加盟")
                {
                    shelfLife = DetailSkuUdf?.SKU_UDF3;
                }
            }
            else if (this.Parter?.CUSTOMER_GROUP == "直营")
            {
                shelfLife = DetailSkuUdf?.SKU_UDF2;
            }
            else if (this.Parter?.CUSTOMER_GROUP == "加盟")
            {
                shelfLife = DetailSkuUdf?.SKU_UDF3;
            }

            return Convert.ToInt32(shelfLife);
        }
    }
}
