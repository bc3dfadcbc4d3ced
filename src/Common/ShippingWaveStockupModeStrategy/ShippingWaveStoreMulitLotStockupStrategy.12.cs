/*
 * Builds the inventory queries for a store mixed-lot stockup strategy and holds the helper types
 * it uses. The two GetVinventory overloads build an extra SQL clause that filters by location
 * usage, location group and either a lot's attributes or an OK SKU property. They order results by
 * remaining quantity, distance and optional rotation rules, run the query for one or several SKUs,
 * log it, and pass the rows through Filters. CheckInvStocupOrder only sets
 * Template.STORE_EXCUTE_PRIORITY from a system setting, depending on case-pack size and where
 * stock is first allocated. InitSkuStocupSort maps each SKU to the locations holding its
 * earliest-expiring stock.
 */
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Core.SqlEx;
using Quantum.Framework.DataContracts;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.Core;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Contract.Config;
using SCM.WMS7.Contract.Wave.ShippingWave;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Shipping;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.ServiceModel;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// 门店混批备货策略
    /// </summary>
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// 批次属性值
        /// </summary>
        protected class LotAttributeValue
        {
            /// <summary>
            /// 批次属性值
            /// </summary>
            public LotAttributeDTO Lot { get; set; }
            /// <summary>
            /// 要展示的字段
            /// </summary>
            public List<String> ValueFields { get; set; }
            /// <summary>
            /// 唯一键
            /// </summary>
            public string UniqueKey { get; set; }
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
            if ((LocUsages).Count > 0)
            {
                var locusage = LocUsages;
                var loctypes = string.Empty;
                locusage.ForEach(x =>
                {
                    // Each usage is wrapped in single quotes with embedded quotes doubled, and
                    // null becomes an empty literal. For example, O'Brien becomes 'O''Brien', and
                    // the trailing comma is trimmed when the list is placed in the IN clause.
                    loctypes += "'" + (x ?? string.Empty).Replace("'", "''") + "',";
                });

                if (!string.IsNullOrEmpty(loctypes))
                {
                    sql += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", loctypes.TrimEnd(','));
                }
            }
            if ((LocGroups).Count > 0)
            {
                // The value returned by CommonMethod.GetSqlIn is placed inside one outer pair of
                // single quotes, so the separators between groups come from that call.
                sql += string.Format(" AND LOCATION.LOC_GROUP IN ('{0}') ", CommonMethod.GetSqlIn(LocGroups));
            }

            // Without a lot, only stock whose SKU property is OK is eligible. With a lot,
            // InvConditionManager builds the lot filter and maps the LOT alias to the
            // lot_attribute table so its columns resolve in the query.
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
            // rotationRuleList must not be null, because Count is read directly. An empty list
            // means no rotation ordering.
            if (rotationRuleList.Count > 0)
            {
                ruleOrder = CommonMethod.RotationRuleList2Sql(rotationRuleList);
            }
            // The first key is the stock still free at the row: INV minus ALLOCATED, PICKED,
            // PUTAWAY, HOLD and TAKEUP. Sorting it ascending takes the smallest remainders first.
            // For example, 10-2-1-0-0-3 gives 4, which sorts before a row with 6. Ties fall to
            // location distance and then the logical location key.
            string strengthOrder = "  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC ";
            if (!string.IsNullOrEmpty(ruleOrder))
            {
                // Only the exact string "Y" puts the quantity and distance order ahead of the
                // rotation rules. Any other value, including null, lets the rotation rules lead.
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
                // With no rotation rules, the quantity, distance and logical-location order is the
                // whole ORDER BY.
                ruleOrder = string.Format(" ORDER BY {0} ", strengthOrder);
            }
            #endregion
            // The filter clause and ORDER BY are appended as one string to the named
            // GETMANUALALLOCATE query for the owner and a single SKU. The filter therefore has to
            // begin with AND, and the ORDER BY has to come last.
            var sqlStr = DBSql.GetOutBoundSql("GETMANUALALLOCATE", unitofWork.DataContext.Database, Owner.OWNER_ID, skuId, sql + ruleOrder);
            var vinventory = CommonMethod.GetDataObjectList<vinventory>(unitofWork.DataContext, sqlStr);

            // The full SQL text is logged after the query has run, so it can be checked against
            // the rows that Filters then narrows.
            LogEx.LogInfo("备货库存:" + sqlStr);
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
            // This overload builds the same filter and ordering as the single-SKU version. Changes
            // to one usually need to be mirrored in the other.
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
            // Unlike the single-SKU overload, the SKU list goes to DBSql.GetManualAllocate, so all
            // listed SKUs come back from one query under the same filter and ordering.
            var sqlStr = DBSql.GetManualAllocate(Owner.OWNER_ID, skuIds, sql + ruleOrder);
            var vinventory = CommonMethod.GetDataObjectList<vinventory>(unitofWork.DataContext, sqlStr);

            LogEx.LogInfo("备货库存:" + sqlStr);

            return Filters(vinventory);

        }

        /// <summary>
        /// 检查是否按整箱备货
        /// </summary>
        /// <param name="vinventories">单个货品库存集合</param>
        /// <param name="qty">货品计划备货数量</param>
        /// <param name="packid">货品对应包装ID</param>
        /// <param name="piceloc">拣选区分配LOC</param>
        /// <param name="casepiceloc">动碰区分配LOC</param>
        /// <param name="stargeloc">存储区分配LOC</param>
        /// <param name="firstloc">库存最先分配的LOC</param>
        /// <returns></returns>
        public List<vinventory> CheckInvStocupOrder(List<vinventory> vinventories, decimal qty, string packid, List<string> piceloc, List<string> casepiceloc, List<string> stargeloc, List<string> firstloc)
        {
            // The priority is cleared first, so it stays empty unless one of the branches below
            // sets it.
            Template.STORE_EXCUTE_PRIORITY = "";
            // PACK_QTY is taken from the level-4 pack detail. If no such row exists, packQty is
            // null, the lifted comparison packQty <= qty is false, and control takes the else
            // branch.
            var packQty = repo.GetQueryableByQuery<pack_detail>(x => x.PACK_LEVEL == "4" && x.PACK_ID == packid, false).FirstOrDefault()?.PACK_QTY;
            if (packQty <= qty)
            {
                // The priority is set here only when the plan covers at least one level-4 pack.
                // Also, the first-allocated locations must include a pick or case-pick location
                // and no storage location. For example, with PACK_QTY 12 and qty 24, a firstloc
                // list holding only storage locations skips this block and leaves the priority
                // empty.
                if ((piceloc.FindAll(d => firstloc.Contains(d)).Count > 0 || casepiceloc.FindAll(d => firstloc.Contains(d)).Count > 0) && stargeloc.FindAll(d => firstloc.Contains(d)).Count == 0)
                {
                    // Setting SYS-10203 supplies the priority list. When the setting is missing or
                    // its VALUE is empty, the fixed list "4,6,1,2,3,5,7" is used instead.
                    var syssetting = CacheMethod.GetSysSetting("SYS-10203", unity);
                    if (syssetting != null)
                    {
                        if (!string.IsNullOrEmpty(syssetting.VALUE))
                        {
                            Template.STORE_EXCUTE_PRIORITY = syssetting.VALUE;
                        }
                        else
                        {
                            Template.STORE_EXCUTE_PRIORITY = "4,6,1,2,3,5,7";
                        }
                    }
                    else
                    {
                        Template.STORE_EXCUTE_PRIORITY = "4,6,1,2,3,5,7";
                    }
                    // The inventory list is returned unchanged. The only effect of this method is
                    // the value left in Template.STORE_EXCUTE_PRIORITY.
                    return vinventories;
                }
            }
            else
            {
                // This branch runs when the planned quantity is below one level-4 pack or no pack
                // quantity was found. For example, with PACK_QTY 12 and qty 10, the priority is
                // always set from SYS-10203 or the fallback list.
                var syssetting = CacheMethod.GetSysSetting("SYS-10203", unity);
                if (syssetting != null)
                {
                    if (!string.IsNullOrEmpty(syssetting.VALUE))
                    {
                        Template.STORE_EXCUTE_PRIORITY = syssetting.VALUE;
                    }
                    else
                    {
                        Template.STORE_EXCUTE_PRIORITY = "4,6,1,2,3,5,7";
                    }
                }
                else
                {
                    Template.STORE_EXCUTE_PRIORITY = "4,6,1,2,3,5,7";
                }
                return vinventories;
            }
            // This is reached only when a full pack fits but the location test failed, so the
            // priority stays empty.
            return vinventories;
        }
        /// <summary>
        /// 分组的信息
        /// </summary>
        private class LotGroupInfo
        {
            /// <summary>
            /// 分组信息的 批次属性Key
            /// </summary>
            public string GroupKey
            {
                // With no LotValue, the key is the empty string, so every such group shares the
                // same key.
                get
                {
                    if (LotValue != null)
                    {
                        return LotValue.UniqueKey;
                    }
                    return string.Empty;
                }
            }
            /// <summary>
            /// 批次属性值
            /// </summary>
            public LotAttributeValue LotValue { get; set; }
            /// <summary>
            /// 波次的库存
            /// </summary>
            public List<v_shipping_detail_list> OrderDetails { get; set; }
            /// <summary>
            /// 货品库存
            /// </summary>
            public Dictionary<string, List<vinventory>> SkuInvs { get; set; }

            /// <summary>
            /// Sku库存的原始数量
            /// </summary>
            public List<KeyValuePair<vinventory, decimal>> SkuInvOrgQty { get; set; }
            /// <summary>
            /// Sku库存汇总
            /// </summary>
            public Dictionary<string, SkuInv> SkuInvSummarys { get; set; }


            /// <summary>
            /// This field caches the per-SKU grouping. It is built once on first read after
            /// OrderDetails is set and is not rebuilt if OrderDetails changes later.
            /// </summary>
            private Dictionary<string, List<v_shipping_detail_list>> skuOrderDetails;
            /// <summary>
            /// 货品订单
            /// </summary>
            public Dictionary<string, List<v_shipping_detail_list>> SkuOrderDetails
            {
                get
                {
                    if (skuOrderDetails == null)
                    {
                        if (OrderDetails != null)
                        {
                            // Order lines are bucketed by SKU_ID, keeping their original order
                            // within each SKU.
                            skuOrderDetails = OrderDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                        }
                    }
                    return skuOrderDetails;
                }
            }
            /// <summary>
            /// This field caches the SKU list taken from the keys of SkuOrderDetails. It stays
            /// null, and is retried on the next read, while OrderDetails is unset.
            /// </summary>
            private List<string> skuIds;
            /// <summary>
            /// 含有的货品
            /// </summary>
            public List<string> SkuIds
            {
                get
                {
                    if (skuIds == null)
                    {
                        if (SkuOrderDetails != null)
                        {
                            skuIds = SkuOrderDetails.Keys.ToList();
                        }
                    }
                    return skuIds;
                }
            }
            /// <summary>
            /// 货品-客户 批次-数量
            /// </summary>
            public Dictionary<string, Dictionary<string, List<v_shipping_detail_list>>> SkuCustomerOrderDetails { get; set; }
            /// <summary>
            /// 客户-形象-货品
            /// </summary>
            public Dictionary<string, List<v_shipping_detail_list>> CustomerOrderDetailMap { get; set; }
            /// <summary>
            /// 货品对应的库存备货顺序
            /// </summary>
            public Dictionary<string, List<string>> SkuStockUPSort { get; set; }
        }
        /// <summary>
        /// 货品可用库存
        /// </summary>
        public class SkuInv
        {
            /// <summary>
            /// 货品
            /// </summary>
            public string SKU_ID { get; set; }
            /// <summary>
            /// 可用库存
            /// </summary>
            public decimal? AVAILABLE_QTY { get; set; }
        }
        /// <summary>
        /// 货品已经用掉的库存
        /// </summary>
        public class SkuUsed
        {
            /// <summary>
            /// 货品
            /// </summary>
            public string SKU_ID { get; set; }
            /// <summary>
            /// 原始需使用库存
            /// </summary>
            public decimal? ORIGINAL_QTY { get; set; }
            /// <summary>
            /// 已经分配的备货
            /// </summary>
            public decimal? STOCKUP_QTY { get; set; }
            /// <summary>
            /// 已经分配的配货
            /// </summary>
            public decimal? DISTRIBUTED_QTY { get; set; }
        }
        /// <summary>
        /// 货品备货信息
        /// </summary>
        public class SkuStockupInfos
        {
            /// <summary>
            /// 货品ID
            /// </summary>
            public string SkuId { get; set; }
            /// <summary>
            /// 客户的需求
            /// </summary>
            public List<WaveOrderStockupDetail> CusotmerDetails { get; set; }
            /// <summary>
            /// 出库需求
            /// </summary>
            public List<v_shipping_detail_list> ShippingDetails { get; set; }
            /// <summary>
            /// 检索的库存
            /// </summary>
            public List<vinventory> Invs { get; set; }
        }
        /// <summary>
        /// 规则ID信息
        /// </summary>
        public class SkuRuleIdInfo
        {
            /// <summary>
            /// 分配规则
            /// </summary>
            public string ALLOCATE_RULE_ID { get; set; }
            /// <summary>
            /// 轮转规则
            /// </summary>
            public string ROTATION_RULE_ID { get; set; }
        }
        /// <summary>
        /// 规则ID信息
        /// </summary>
        public class SkuRuleIdDetailInfo
        {
            /// <summary>
            /// 货品集合
            /// </summary>
            public List<string> SKU_ID_LIST { get; set; }
            /// <summary>
            /// 分配规则是否优先
            /// </summary>
            public bool? IS_Allocate_Strategy_First { get; set; }
            /// <summary>
            /// 轮转规则
            /// </summary>
            public List<rotation_rule_detail> ROTATION_RULE_DETAIL_LIST { get; set; }
        }
        /// <summary>
        /// 同批次同货品同托盘库存分组
        /// </summary>
        private class StockupGroupInfo
        {
            /// <summary>
            /// LOC, LPN_ID and the lot UniqueKey are the three values that identify one stockup
            /// group.
            /// </summary>
            public string LOC { get; set; }
            public string LPN_ID { get; set; }
            public string UniqueKey { get; set; }
        }
        /// <summary>
        /// For each SKU key, this returns the distinct locations whose stock carries the earliest
        /// expiry day. A SKU with no expiry dates gets an empty list. Keys come straight from the
        /// source dictionary, so Add never meets a duplicate.
        /// </summary>
        public Dictionary<string, List<string>> InitSkuStocupSort(Dictionary<string, List<vinventory>> vinventories)
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            foreach (var item in vinventories)
            {
                // With the default comparer, rows without EXPIRE_DATE sort before dated ones. The
                // earliest date is therefore taken from the first row that has a value, not simply
                // the first row.
                var inventories = item.Value.OrderBy(d => d.EXPIRE_DATE).ToList();
                // Dates are compared as day strings, so time of day is ignored. For example, rows
                // at 08:00 in location A and 15:00 in location B on the same earliest day both
                // qualify, while a later day in location C does not.
                var earliest = inventories.FirstOrDefault(d => d.EXPIRE_DATE.HasValue)?.EXPIRE_DATE.Value.ToString("yyyy-MM-dd");
                if (earliest == null)
                {
                    result.Add(item.Key, new List<string>());
                }
                else
                {
                    // Distinct keeps each location once, in the order of its first occurrence
                    // among the expiry-sorted rows.
                    var locs = inventories.FindAll(d => d.EXPIRE_DATE.HasValue && d.EXPIRE_DATE.Value.ToString("yyyy-MM-dd") == earliest).Select(d => d.LOC).Distinct().ToList();
                    result.Add(item.Key, locs);
                }
            }
            return result;
        }
    }
}
