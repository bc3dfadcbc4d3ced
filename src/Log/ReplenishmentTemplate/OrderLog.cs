/*
 * Builds order details for replenishment log text. It runs only when switch SYS-10231 is on and
 * the template's mode is ORDER. Init groups the preview rows by owner and queries the outstanding
 * order quantity per shipping order and SKU for that owner's SKUs. It caches the rows under an
 * owner+SKU key. GetSkuOrderLog then turns the cached rows for one preview item into a list of
 * orders with a total. Init must run first; otherwise GetSkuOrderLog returns null.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Log.ReplenishmentTemplate
{
    /// <summary>
    /// Row shape for the SQL query in OrderLog.Init; the property names must match the selected
    /// column names for SqlQuery to fill them.
    /// </summary>
    public class OrderInfo
    {
        public string SHIPPING_ORDER_ID
        {
            get;
            set;
        }
        public string SKU_ID
        {
            get;
            set;
        }
        public decimal ORDER_QTY
        {
            get;
            set;
        }
    }

    public class OrderLog
    {
        private CrudRepositoryBase repo;
        private CacheSysSetting sysSetting;
        /// <summary>
        /// Null until an Init passes IsLog; GetSkuOrderLog treats null as "no logging".
        /// </summary>
        private Dictionary<string, List<OrderInfo>> orderInfos;
        public OrderLog(CrudRepositoryBase repo, CacheSysSetting sysSetting)
        {
            this.repo = repo;
            this.sysSetting = sysSetting;
        }

        public void Init(List<ReplenishmentPreViewDTO> preViewDTOs, replenishment_template template, string orderSqlWhere)
        {
            // A call that fails IsLog returns early and leaves any dictionary from an earlier call
            // in place.
            if (!IsLog(template))
            {
                return;
            }
            orderInfos = new Dictionary<string, List<OrderInfo>>();
            foreach (var group in preViewDTOs.GroupBy(n => n.OWNER_ID))
            {
                string ownerId = group.Key;
                List<string> skuIds = group.Select(n => n.SKU_ID).ToList();
                //根据订单的缺货量而补货不需判断订单波次状态，根据订单量补货需要排除已创建波次的订单
                string sql = string.Format(@"SELECT  SHIPPING_ORDER.SHIPPING_ORDER_ID,SHIPPING_ORDER_DETAIL.SKU_ID,sum(SHIPPING_ORDER_DETAIL.ORDER_QTY-SHIPPING_ORDER_DETAIL.ALLOCATED_QTY-SHIPPING_ORDER_DETAIL.PICKED_QTY-SHIPPING_ORDER_DETAIL.SHIPPED_QTY) as ORDER_QTY
                                                 FROM SHIPPING_ORDER
                                                 INNER JOIN SHIPPING_ORDER_DETAIL ON SHIPPING_ORDER_DETAIL.SHIPPING_ORDER_ID = SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID = SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 LEFT JOIN WAVE_DETAIL ON WAVE_DETAIL.SHIPPING_ORDER_ID = SHIPPING_ORDER.SHIPPING_ORDER_ID
                                                 WHERE SHIPPING_ORDER_DETAIL.ORDER_QTY - SHIPPING_ORDER_DETAIL.ALLOCATED_QTY - SHIPPING_ORDER_DETAIL.PICKED_QTY - SHIPPING_ORDER_DETAIL.SHIPPED_QTY AND
                                                 SHIPPING_ORDER.OWNER_ID = '{0}' AND SHIPPING_ORDER_DETAIL.SKU_ID IN ('{1}') {2}
                                                 GROUP BY SHIPPING_ORDER.SHIPPING_ORDER_ID,SHIPPING_ORDER_DETAIL.SKU_ID", ownerId, CommonMethod.GetSqlIn(skuIds), orderSqlWhere);
                // orderSqlWhere is appended verbatim after the IN list, so it has to start with
                // its own AND. ORDER_QTY is the remaining quantity per order and SKU: ordered
                // minus allocated, picked and shipped. For example, 10 - 3 - 2 - 1 = 4.
                foreach (var sku in repo.SqlQuery<OrderInfo>(sql).GroupBy(n => n.SKU_ID))
                {
                    // Grouping by owner outside and by SKU inside gives each owner/SKU pair once
                    // per Init, so Add does not see the same pair twice.
                    orderInfos.Add(GetUniqueKey(ownerId, sku.Key), sku.ToList());
                }
            }
        }


        /// <summary>
        /// 开启订单日志开关且补货模式为按订单时记录日志
        /// </summary>
        /// <param name="template"></param>
        /// <returns></returns>
        private bool IsLog(replenishment_template template)
        {
            // Both conditions must hold. The mode is trimmed and upper-cased, so " order " also
            // counts as ORDER.
            return sysSetting.IsSettingSwitchOn("SYS-10231")
                && template.REPLENISHMENT_MODE.Trim().ToUpper() == "ORDER";
        }

        public string GetSkuOrderLog(ReplenishmentPreViewDTO item)
        {
            if (orderInfos == null)
            {
                return null;
            }
            string key = GetUniqueKey(item.OWNER_ID, item.SKU_ID);
            List<OrderInfo> orderInfo = null;
            orderInfos.TryGetValue(key, out orderInfo);
            // An owner/SKU pair with no outstanding orders has no key, and it yields null, the
            // same as an empty list.
            if (orderInfo == null || orderInfo.Count == 0)
            {
                return null;
            }

            decimal totalQty = orderInfo.Sum(n => n.ORDER_QTY);
            // For orders A with 2 and B with 3, this yields "订单号[A]订单量[2],订单号[B]订单量[3],总订单量[5]".
            return string.Join(",", orderInfo.Select(n => string.Format("订单号[{0}]订单量[{1}]", n.SHIPPING_ORDER_ID, n.ORDER_QTY))) + string.Format(",总订单量[{0}]", totalQty);
        }

        /// <summary>
        /// Init and GetSkuOrderLog both build keys here, which keeps writes and lookups matched.
        /// </summary>
        private string GetUniqueKey(string ownerId, string skuId)
        {
            return CommonMethod.GenerateUniqueKey(ownerId, skuId);
        }
    }
}
