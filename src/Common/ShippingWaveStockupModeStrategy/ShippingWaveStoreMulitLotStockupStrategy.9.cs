/*
 * Builds stock-up summary rows for a wave's shipping details, one per SKU and customer (and per
 * unit of measure unless distributing by pick unit), and stores the per-SKU and per-customer
 * detail maps on the lot group being processed. Alongside, it builds SQL filter and ordering text
 * to query candidate inventory for one or several SKUs, and sets the template's store-execution
 * priority string from pack size and location lists. It also finds, per SKU, the locations holding
 * its earliest-expiring stock. State shared through the instance includes customerIds, which the
 * summary step resets and refills, and Template.STORE_EXCUTE_PRIORITY, which the priority check
 * rewrites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Applications.FrameWorkCore.DataAccess.Engine;
using Quantum.Framework;
using Quantum.Framework.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Common;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// Runs in two passes. The first turns each SKU's shipping details into stock-up rows and
        /// fills two maps: SKU to customer to details, and customer to details across all SKUs. The
        /// second fills in names, priority and pallet quantity on every row. The maps are then
        /// stored on lotGroupInfo, which is changed in place.
        /// </summary>
        private List<WaveOrderStockupDetail> GetSummaryDetailGroupCustomer(Dictionary<string, List<v_shipping_detail_list>> skuOrderDetails,
            ref LotGroupInfo lotGroupInfo)
        {
            // Reset on every call, so customerIds holds only the customers of this call's details,
            // in the order each is first met.
            this.customerIds = new List<string>();
            List<WaveOrderStockupDetail> waveOrderStockupDetail = new List<WaveOrderStockupDetail>();
            var customerOrderDetailMap =
                new Dictionary<string, Dictionary<string, List<v_shipping_detail_list>>>();
            Dictionary<string, List<v_shipping_detail_list>> customerDetailMap = new Dictionary<string, List<v_shipping_detail_list>>();
            // SKU keys come from a dictionary, so the later Add into customerOrderDetailMap under
            // the same key cannot meet a duplicate.
            foreach (var keyValuePair in skuOrderDetails) {
                //根据lotvalue 预处理出货明细
                this.PreProcessSkuDetails(keyValuePair.Key, keyValuePair.Value, lotGroupInfo.LotValue);
                var skuCustomerOrderDetails = new Dictionary<string, List<v_shipping_detail_list>>();
                //根据客户分组
                var skuCustomerGroups=keyValuePair.Value.GroupBy(n => n.CUSTOMER_ID);

                foreach (var customer in skuCustomerGroups) {
                    // The pack is read from the first row of the customer group only, so all rows
                    // of that customer and SKU are treated as sharing one pack.
                    var packid = customer.First().PACK_ID;
                    // Without pick-unit distribution, a customer gets one row per UOM_ID; with it,
                    // one row for the customer covering all units.
                    if (!IsDistributeByPickUnit) {
                        var orderGroup = customer.GroupBy(n => n.UOM_ID);
                        foreach (var uom in orderGroup) {
                            
                            // 这里原始数量，不需要减去已出库的量
                            var origQty=
                                uom.Sum(m => (m.ALLOCATED_QTY + m.PICKED_QTY + m.SHIPPED_QTY)).GetValueOrDefault();
                            var stockQty=uom.Sum(m => m.STOCKUP_QTY).GetValueOrDefault();
                            // The distributed quantity is the larger of what is already committed
                            // and what is stocked up. Example: allocated 5, picked 3, shipped 2
                            // give 10; stock-up 12 gives 12.
                            var distributeQty = Math.Max(origQty ,stockQty);
                            var uomId = uom.Key;

                            waveOrderStockupDetail.Add(new WaveOrderStockupDetail()                             {
                                WAVE_ID = service.Order.WAVE_ID,
                                CUSTOMER_ID = customer.Key,
                                PACK_ID = packid,
                                UOM_ID = uomId,
                                SKU_ID = keyValuePair.Key,
                                ORIGINAL_QTY = uom.Sum(m => m.ORDER_QTY),
                                DISTRIBUTED_QTY = distributeQty,
                                ORDER_DATE2 = uom.Min(m => m.ORDER_DATE)
                            });
                        }
                    } else {
                        //这里原始数量，不需要减去已出库的量
                         var origQty=
                             customer.Sum(m => (m.ALLOCATED_QTY + m.PICKED_QTY + m.SHIPPED_QTY)).GetValueOrDefault();
                         var stockQty=customer.Sum(m => m.STOCKUP_QTY).GetValueOrDefault();
                         // Same rule as the per-unit branch, summed over every unit of the
                         // customer, with no UOM_ID set on the row.
                         var qty = Math.Max(origQty ,stockQty);
   

                        waveOrderStockupDetail.Add(new WaveOrderStockupDetail()                        {
                            WAVE_ID = service.Order.WAVE_ID,
                            CUSTOMER_ID = customer.Key,
                            PACK_ID = packid,
                            SKU_ID = keyValuePair.Key,
                            ORIGINAL_QTY = customer.Sum(m => m.ORDER_QTY),
                            DISTRIBUTED_QTY = qty,
                            ORDER_DATE2 = customer.Min(m => m.ORDER_DATE)
                        });
                    }

                    var customerDetail = customer.ToList();
                    skuCustomerOrderDetails.Add(customer.Key, customerDetail);
                    //汇总sku客户对应的出货详情
                    if (!customerDetailMap.ContainsKey(customer.Key)) {
                        customerDetailMap.Add(customer.Key, new List<v_shipping_detail_list>());
                    }

                    customerDetailMap[customer.Key].AddRange(customerDetail);
                    if (!customerIds.Contains(customer.Key)) {
                        customerIds.Add(customer.Key);
                    }
                }

                customerOrderDetailMap.Add(keyValuePair.Key, skuCustomerOrderDetails);
            }


            foreach (var waveCustomerOrderDetail in waveOrderStockupDetail)
            {
                // Customer lookup may find nothing; name and priority then stay unset.
                var customer = Customers.FirstOrDefault(n => n.CUSTOMER_ID == waveCustomerOrderDetail.CUSTOMER_ID);
                var sku = ownerInfo.GetSku(this.SkuOwnerId, waveCustomerOrderDetail.SKU_ID, false);
                var skuRule = ownerInfo.GetSkuRule(this.SkuOwnerId, waveCustomerOrderDetail.SKU_ID);

                // WAVE_ID was already set when the row was built; it is written again together
                // with owner and SKU owner so every row carries all three.
                waveCustomerOrderDetail.WAVE_ID = this.service.Order.WAVE_ID;
                waveCustomerOrderDetail.OWNER_ID = this.Owner.OWNER_ID;
                waveCustomerOrderDetail.SKU_OWNER_ID = this.SkuOwnerId;


                if (customer != null)
                {
                    waveCustomerOrderDetail.CUSTOMER_NAME = customer.CUSTOMER_NAME;
                    waveCustomerOrderDetail.ORDER_PRIOR = customer.ORDER_PRIOR;
                }

                if (sku != null)
                {
                    waveCustomerOrderDetail.SKU_NAME = sku.SKU_NAME;
                }

                // Pallet quantity is only filled when the SKU has a rule and the pack initialised
                // for this row has an LPN-level pack; otherwise PALLET_QTY keeps its default.
                if (skuRule != null  ) {
                    //计算托数量
                    this.skuPackService.Init(waveCustomerOrderDetail.PACK_ID);
                    if (this.skuPackService.LpnPack != null)
                    {
                        waveCustomerOrderDetail.PALLET_QTY = this.skuPackService.LpnPack.PACK_QTY;
                    }

                }
            }

            // Both maps are non-null here, so the lot group's previous values are always replaced.
            this.FillLotGroupInfo(lotGroupInfo, customerOrderDetailMap, customerDetailMap);
            return waveOrderStockupDetail;
        }


        /// <summary>
        /// Does nothing here; subclasses can override it to reshape a SKU's details for the given
        /// lot value before they are grouped by customer.
        /// </summary>
        protected virtual void PreProcessSkuDetails(string skuId,List<v_shipping_detail_list> details,
            LotAttributeValue lotAttributeValue)
        {

        }


        /// <summary>
        /// Lot attribute data plus a UniqueKey, which LotGroupInfo exposes as its GroupKey.
        /// </summary>
        protected class LotAttributeValue
        {
            public LotAttributeDTO Lot { get; set; }
            public List<string> ValueFields { get; set; }
            public string UniqueKey { get; set; }
        }

        /// <summary>
        /// The SKU list and the SKU-to-details map are computed lazily from OrderDetails on first
        /// read and then cached. Setting OrderDetails after either has been read does not refresh
        /// them.
        /// </summary>
        private class LotGroupInfo
        {
            public LotAttributeValue LotValue { get; set; }

            public string GroupKey
            {
                get
                {
                    // With no lot value, the group key is the empty string.
                    if (this.LotValue != null)
                    {
                        return this.LotValue.UniqueKey;
                    }

                    return string.Empty;
                }
            }


            private List<string> skuIds;

            //List Sku OrderDetail
            private Dictionary<string, List<v_shipping_detail_list>> skuOrderDetails;

            //Sku ID List
            public List<string> SkuIds
            {
                get
                {
                    // Stays null while SkuOrderDetails is null, and is rebuilt on a later read
                    // once details become available.
                    if (skuIds == null && this.SkuOrderDetails != null)
                    {
                        this.skuIds = this.SkuOrderDetails.Keys.ToList();
                    }

                    return skuIds;
                }
            }

            //Sku OrderD etails
            public Dictionary<string, List<v_shipping_detail_list>> SkuOrderDetails
            {
                get
                {
                    if (this.skuOrderDetails == null && this.OrderDetails != null)
                    {
                        // Groups the flat detail list by SKU_ID. Example: rows for SKUs A, B, A
                        // give A with two rows and B with one.
                        this.skuOrderDetails = OrderDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                    }

                    return skuOrderDetails;
                }
            }

            public List<v_shipping_detail_list> OrderDetails { get; set; }

            public Dictionary<string, List<vinventory>> SkuInvs { get; set; }
            public List<KeyValuePair<vinventory, decimal>> SkuInvOrgQty { get; set; }
            public Dictionary<string, SkuInv> SkuInvSummarys { get; set; }
            
            public Dictionary<string, Dictionary<string, List<v_shipping_detail_list>>> SkuCustomerOrderDetails
            {
                get;
                set;
            }

            public Dictionary<string, List<v_shipping_detail_list>> CustomerOrderDetailMap { get; set; }

            /// <summary>
            /// sku备货顺序
            /// </summary>
            public Dictionary<string, List<string>> SkuStockUPSort { get; set; }
        }

        /// <summary>
        /// A null argument leaves the matching property of the lot group as it was.
        /// </summary>
        private void FillLotGroupInfo(LotGroupInfo lotGroupInfo, 
            Dictionary<string, Dictionary<string, List<v_shipping_detail_list>>> skuCustomerOrderDetails = null, 
            Dictionary<string, List<v_shipping_detail_list>> customerOrderDetailMap = null)
        {
            if(skuCustomerOrderDetails!=null)
            lotGroupInfo.SkuCustomerOrderDetails = skuCustomerOrderDetails;
            if (customerOrderDetailMap != null)
            lotGroupInfo.CustomerOrderDetailMap = customerOrderDetailMap;
        }

        public class SkuInv
        {
            public string SKU_ID { get; set; }
            public decimal? AVAILABLE_QTY { get; set; }
        }
        public class SkuUsed
        {
            public string SKU_ID { get; set; }
            public decimal? ORIGINAL_QTY { get; set; }
            public decimal? STOCKUP_QTY { get; set; }
            public decimal? DISTRIBUTED_QTY { get; set; }
        }

        public class SkuStockupInfos
        {
            public string SkuId { get; set; }
            public List<WaveOrderStockupDetail> CusotmerDetails { get; set; }

            public List<v_shipping_detail_list> ShippingDetails { get; set; }

            public List<vinventory> Invs { get; set; }
        }

        public class SkuRuleIdInfo
        {
            public string ALLOCATE_RULE_ID { get; set; }
            public string ROTATION_RULE_ID { get; set; }
        }

        public class SkuRuleIdDetailInfo
        {
            public List<string> SKU_ID_LIST { get; set; }
            public bool? IS_Allocate_Strategy_First { get; set; }
            public List<rotation_rule_detail> ROTATION_RULE_DETAIL_LIST { get; set; }
        }

        private class StockupGroupInfo
        {
            public string LOC { get; set; }

            public string LPN_ID { get; set; }

            public string UniqueKey { get; set; }
        }



        /// <summary>
        /// Returns empty text for a null value. Dates are formatted as year/month/day with a
        /// 24-hour time, and other values through ToString. The text from the second
        /// RenRepSearchWhere call is appended to the first, and the second call is passed the first
        /// call's text.
        /// </summary>
        private string  RenInventoryWhere(string field, object val) {
            if (val is null) {
                return string.Empty;
            }
            string valStr = null;
            if (val is DateTime || val is DateTime?) {
                valStr = Convert.ToDateTime(val).ToString("yyyy/MM/dd HH:mm:ss");
            } else {
                valStr = val.ToString();
            }
            var resultStr = RenRepSearchWhere<inv_lot_loc_lpn_case>(field, valStr.ToString(), "");
            resultStr += RenRepSearchWhere<lot_attribute>(field, valStr, resultStr);
            return resultStr;
        }

        /// <summary>
        /// Returns the given inventory list unchanged on every path; its effect is on
        /// Template.STORE_EXCUTE_PRIORITY, which is emptied first and then possibly set from system
        /// setting SYS-10203 or the built-in default.
        /// </summary>
        public List<vinventory> CheckInvStocupOrder( List<vinventory> vinventories, decimal qty,string packid,List<string> piceloc,List<string> casepiceloc,List<string> stargeloc,
            List<string> firstloc)
        {
            //单件小于一托
            Template.STORE_EXCUTE_PRIORITY = "";
            // Reads the pack-level-4 quantity for the pack. The quantity is null when no such row
            // exists.
            var packqty = repo
                    .GetQueryableByQuery<pack_detail>(d => d.PACK_LEVEL == "4" && d.PACK_ID==packid, false)
                    .FirstOrDefault()?.PACK_QTY;
            // When no level-4 pack row exists, packqty is null, the comparison is false, and the
            // else branch always sets the priority. Example: pack 24 and qty 30 take this branch;
            // qty 10 takes the else branch.
            if (packqty <= qty)
            {
                // The priority is set here only if some pick or case-pick location is among the
                // first locations and none of the stargeloc locations is. Otherwise it stays
                // empty.
                if ((piceloc.FindAll(d => firstloc.Contains(d)).Count > 0 || casepiceloc.FindAll(d => firstloc.Contains(d)).Count > 0) && stargeloc.FindAll(d => firstloc.Contains(d)).Count == 0)
                {
                    var ruleset=CacheMethod.GetSysSetting("SYS-10203", unity);
                    if (ruleset != null && !string.IsNullOrEmpty(ruleset.VALUE)) {
                        this.Template.STORE_EXCUTE_PRIORITY = ruleset.VALUE;
                    } else {
                        this.Template.STORE_EXCUTE_PRIORITY = "4,6,1,2,3,5,7";
                    }
                    return vinventories;
                }
            }
            else
            {
                var ruleset = CacheMethod.GetSysSetting("SYS-10203", unity);
                if (ruleset != null && !string.IsNullOrEmpty(ruleset.VALUE))
                {
                    this.Template.STORE_EXCUTE_PRIORITY = ruleset.VALUE;
                }
                else
                {
                    this.Template.STORE_EXCUTE_PRIORITY = "4,6,1,2,3,5,7";
                }
                return vinventories;
            }
            return vinventories;
        }

        /// <summary>
        /// 获取拼批分配实库存集合
        /// </summary>
        /// <param name="skuId">货品</param>
        /// <param name="strategyFirst">分配策略是否优先</param>
        /// <param name="rotationRuleList">轮转规则</param>
        /// <param name="lot">批次属性</param>
        /// <returns></returns>
        public List<vinventory> GetVinventory(string skuId, string strategyFirst, List<rotation_rule_detail> rotationRuleList, LotAttributeDTO lot = null)
        {
            var sql = string.Empty;
            // Each location usage is wrapped in single quotes with embedded quotes doubled, then
            // joined by commas; the trailing comma is trimmed.
            if ((LocUsages).Count > 0)
            {
                var locusage = LocUsages;
                var loctypes = string.Empty;
                locusage.ForEach(x =>
                {
                    loctypes += "'" + (x ?? string.Empty).Replace("'", "''") + "',";
                });

                if (!string.IsNullOrEmpty(loctypes))
                {
                    sql += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", loctypes.TrimEnd(','));
                }
            }
            if ((LocGroups).Count > 0)
            {
                // Location groups are joined by CommonMethod.GetSqlIn, and this format supplies
                // only the outer quotes.
                sql += string.Format(" AND LOCATION.LOC_GROUP IN ('{0}') ", CommonMethod.GetSqlIn(LocGroups));
            }

            if (lot == null)
            {
                // Without a lot filter, only inventory whose SKU_PROPERTY is 'OK' is included.
                sql += " AND  LOT_ATTRIBUTE.SKU_PROPERTY='OK' ";
            }
            else
            {
                // With a lot filter, the condition comes from InvConditionManager, with the LOT
                // property mapped to the lot_attribute table.
                var whereManager = unity.Resolve<InvConditionManager>();
                whereManager.SetConditions(new InvConditionOption()
                {
                    LOT = lot,
                    PROPERY_TABLE_NAME_MAP = new Dictionary<string, string>()
                    {
                        {"LOT","lot_attribute" }
                    }
                });
                sql += " AND  " + whereManager.GetWhere();
            }

            #region 规则排序
            string ruleOrder = string.Empty;
            if (rotationRuleList.Count > 0)
            {
                ruleOrder = CommonMethod.RotationRuleList2Sql(rotationRuleList);
            }
            // Base ordering: smallest remaining quantity first (inventory less allocated, picked,
            // put-away, held and taken-up), then nearest by coordinate distance, then logical
            // location.
            string strengthOrder = "  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC ";
            if (!string.IsNullOrEmpty(ruleOrder))
            {
                // "Y" puts the base ordering ahead of the rotation-rule ordering; any other value,
                // including null, puts the rotation rules first.
                if (strategyFirst == "Y")
                {
                    ruleOrder = string.Format(" ORDER BY {0},{1}", strengthOrder, ruleOrder);
                }
                else
                {
                    ruleOrder = string.Format(" ORDER BY {0},{1}", ruleOrder, strengthOrder);
                }
            }
            else
            {
                ruleOrder = string.Format(" ORDER BY {0} ", strengthOrder);
            }
            #endregion
            // Single-SKU form: the filter and ORDER BY text is passed to the GETMANUALALLOCATE
            // query template for this owner and SKU.
            var sqlStr = DBSql.GetOutBoundSql("GETMANUALALLOCATE", unitofWork.DataContext.Database, Owner.OWNER_ID, skuId, sql + ruleOrder);
            var vinventory = CommonMethod.GetDataObjectList<vinventory>(unitofWork.DataContext, sqlStr);

            LogEx.LogInfo("备货库存:" + sqlStr);
            // The raw SQL is logged before Filters is applied to the result.
            return Filters(vinventory);

        }

        /// <summary>
        /// 获取拼批分配实库存集合
        /// </summary>
        /// <param name="skuIds">货品集合</param>
        /// <param name="strategyFirst">分配策略是否优先</param>
        /// <param name="rotationRuleList">轮转规则</param>
        /// <param name="lot">批次属性</param>
        /// <returns></returns>
        public List<vinventory> GetVinventory(List<string> skuIds, string strategyFirst, List<rotation_rule_detail> rotationRuleList, LotAttributeDTO lot = null)
        {
            // Builds the same filter and ordering as the single-SKU overload; only the query
            // builder differs, taking the whole SKU list.
            var sql = string.Empty;
            if ((LocUsages).Count > 0)
            {
                var locusage = LocUsages;
                var loctypes = string.Empty;
                locusage.ForEach(x =>
                {
                    loctypes += "'" + (x ?? string.Empty).Replace("'", "''") + "',";
                });

                if (!string.IsNullOrEmpty(loctypes))
                {
                    sql += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", loctypes.TrimEnd(','));
                }
            }
            if ((LocGroups).Count > 0)
            {
                sql += string.Format(" AND LOCATION.LOC_GROUP IN ('{0}') ", CommonMethod.GetSqlIn(LocGroups));
            }

            if (lot == null)
            {
                sql += " AND  LOT_ATTRIBUTE.SKU_PROPERTY='OK' ";
            }
            else
            {
                var whereManager = unity.Resolve<InvConditionManager>();
                whereManager.SetConditions(new InvConditionOption()
                {
                    LOT = lot,
                    PROPERY_TABLE_NAME_MAP = new Dictionary<string, string>()
                    {
                        {"LOT","lot_attribute" }
                    }
                });
                sql += " AND  " + whereManager.GetWhere();
            }
            #region 规则排序
            string ruleOrder = string.Empty;
            if (rotationRuleList.Count > 0)
            {
                ruleOrder = CommonMethod.RotationRuleList2Sql(rotationRuleList);
            }
            string strengthOrder = "  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC ";
            if (!string.IsNullOrEmpty(ruleOrder))
            {
                if (strategyFirst == "Y")
                {
                    ruleOrder = string.Format(" ORDER BY {0},{1}", strengthOrder, ruleOrder);
                }
                else
                {
                    ruleOrder = string.Format(" ORDER BY {0},{1}", ruleOrder, strengthOrder);
                }
            }
            else
            {
                ruleOrder = string.Format(" ORDER BY {0} ", strengthOrder);
            }
            #endregion
            // The owner, the SKU list and the combined filter and order text go to
            // GetManualAllocate.
            var sqlStr = DBSql.GetManualAllocate(Owner.OWNER_ID, skuIds, sql + ruleOrder);
            var vinventory = CommonMethod.GetDataObjectList<vinventory>(unitofWork.DataContext, sqlStr);

            LogEx.LogInfo("备货库存:" + sqlStr);

            return Filters(vinventory);

        }

        /// <summary>
        /// For each SKU, returns the distinct locations whose stock expires on the earliest
        /// calendar day found. A SKU with no dated stock maps to an empty list.
        /// </summary>
        public Dictionary<string, List<string>> InitSkuStocupSort(Dictionary<string, List<vinventory>> vinventories)
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            foreach (var item in vinventories)
            {
                // Null expiry dates sort before dated ones, so the first dated row is found by
                // skipping them rather than by taking the first row.
                var inventories = item.Value.OrderBy(d => d.EXPIRE_DATE).ToList();
                // Dates are compared as day strings, so times on the same day count as equal.
                // Example: 2 a.m. and 6 p.m. on the same day both match.
                var earliest = inventories.FirstOrDefault(d => d.EXPIRE_DATE.HasValue)?.EXPIRE_DATE.Value.ToString("yyyy-MM-dd");
                if (earliest == null)
                {
                    result.Add(item.Key, new List<string>());
                }
                else
                {
                    // Example: locations L1 and L2 with the earliest date and L3 with a later one
                    // give L1 and L2, each listed once.
                    var locs = inventories.FindAll(d => d.EXPIRE_DATE.HasValue && d.EXPIRE_DATE.Value.ToString("yyyy-MM-dd") == earliest).Select(d => d.LOC).Distinct().ToList();
                    result.Add(item.Key, locs);
                }
            }
            return result;
        }

    }
}
