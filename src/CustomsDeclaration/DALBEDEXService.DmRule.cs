/*
 * Handles DM rules for shipping orders: it stores rule definitions, works out a DM quantity for
 * each order in a wave, and clears the DM values saved on an order. CalcDmQtyByWaveId loads the
 * orders in a wave. It either returns the DM values already stored on them or picks the single
 * rule in force and passes the orders to one of three calculators. Each calculator first filters
 * orders through DmRuleCheck and returns anonymous objects with orderId, dmNumber and dmQty.
 * SyncDmRule and CancelDM write through different unit-of-work objects, each committing its own
 * changes.
 */
using AutoMapper;
using Quantum.AutoFac;
using Quantum.Framework.Core.Util;
using Quantum.Framework.Infrastructure.CQS.Command;
using Quantum.Framework.Infrastructure.CQS.Query;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UtilClass;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Technology.Web;
using Quantum.Technology.Web.Shared;
using SCM.Contract.WMS7.IService.InventoryAdj;
using SCM.Interface.Contract.Bratefen.Receipt;
using SCM.WMS7.DTO.Api.Bratefen;
using SCM.WMS7.DTO.Api.Lp;
using SCM.WMS7.DTO.Api.DALBEDEX;
using SCM.WMS7.DTO.CMQ.Inventory;
using SCM.WMS7.DTO.CMQ.Owner;
using SCM.WMS7.DTO.CMQ.StockTakingNote;
using SCM.WMS7.DTO.Common.CMM.Auth;
using SCM.WMS7.DTO.Common.CMM.Auth.Assign;
using SCM.WMS7.DTO.Common.CMM.DTO;
using SCM.WMS7.DTO.Common.Enum;
using SCM.WMS7.DTO.DataReport;
using SCM.WMS7.DTO.HTM.ShipOrder;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.RS;
using SCM.WMS7.DTO.WKP;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.BackgroundTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CostPriceJob;
using SCM.WMS7.Service.CostPriceJob.Ixdato;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Product;
using SCM.WMS7.Service.WKP.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using STC = System.Text.RegularExpressions;
using SCM.WMS7.DTO.Api.TV;
using System.Xml.Serialization;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.IdentityModel.Tokens.Jwt;
using SCM.WMS7.DTO.CryptoModel;
using Quantum.FrameWorkCore;
using static SCM.WMS7.Service.CustomsDeclaration.DALBEDEXService;
using SCM.WMS7.Service.Respository;
using Dapper;
using System.Data;
using MySqlConnector;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// DM查询
        /// SELECT * FROM WMS7_TEST.SHIPPING_ORDER_DETAIL WHERE SHIPPING_ORDER_ID='1012311122600002'
        /// </summary>
        /// <param name="orderID"></param>
        /// <returns></returns>
        public List<shipping_order_detail> GetShippingOrderDetailByShippingID(string orderID)
        {
            return _repo.GetByQuery<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == orderID, true, true);
        }
        /// <summary>
        /// Replaces rules as a whole: each RULE_ID found in the input is deleted together with its
        /// details, and every input item is then inserted again from its DTO.
        /// </summary>
        public void SyncDmRule(List<TTDalbedexDmRuleEditDTO> dmRuleEditList)
        {
            var ruleIds = dmRuleEditList.Select(p => p.RULE_ID).Distinct().ToList();
            QueryModel qr = new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem() { Field = "RULE_ID",Method = QueryMethod.ContainsIN, Value=ruleIds.ToArray()}
                }
            };
            // One RULE_ID IN filter serves both tables, and details are removed before their
            // header rows.
            unitOfWorkWrap.BatchDelete<tt_dalbedex_dm_rule_detail>(qr);
            unitOfWorkWrap.BatchDelete<tt_dalbedex_dm_rule>(qr);
            foreach (var item in dmRuleEditList)
            {
                // Detail rows are mapped straight from each item's DetailList, so their RULE_ID
                // comes from the DTO and is not set here.
                unitOfWorkWrap.Insert(Mapper.Map<List<tt_dalbedex_dm_rule_detail>>(item.DetailList));
                unitOfWorkWrap.Insert(Mapper.Map<tt_dalbedex_dm_rule>(item));
            }
            // The deletes and inserts sit in the same unitOfWorkWrap and are written only by this
            // Commit.
            unitOfWorkWrap.Commit();
        }
        public List<object> CalcDmQtyByWaveId(string waveId)
        {
            var vOrders = _repo.GetByQuery<v_shipping_list>(p => p.WAVE_ID == waveId);
            // CheckMsg is given the failure condition, here a null or empty order list for the
            // wave.
            CommonMethod.CheckMsg(vOrders == null || !vOrders.Any(), C.R($"波次单{waveId}未查询到出库单,请检查!"));
            //直接计算出单
            List<object> vOrdersWithDM = new List<object>();
            // If even one order already has SO_UDF21, only those orders are returned, with their
            // stored SO_UDF21/SO_UDF22, and no rule is evaluated. For example, a wave of three
            // orders where one carries SO_UDF21 yields one entry, and the other two are dropped.
            if (vOrders.Any(p => !string.IsNullOrEmpty(p.SO_UDF21)))
            {
                vOrders = vOrders.Where(p => !string.IsNullOrEmpty(p.SO_UDF21)).ToList();
                foreach (var item in vOrders)
                {
                    vOrdersWithDM.Add(new { orderId = item.SHIPPING_ORDER_ID, dmNumber=item.SO_UDF21, dmQty=item.SO_UDF22 });
                }
                return vOrdersWithDM;
            }
            //取适用的规则
            var now = DateTime.Now;
            // A rule is in force when IS_ACTIVE is "Y" and the current time lies between
            // START_DATE and END_DATE, both ends inclusive.
            var dmRules = _repo.GetByQuery<tt_dalbedex_dm_rule>(p => p.IS_ACTIVE == "Y" && p.START_DATE <= now && now <= p.END_DATE);
            // Exactly one rule may be in force. Zero rules or two or more both fail this check.
            CommonMethod.CheckMsg(dmRules == null || !dmRules.Any() || dmRules.Count > 1, C.R("DM规则有误,请检查!"));
            var dmRule = dmRules.First();
            List<tt_dalbedex_dm_rule_detail> dmRuleDetails = null;
            // Only the two SKU-based types need detail rows, so for ByOrder dmRuleDetails stays
            // null and is never read.
            if (dmRule.TYPE_SC == "ByOrderLimitSku" || dmRule.TYPE_SC == "ByOrderLimitSkuCount")
            {
                dmRuleDetails = _repo.GetByQuery<tt_dalbedex_dm_rule_detail>(p => p.RULE_ID == dmRule.RULE_ID);
                CommonMethod.CheckMsg(dmRuleDetails == null || !dmRuleDetails.Any(), C.R("DM规则明细有误,请检查!"));
            }
            // TYPE_SC picks the calculator, and any unknown value goes to CheckMsg with a true
            // condition.
            switch (dmRule.TYPE_SC)
            {
                case "ByOrder":
                    vOrdersWithDM = CalcDmByOrder(dmRule, vOrders);
                    break;
                case "ByOrderLimitSku":
                    vOrdersWithDM = CalcByOrderLimitSku(dmRule, vOrders, dmRuleDetails);
                    break;
                case "ByOrderLimitSkuCount":
                    vOrdersWithDM = CalcByOrderLimitSkuCount(dmRule, vOrders, dmRuleDetails);
                    break;
                default:
                    CommonMethod.CheckMsg(true, C.R("DM规则类型有误,请检查!"));
                    break;
            }
            return vOrdersWithDM;
        }
        /// <summary>
        /// An order gets a DM only if it holds every rule SKU with a summed quantity of at least
        /// SKU_ORDER_QTY. dmQty adds up floor(orderQty / SKU_ORDER_QTY) * DM_QTY over the detail
        /// rows. If GetDecDivide returns the quotient, details A(min 2, DM 1) and B(min 3, DM 2)
        /// with an order of A=5, B=3 give 2*1 + 1*2 = 4.
        /// </summary>
        private List<object> CalcByOrderLimitSkuCount(tt_dalbedex_dm_rule dmRule, List<v_shipping_list> vOrders, List<tt_dalbedex_dm_rule_detail> dmDetailList)
        {
            List<object> vOrdersWithDM = new List<object>();
            var shopCodes = string.IsNullOrEmpty(dmRule.SHOP_CODE) ? new List<string>() : dmRule.SHOP_CODE.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            var orderSources = string.IsNullOrEmpty(dmRule.SHIPPING_ORDER_SOURCE_SC) ? new List<string>() : dmRule.SHIPPING_ORDER_SOURCE_SC.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            var skuIds = dmDetailList.Select(p => p.SKU_ID).Distinct().ToList();
            //明细
            var shippingOrderDetails = GetShippingOrderDetailByOrderIds(vOrders.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList());
            foreach (var order in vOrders)
            {
                if (!DmRuleCheck(dmRule, shopCodes, orderSources, order))
                {
                    continue;
                }
                //明细
                var orderDetailsTmp = shippingOrderDetails.Where(p => p.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();
                // A missing SKU or a short quantity stops the detail loop and leaves the order
                // out, even if earlier SKUs had already added to dmQty.
                bool IsDm = true;
                decimal dmQty = 0;
                foreach (var dmDetail in dmDetailList)
                {
                    var detailList = orderDetailsTmp.Where(p => p.SKU_ID == dmDetail.SKU_ID).ToList();
                    if (detailList == null || !detailList.Any())
                    {
                        IsDm = false;
                        break;
                    }
                    // Several lines of the same SKU are summed, and a null ORDER_QTY counts as 0.
                    var skuOrderQty = detailList.Sum(p => p.ORDER_QTY.GetValueOrDefault());
                    //商品订购数<最低订购数
                    if (skuOrderQty < dmDetail.SKU_ORDER_QTY)
                    {
                        IsDm = false;
                        break;
                    }
                    //实际DM数量每次累加计算
                    dmQty = dmQty + Math.Floor(CommonMethod.GetDecDivide(skuOrderQty, dmDetail.SKU_ORDER_QTY)) * dmDetail.DM_QTY.GetValueOrDefault();
                }
                if (IsDm)
                {
                    vOrdersWithDM.Add(new { orderId = order.SHIPPING_ORDER_ID, dmNumber = dmRule.DM_NAME, dmQty = dmQty });
                }
            }
            return vOrdersWithDM;
        }

        /// <summary>
        /// Returns the detail lines of every order whose SHIPPING_ORDER_ID is in orderIds, for the
        /// calculators to split per order.
        /// </summary>
        public List<shipping_order_detail> GetShippingOrderDetailByOrderIds(List<string> orderIds)
        {
            return _repo.GetByQuery<shipping_order_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID), true, true);
        }

        /// <summary>
        /// An order qualifies when every SKU in the rule details appears among its lines, whatever
        /// the quantity, and it then gets the fixed dmRule.QTY. With rule SKUs {A,B}, an order with
        /// A, B and C qualifies, while an order with only A does not.
        /// </summary>
        private List<object> CalcByOrderLimitSku(tt_dalbedex_dm_rule dmRule, List<v_shipping_list> vOrders, List<tt_dalbedex_dm_rule_detail> dmDetailList)
        {
            List<object> vOrdersWithDM = new List<object>();
            var shopCodes = string.IsNullOrEmpty(dmRule.SHOP_CODE) ? new List<string>() : dmRule.SHOP_CODE.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            var orderSources = string.IsNullOrEmpty(dmRule.SHIPPING_ORDER_SOURCE_SC) ? new List<string>() : dmRule.SHIPPING_ORDER_SOURCE_SC.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            var skuIds = dmDetailList.Select(p => p.SKU_ID).Distinct().ToList();
            //明细
            var shippingOrderDetails = GetShippingOrderDetailByOrderIds(vOrders.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList());
            foreach (var order in vOrders)
            {
                if (!DmRuleCheck(dmRule, shopCodes, orderSources, order))
                {
                    continue;
                }
                //明细
                var orderDetailsTmp = shippingOrderDetails.Where(p => p.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();
                var orderSkuIds = orderDetailsTmp.Select(p => p.SKU_ID).Distinct().ToList();
                // Despite its name, dmQty holds the rule SKUs missing from this order, so an empty
                // list means all of them are present.
                var dmQty = skuIds.Where(p => !orderSkuIds.Contains(p)).ToList();
                if (dmQty == null || !dmQty.Any())
                {
                    vOrdersWithDM.Add(new { orderId = order.SHIPPING_ORDER_ID, dmNumber = dmRule.DM_NAME, dmQty = dmRule.QTY });
                    continue;
                }
            }
            return vOrdersWithDM;
        }
        /// <summary>
        /// Every order that passes DmRuleCheck gets the rule's fixed QTY, with no look at its
        /// lines.
        /// </summary>
        private List<object> CalcDmByOrder(tt_dalbedex_dm_rule dmRule, List<v_shipping_list> vOrders)
        {
            List<object> vOrdersWithDM = new List<object>();
            var shopCodes = string.IsNullOrEmpty(dmRule.SHOP_CODE) ? new List<string>() : dmRule.SHOP_CODE.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            var orderSources = string.IsNullOrEmpty(dmRule.SHIPPING_ORDER_SOURCE_SC) ? new List<string>() : dmRule.SHIPPING_ORDER_SOURCE_SC.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (var item in vOrders)
            {
                if (DmRuleCheck(dmRule, shopCodes, orderSources, item))
                {
                    vOrdersWithDM.Add(new { orderId = item.SHIPPING_ORDER_ID, dmNumber=dmRule.DM_NAME, dmQty=dmRule.QTY });
                }
            }
            return vOrdersWithDM;
        }
        /// <summary>
        /// Returns false at the first filter that fails. An empty shop-code or source list imposes
        /// no restriction, but an empty SO_UDF4 always rejects the order. The lists come from comma
        /// splits without trimming, so "A, B" yields " B", which does not equal "B".
        /// </summary>
        private bool DmRuleCheck(tt_dalbedex_dm_rule dmRule, List<string> shopCodes, List<string> orderSources, v_shipping_list order)
        {
            if (string.IsNullOrEmpty(order.SO_UDF4))
            {
                return false;
            }
            //专卖店编号
            if (shopCodes != null && shopCodes.Any() && !shopCodes.Contains(order.SO_UDF4))
            {
                return false;
            }
            //订单来源编码
            if (orderSources != null && orderSources.Any() && !orderSources.Contains(order.SHIPPING_ORDER_SOURCE_SC))
            {
                return false;
            }
            //订单金额下限
            if (dmRule.ORDER_AMOUNT_FLOOR.GetValueOrDefault() > 0)
            {
                // The floor applies only when it is above 0, and a null TOTAL_AMOUNT counts as 0.
                // With a floor of 100, totals of 99.5 or null are both rejected.
                if (order.TOTAL_AMOUNT.GetValueOrDefault() < dmRule.ORDER_AMOUNT_FLOOR.GetValueOrDefault())
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Clears the stored DM number and quantity on the order's shipping_udf row, and does
        /// nothing if there is no row. Once cleared, the order no longer takes the stored-value
        /// branch of CalcDmQtyByWaveId.
        /// </summary>
        public void CancelDM(string orderId)
        {
            var udf = _repo.Get<shipping_udf>(p => p.SHIPPING_ORDER_ID == orderId, false);
            if (udf == null)
            {
                return;
            }
            udf.SO_UDF21 = null;
            udf.SO_UDF22 = null;
            AutoFillModelData(udf);
            _repo.Update(udf);
            // Commits through _unitofWork, not the unitOfWorkWrap used by SyncDmRule.
            _unitofWork.Commit();
        }

        public static readonly string invStr = "SELECT * FROM @_@.VINV_LOT_LOC_LPN_CASE WHERE AVAILABLE_QTY>0  OR HOLD_QTY>0";
        public static readonly string shippedStr = "SELECT * FROM @_@.V_SHIPPING_DETAIL_LIST";
        public static readonly string locStr = "SELECT * FROM @_@.LOCATION";
        public static readonly string lpnStr = "SELECT COUNT(*) FROM @_@.LPN";
        public static readonly string lpnpackqtyStr = "SELECT * FROM @_@.pack_detail pd WHERE pd.PACK_LEVEL='4'";

        /// <summary>
        /// Holds three order-type strings as plain properties, with no logic of its own.
        /// </summary>
        public class YN_ORDER_TYPE
        {
            public string ORDER_TYPE_SYS { get; set; }
            public string ORDER_TYPE { get; set; }
            public string ORDER_TYPE_SC { get; set; }
        }

        /// <summary>
        /// Nullable decimals for volume, weights, tonnage totals, unit price and amount, with no
        /// logic here, so a null means the value was not given.
        /// </summary>
        public class CostPrice
        {
            public decimal? volume { get; set; }
            public decimal? gross_weight { get; set; }
            public decimal? net_weight { get; set; }
            public decimal? total_gross_weight { get; set; }
            public decimal? total_net_weight { get; set; }
            public decimal? total_volume_ton { get; set; }
            public decimal? total_gross_weight_ton { get; set; }
            public decimal? total_net_weight_ton { get; set; }
            public decimal? unit_price { get; set; }
            public decimal? amount_price { get; set; }
        }
    }
}
