/*
 * Finds stock for store-based wave stockup and prepares the demand it is matched against.
 * GetSummaryDetailGroupCustomer loads the wave's unstocked shipping lines and sums them per SKU
 * and customer. It fills the shared skuOrderDetails, skuCustomerOrderDetails,
 * customerOrderDetailMap and customerIds, and CheckCustomers reads customerIds, so the summary
 * must run before that check. Available inventory comes either from a LINQ query on vinventory or
 * from a named SQL template. That template gets location-usage and batch-property conditions plus
 * an ORDER BY built from rotation rules and a fixed location ordering, and both paths pass their
 * results through Filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// 生成分摊关键字
        /// 格式：“|IsAllocateStrategyFirst|Rotation_Rule_ID|”
        /// </summary>
        /// <param name="isAllocateStrategyFirst"></param>
        /// <param name="rotationRuleId"></param>
        /// <returns></returns>
        private static string GenerateInvKey(bool? isAllocateStrategyFirst, string rotationRuleId)
        {
            // A null flag prints as nothing, so (true, "R1") gives "|True|R1|" and (null, "R1")
            // gives "||R1|".
            return $"|{isAllocateStrategyFirst}|{rotationRuleId}|";
        }

        /// <summary>
        /// 验证过滤参数值的有效性
        /// </summary>
        /// <param name="filterValues"></param>
        /// <returns></returns>
        private bool IsValidFilterValue(params object[] filterValues)
        {
            // A null or empty argument list counts as invalid.
            if (filterValues == null || filterValues.Length == 0)
                return false;
            var first = filterValues.FirstOrDefault(n => n != null);
            // If every value is null there is nothing to conflict, so the set counts as valid.
            if (first == null) return true;
            if (first is string)
            {
                // Nulls and empty strings are dropped before the distinct check, so ("A", null,
                // "A") is valid and ("A", "B") is not.
                var data = filterValues.Select(n => Convert.ToString(n)).Where(n => !string.IsNullOrEmpty(n)).Distinct();
                if (data.Count() > 0)
                {
                    // Writes the single distinct value back into slot 0 of the caller's array, so
                    // the caller can read the normalised value from there.
                    filterValues[0] = data.First();
                }
                return data.Count() == 1;
            }
            else if (first is decimal?)
            {
                // Null entries are skipped, so only the non-null decimals must agree.
                var data = filterValues.Select(n => n as decimal?).Where(n => n.HasValue).Distinct();
                if (data.Count() > 0)
                {
                    filterValues[0] = data.First();
                }
                return data.Count() == 1;
            }
            else if (first is decimal)
            {
                var data = filterValues.Select(n => Convert.ToDecimal(n)).Distinct();
                if (data.Count() > 0)
                {
                    filterValues[0] = data.First();
                }
                return data.Count() == 1;
            }
            else if (first is DateTime?)
            {
                // Only non-null dates are compared; (d, null, d) is valid.
                var data = filterValues.Select(n => n as DateTime?).Where(n => n.HasValue).Distinct();
                if (data.Count() > 0)
                {
                    filterValues[0] = data.First();
                }
                return data.Count() == 1;
            }
            else if (first is DateTime)
            {
                var data = filterValues.Select(n => Convert.ToDateTime(n)).Distinct();
                if (data.Count() > 0)
                {
                    filterValues[0] = data.First();
                }
                return data.Count() == 1;
            }
            // Values of any other type are not compared and are accepted as valid.
            return true;
        }

        #region 库存
        /// <summary>
        /// 获取货主下指定商品的可用库存
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public IQueryable<vinventory> GetInvSearch(List<string> skuIds)
        {
            IQueryable<vinventory> re = null;
            // A null or empty LocUsages means no restriction on location usage; otherwise a row
            // counts only if its LOC belongs to a location whose usage is in the list.
            if (LocUsages != null && LocUsages.Count > 0)
            {
                re = unitofWork.DataContext.vinventory.AsNoTracking()
                              .Where(s => s.OWNER_ID == Owner.OWNER_ID && skuIds.Contains(s.SKU_ID) && unitofWork.DataContext.location.Any(l => l.LOC == s.LOC && LocUsages.Contains(l.LOC_USAGE_SC)) && s.AVAILABLE_QTY > 0 && s.SKU_PROPERTY == "OK");
            }
            else
            {
                re = unitofWork.DataContext.vinventory.AsNoTracking()
                              .Where(s => s.OWNER_ID == Owner.OWNER_ID && skuIds.Contains(s.SKU_ID) && s.AVAILABLE_QTY > 0 && s.SKU_PROPERTY == "OK");
            }
            // Both branches keep only rows for the current owner and the given SKUs, with
            // AVAILABLE_QTY above zero and SKU_PROPERTY "OK", before Filters is applied.
            return Filters(re);
        }
        #endregion


        /// <summary>
        /// 获取企业定义的库位分配规则
        /// </summary>
        /// <param name="owner"></param>
        /// <returns></returns>
        private string GetDistributeRuleId(owner owner)
        {
            // 如果波次模板的库位分配规则不为空 则使用波次模板中的库位分配规则
            return string.IsNullOrEmpty(service.Template.DISTRIBUTE_RULE_ID) ? owner.DISTRIBUTE_RULE_ID : service.Template.DISTRIBUTE_RULE_ID;
        }
        /// <summary>
        /// 检验库位分配规则的有效
        /// </summary>
        /// <param name="distriRuleId"></param>
        private void CheckDistributeRule(string distriRuleId)
        {
            // A wave with no distribute rule from either the template or the owner cannot be
            // allocated, so it stops here with a business error.
            if (string.IsNullOrEmpty(distriRuleId))
            {
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000006"));
            }
        }
        /// <summary>
        /// 客户id的验证
        /// </summary>
        private void CheckCustomers()
        {
            // A detail row with an empty CUSTOMER_ID makes the whole wave fail.
            if (customerIds.Any(n => string.IsNullOrEmpty(n)))
            {
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000007"));
            }
            if (customerIds.Count != Customers.Count)
            {
                // Lists loaded customers that have no detail rows; for example, Customers C1, C2,
                // C3 against customerIds C1, C2 reports "C3".
                var diffCustomerIds = Customers.Select(n => n.CUSTOMER_ID).Except(customerIds);
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_000008"), string.Join("," , diffCustomerIds)));

            }
        }

        /// <summary>
        /// 按客户聚合的分摊数据明细
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        private List<WaveOrderStockupDetail> GetSummaryDetailGroupCustomer(string waveId)
        {
            var repo = this.repo;
            // Keeps only lines that are not in an invalid status, not marked for manual stockup,
            // and still short (ORIGINAL_QTY greater than STOCKUP_QTY), grouped by SKU.
            skuOrderDetails = repo.GetByQuery<v_shipping_detail_list>(n => n.WAVE_ID == waveId && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.IS_MANUAL_STOCKUP == "N" && n.ORIGINAL_QTY > n.STOCKUP_QTY, true, true).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            // 分摊汇总数据产生
            customerIds = new List<string>();
            // The customer structures are rebuilt on every call, so results from an earlier wave
            // do not carry over.
            var retList = new List<WaveOrderStockupDetail>();
            skuCustomerOrderDetails = new Dictionary<string, Dictionary<string, List<v_shipping_detail_list>>>();
            customerOrderDetailMap = new Dictionary<string, List<v_shipping_detail_list>>();
            foreach (var skuOrderDetail in skuOrderDetails)
            {
                var dic = new Dictionary<string, List<v_shipping_detail_list>>();
                foreach (var item in skuOrderDetail.Value.GroupBy(n => n.CUSTOMER_ID))
                {
                    // Example: customer C1 with two lines of SKU S1, ordered 5 and 3 with 1 and 0
                    // stocked, gives ORIGINAL_QTY 8 and STOCKUP_QTY 1. DISTRIBUTED_QTY sums the
                    // allocated, picked and shipped quantities, and ORDER_DATE2 is the earliest
                    // order date.
                    retList.Add(new WaveOrderStockupDetail
                    {
                        CUSTOMER_ID = item.Key,
                        SKU_ID = skuOrderDetail.Key,
                        ORIGINAL_QTY = item.Sum(m => m.ORIGINAL_QTY),
                        STOCKUP_QTY = item.Sum(m => m.STOCKUP_QTY),
                        DISTRIBUTED_QTY = item.Sum(m => m.ALLOCATED_QTY + m.PICKED_QTY + m.SHIPPED_QTY),
                        ORDER_DATE2 = item.Min(m => m.ORDER_DATE)
                    });
                    var list = item.ToList();
                    // Customer keys are unique within one SKU group, so this Add cannot hit a
                    // duplicate key.
                    dic.Add(item.Key, list);
                    if (!customerOrderDetailMap.ContainsKey(item.Key))
                    {
                        customerOrderDetailMap.Add(item.Key, new List<v_shipping_detail_list>());
                    }
                    // This map collects each customer's lines across all SKUs, unlike dic, which
                    // holds a single SKU.
                    customerOrderDetailMap[item.Key].AddRange(list);
                    if (!customerIds.Contains(item.Key))
                    {
                        // customerIds keeps first-seen order with no duplicates, and
                        // CheckCustomers compares its count with Customers.
                        customerIds.Add(item.Key);
                    }
                }
                skuCustomerOrderDetails.Add(skuOrderDetail.Key, dic);
            }
            return retList;
        }
        /// <summary>
        /// #拼接sql where条件语句
        /// </summary>
        /// <param name="field"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private string RenInventoryWhere(string field, object val)
        {
            // A null value adds no condition.
            if (val == null)
            {
                return string.Empty;
            }
            string sVal = null;
            if (val is DateTime || val is DateTime?)
            {
                // Dates are written in a fixed yyyy/MM/dd HH:mm:ss form so the SQL text does not
                // depend on the culture.
                sVal = Convert.ToDateTime(val).ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                sVal = val.ToString();
            }
            // 条件Where
            var where = RenRepSearchWhere<inv_lot_loc_lpn_case>(field, sVal.ToString(), "");
            where += RenRepSearchWhere<lot_attribute>(field, sVal, where);
            return where;
        }

        /// <summary>
        /// 分配的场景
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="strategyFirst"></param>
        /// <param name="rotationRuleList"></param>
        /// <param name="invWhere"></param>
        public List<vinventory> GetVinventory(string skuId, string strategyFirst, List<rotation_rule_detail> rotationRuleList, string invWhere = "")
        {
            string locUsagesWhere = string.Empty;
            string rotationRuleWhere = string.Empty;
            // 库位类型
            if (this.LocUsages.Count > 0)
            {
                string sLocUsage = string.Empty;
                var locUsages2 = this.LocUsages;
                for (int i = 0; i < locUsages2.Count; i++)
                {
                    // Each usage is quoted with its single quotes doubled; for example, usages A
                    // and B'C build "'A','B''C',", and a null usage becomes ''.
                    sLocUsage += "'" + (locUsages2[i] ?? string.Empty).Replace("'", "''") + "',";
                }
                if (!string.IsNullOrEmpty(sLocUsage))
                {
                    // The trailing comma is trimmed, giving IN ('A','B''C').
                    locUsagesWhere += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", sLocUsage.TrimEnd(','));
                }
            }
            // 要求批属性的状态为成功
            locUsagesWhere += " AND  LOT_ATTRIBUTE.SKU_PROPERTY='OK' ";
            // invWhere is appended verbatim after the AND clauses, so it must itself be a complete
            // condition fragment.
            locUsagesWhere += invWhere;
            // 组织【旋转规则Sql】和【库位分配规则Sql】
            if (rotationRuleList.Count > 0) { rotationRuleWhere = CommonMethod.RotationRuleList2Sql(rotationRuleList); }
            // Stock with the least remaining quantity (INV_QTY minus allocated, picked, putaway,
            // hold and takeup) comes first, then nearer COORD_LOC_DIST, then PK_LOGICAL_LOC.
            var distriRuleSql = "  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC ";
            if (!string.IsNullOrEmpty(rotationRuleWhere))
            {
                // "Y" puts the location ordering ahead of the rotation rules; any other value,
                // including null, puts rotation first.
                if (strategyFirst == "Y")
                {
                    rotationRuleWhere = string.Format(" ORDER BY {0},{1}", distriRuleSql, rotationRuleWhere);
                }
                else
                {
                    rotationRuleWhere = string.Format(" ORDER BY {0},{1}", rotationRuleWhere, distriRuleSql);
                }
            }
            else
            {
                // Without rotation rules the location ordering alone decides which stock is used
                // first.
                rotationRuleWhere = string.Format(" ORDER BY {0} ", distriRuleSql);
            }
            // 组Sql
            var sql = DBSql.GetOutBoundSql("GETMANUALALLOCATE", unitofWork.DataContext.Database, new string[] { Owner.OWNER_ID, skuId, locUsagesWhere + rotationRuleWhere });
            // 执行查询
            var invs = CommonMethod.GetDataObjectList<vinventory>(unitofWork.DataContext, sql);
            return Filters(invs);
        }
    }
}
