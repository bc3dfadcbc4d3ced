/*
 * Builds a shelf-life condition that keeps lots whose expiry date is far enough past the order's
 * requested arrival date, or past today when that date is null. It accepts a shipping order detail
 * or a shipping detail view row. It registers that row's order with ShippingOrderRelatedData, then
 * reads the order and partner from it. The required value comes from SKU UDF fields chosen by
 * order type and customer group.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
namespace SCM.WMS7.Service.Common.AllocateCheckStrategy
{
    /// <summary>
    /// CFB保质期策略
    /// </summary>
    public partial class EVMENIXShelfLifeStrategy : AllocateCheckStrategyAbstrator
    {
        public EVMENIXShelfLifeStrategy(IWmsWorkContext unity) : base(unity)
        {
            this.relatedData = unity.Resolve<ShippingOrderRelatedData>();
        }

        private ShippingOrderRelatedData relatedData;
        private shipping_order_detail detail;

        public override SCM.WMS7.DTO.Enum.AllocateCheckStrategy Strategy => SCM.WMS7.DTO.Enum.AllocateCheckStrategy.CFB保质期策略;

        public override string AppendWhere()
        {
            //调拨也执行保质期拦截
            SetAllocateData();
            // Allocation data of any other type adds no condition.
            if (detail == null)
            {
                return string.Empty;
            }

            var months = GetShelfLife();
            // A negative value means no limit; -1 is also the default when no rule below matches.
            if (months < 0)
            {
                return string.Empty;
            }
            var now = relatedData.GetOrder().REQUEST_ARRIVAL_DATE != null ? relatedData.GetOrder().REQUEST_ARRIVAL_DATE : DateTime.Now;
            // Only the date part is used. For example, a value of 90 keeps lots whose EXPIRE_DATE
            // is 90 or more days after that date. Lots with no EXPIRE_DATE always pass.
            return string.Format("AND (CASE WHEN LOT_ATTRIBUTE.EXPIRE_DATE IS NOT NULL THEN TIMESTAMPDIFF(DAY, '{0}', LOT_ATTRIBUTE.EXPIRE_DATE) >= '{1}' ELSE TRUE END)", now.Value.Date, months);
        }

        private void SetAllocateData()
        {
            // Matches the exact type or a direct subclass only; deeper subclasses fall to the null
            // branch.
            if (AllocateData.GetType() == typeof(shipping_order_detail) || AllocateData.GetType().BaseType == typeof(shipping_order_detail))
            {
                detail = AllocateData as shipping_order_detail;
                relatedData.Register(detail.SHIPPING_ORDER_ID);
            }
            else if (AllocateData.GetType() == typeof(v_shipping_detail_list) || AllocateData.GetType().BaseType == typeof(v_shipping_detail_list))
            {
                detail = AutoMapperTool.Map<v_shipping_detail_list, shipping_order_detail>(AllocateData as v_shipping_detail_list);
                relatedData.Register(detail.SHIPPING_ORDER_ID);
            }
            else
            {
                detail = null;
            }
        }

        private int GetShelfLife()
        {
            var months = "-1";
            var order = relatedData.GetOrder();
            var parter = relatedData.GetParter();

            // A Transfer order uses SKU_UDF4 when it is set; otherwise it falls through to the
            // customer-group rules below.
            if (order.ORDER_TYPE_SC == "Transfer")
            {
                if (!string.IsNullOrEmpty(SkuUdf?.SKU_UDF4))
                {
                    months = (SkuUdf?.SKU_UDF4);
                    return Convert.ToInt32(months);
                }
            }

            // The groups must match exactly. When SkuUdf is null the value becomes null and
            // Convert.ToInt32 gives 0, so lots must expire on or after the date. A non-numeric UDF
            // makes it throw.
            if (parter?.CUSTOMER_GROUP == "直营")
            {
                months = (SkuUdf?.SKU_UDF2);
            }
            else if (parter?.CUSTOMER_GROUP == "加盟")
            {
                months = (SkuUdf?.SKU_UDF3);
            }
            return Convert.ToInt32(months);
        }
    }
}
