/*
 * Runs a raw, paged SQL search over inventory rows keyed by lot, location, LPN and case. It also
 * maps shipping order type values to system codes and rolls pick detail rows up into grouped
 * summaries. The search path changes the caller's condition list: BuildSqlWhere adds a quantity
 * condition, and BuildInvWarningStatus removes warning status items so InvWarningStatusConvert2Sql
 * can turn them into a separate age-based OR clause. SearchVInvLotLocLpnCaseCaseQuery puts the
 * original list back afterwards. GroupPickDetailInfos calls GetPickedInfos once per group to total
 * allocated quantities by BY_COI_FLAG. ConvertValue works on _orders and picks its branch from the
 * flag that SetIsConvertValue sets.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Extension;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.Prilalix;
using Quantum.FrameWorkCore.EFEx;
using System.Text.RegularExpressions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Auto;
using SCM.WMS7.Model.Contexts;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {
        /// <summary>
        /// Sort fields must start with a letter or underscore and hold only letters, digits,
        /// underscores, dots and backticks. So sku.SKU_ID passes, while "SKU_ID desc" fails on the
        /// space and leaves the query unsorted.
        /// </summary>
        private const string SortFieldPattern = @"^[A-Za-z_][A-Za-z0-9_.`]*$";

        public void SetIsConvertValue(bool isConvertValue)
        {
            _isConvertValue = isConvertValue;
        }

        /// <summary>
        /// When _isConvertValue is set, each order is passed to ToConvertValue; otherwise
        /// ORDER_TYPE_SC is rewritten from system code lookups.
        /// </summary>
        private void ConvertValue()
        {
            if (_isConvertValue)
            {
                _orders.ForEach(n =>
                {
                    n = n.ToConvertValue<ShippingOrderEditDTO>();
                });
            }
            else
            {
                // Distinct order type values let one lookup query serve all orders.
                var orderTypes = _orders.Select(np => np.ORDER_TYPE_SC)?.Distinct()?.ToList();

                // A row matches when its code, its Chinese description or its English description
                // equals an order type value, so any of the three forms is found.
                var dicOrderTypes = _repo.GetQueryableByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "ShippingOrderType" && (orderTypes.Contains(n.SYS_CODE) || orderTypes.Contains(n.SYS_CODE_DESCR_CH)|| orderTypes.Contains(n.SYS_CODE_DESCR_EN))).ToList();
                _orders.ForEach(item =>
                {
                    // Matching tries the code first, then the Chinese description, then the
                    // English description. For example, an order whose ORDER_TYPE_SC equals a
                    // row's English description gets that row's SYS_CODE. Orders with no match
                    // keep their value.
                    var model = dicOrderTypes.FirstOrDefault(n => n.SYS_CODE == item.ORDER_TYPE_SC);
                    model = model ?? dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_CH == item.ORDER_TYPE_SC);
                    if (model == null)
                    {
                        model = dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_EN == item.ORDER_TYPE_SC);
                    }

                   if (model!=null)
                    {
                        item.ORDER_TYPE_SC = model.SYS_CODE;
                    }
                   
                });
            }

        }

        public List<PrilalixVInvLotLocLpnCaseQueryDTO> SearchVInvLotLocLpnCaseCaseQuery(SearchParameters searchParam)
        {
            // BuildSqlWhere adds and removes items on searchParam, so a copy is kept and restored
            // after both queries to leave the caller's conditions unchanged.
            var originalConditionItems = searchParam.QueryModel.Items.ToList();

            string strSql = BuildSqlWhere(searchParam);
            var sql = DBSql.GetPrilalixVinvLotLocLpnCaseSql();
            sql += strSql;
            // The count query reuses everything from the first FROM onward. It keeps the same
            // joins and filters but has no sort or paging, because those are appended later.
            string strWhere = sql.Substring(sql.IndexOf("FROM"));
            var strCountSql = "select count(*) " + strWhere + " ";
            var sortField = Convert.ToString(searchParam.PageInfo.SortField);
            var sortDirection = Convert.ToString(searchParam.PageInfo.SortDirection)?.Trim();
            // Any direction other than asc or desc, compared case-insensitively after trimming, is
            // dropped, and the database's default order applies.
            if (!string.Equals(sortDirection, "asc", StringComparison.OrdinalIgnoreCase) && !string.Equals(sortDirection, "desc", StringComparison.OrdinalIgnoreCase))
            {
                sortDirection = string.Empty;
            }
            var sortSql = !string.IsNullOrEmpty(sortField) && Regex.IsMatch(sortField, SortFieldPattern)
                ? " order by  " + sortField + " " + sortDirection + " "
                : " ";
            // The offset is (page - 1) × size. For page 3 with size 20 this gives limit 40, 20.
            var pageSql = $" limit {(searchParam.PageInfo.CurrentPage - 1) * searchParam.PageInfo.PageSize}, {searchParam.PageInfo.PageSize} ";
            sql = sql + sortSql + pageSql;
            var list = _repo.SqlQuery<PrilalixVInvLotLocLpnCaseQueryDTO>(sql);
            searchParam.PageInfo.TotalCount = _repo.SqlCount(strCountSql);
            searchParam.QueryModel.Items = originalConditionItems;
            list.ForEach(n =>
            {
                // GUID joins lot, location, LPN and case with underscores and writes N/A as NA.
                // For example, L1, A01, N/A and C9 give L1_A01_NA_C9.
                n.GUID = n.LOT + "_" + n.LOC + "_" + (n.LPN_ID.Replace("N/A", "NA")) + "_" + (n.CASE_ID.Replace("N/A", "NA"));
            });
            return list;
        }

        private string BuildSqlWhere(SearchParameters searchParam)
        {
            // When the caller filters on INV_QTY, an extra INV_QTY > 0 condition is added
            // alongside it, so rows with zero or negative quantity are also excluded.
            if (searchParam.QueryModel.Items.FirstOrDefault(n => "INV_QTY" == n.Field) != null)
            {
                searchParam.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("INV_QTY", QueryMethod.GreaterThan, 0));
            }

            CommonMethod.FullSearchParameter(searchParam, new List<Type>() { typeof(inv_lot_loc_lpn_case), typeof(location), typeof(lot_attribute), typeof(sku), typeof(sku_rule), typeof(owner), typeof(pack_detail), typeof(uom) });

            // This runs before GetSqlWhere, so the INV_WARNING_STATUS items are already gone from
            // the conditions that GetSqlWhere reads.
            var invWarningStatus = InvWarningStatusConvert2Sql(BuildInvWarningStatus(searchParam));

            var authStr = CommonMethod.FilterDataByUserIdentity<vinv_lot_loc_lpn_case, PrilalixVInvLotLocLpnCaseQueryDTO>(searchParam, MercyType.InvQueryByLot_LOC_LPN, "PC");
            string strWhere = searchParam.GetSqlWhere() + " " + authStr.ToString();
            if (!string.IsNullOrEmpty((strWhere.Trim())))
            {
                // The combined text may open with AND. It is found case-insensitively, and its
                // three characters are cut before "where" is prefixed.
                if (strWhere.ToUpper().StartsWith("AND"))
                {
                    strWhere = strWhere.Substring(3);
                }
                strWhere = " where " + strWhere;
                // The warning status clause is joined with AND only when other conditions produced
                // a where clause. When there are none, it is not applied.
                if (!string.IsNullOrEmpty((invWarningStatus.Trim())))
                {
                    strWhere = strWhere + " AND (" + invWarningStatus + ")";
                }

            }

            return strWhere;
        }

        /// <summary>
        /// Collects each INV_WARNING_STATUS value as a string and removes every such item from the
        /// conditions, including items whose value is null.
        /// </summary>
        private List<string> BuildInvWarningStatus(SearchParameters searchParam)
        {
            var invWarningList= searchParam.QueryModel.Items.Where(n => "INV_WARNING_STATUS" == n.Field).ToList();
            List<string> invWarningStatus = new List<string>();
            if (invWarningList != null&& invWarningList.Any())
            {
                // The loop walks the separate list, not Items, so removing from Items inside the
                // loop is allowed.
                foreach (var item in invWarningList)
                {
                    if (item.Value != null)
                    {
                        invWarningStatus.Add(item.Value.ToString());
                    }

                    searchParam.QueryModel.Items.Remove(item);
                }
            }

            return invWarningStatus;
        }

        private string InvWarningStatusConvert2Sql(List<string> invWarningStatus)
        {
            string strWhere = string.Empty;
            if (!invWarningStatus.Any())
            {
                return strWhere;
            }

            // Only values that exist as SYS_CODE under InvWarningStatus produce a clause. Other
            // values are ignored, and if none match the result is empty.
            var sysCodes = _repo.GetByQuery<SCM.WMS7.Model.Models.sys_code_detail>(n => n.SYS_CODE_TYPE == "InvWarningStatus" && invWarningStatus.Contains(n.SYS_CODE));

            foreach (var item in sysCodes)
            {
                // Each code adds an OR clause on stock age in days since RECEIPT_DATE, where a
                // missing date counts as 0 days, and also requires INV_QTY > 0. Code 10 covers up
                // to 90 days, 100 covers 91 to 180, 110 covers 181 to 365, and 120 covers more
                // than 365.
                switch (item.SYS_CODE)
                {
                    case "10":
                        strWhere += @"OR (CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))<=90
                                AND INV_LOT_LOC_LPN_CASE.INV_QTY >0  )";
                        break;
                    case "100":
                        strWhere += @" OR (CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))>90
                             AND CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))<=180
                              AND INV_LOT_LOC_LPN_CASE.INV_QTY >0  )";
                        break;
                    case "110":
                        strWhere += @"OR (CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))>180
                             AND CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))<=365
                             AND INV_LOT_LOC_LPN_CASE.INV_QTY >0 )";
                        break;
                    case "120":
                        strWhere += @"OR (CAST((CASE WHEN ISNULL(`lot_attribute`.`RECEIPT_DATE`) THEN 0 ELSE TIMESTAMPDIFF(DAY,`lot_attribute`.`RECEIPT_DATE`,NOW()) END) AS DECIMAL(9,0))>365
                                AND INV_LOT_LOC_LPN_CASE.INV_QTY >0  )";
                        break;
                    default:
                        // Any other code adds a clause that never matches, which keeps the OR
                        // chain well formed.
                        strWhere += "OR (1=2)";
                        break;

                }
            }
            if (!string.IsNullOrEmpty((strWhere)))
            {

                // Cutting up to the first parenthesis drops the leading OR. For example, codes 10
                // and 120 give (age <= 90 ...) OR (age > 365 ...).
                return strWhere.Substring(strWhere.IndexOf("("));
            }

            return strWhere;
        }
        /// <summary>
        /// Totals ALLOCATED_QTY per BY_COI_FLAG of the rows' shipping orders, counting only rows
        /// whose allocated quantity is above zero.
        /// </summary>
        private Dictionary<string, decimal> GetPickedInfos(List<ShippingPickDetailQueryDTO> pickeds)
        {
            var picks = pickeds.Where(f => f.ALLOCATED_QTY > 0).ToList();
            if (picks == null||!picks.Any())
            {
                return new Dictionary<string, decimal>();
            }

            // The flag lookup is built from all rows, not only the counted ones. For each
            // SHIPPING_ORDER_ID it takes the flag of the first order object in that group.
            var dicOrders = pickeds.Select(p => p.SHIPPINGORDER).Distinct().ToList().GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, dic => dic.First().BY_COI_FLAG);
            if (dicOrders == null||!dicOrders.Any())
            {
                return new Dictionary<string, decimal>();
            }

            // Allocated quantity is first summed per shipping order, then folded into per-flag
            // totals below.
            var dicPicks = picks.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.ALLOCATED_QTY));

            Dictionary<string, decimal> infos = new Dictionary<string, decimal>();
            foreach (var d in dicPicks)
            {
                // Orders missing from the lookup, or whose flag is empty, are left out of the
                // totals.
                if (!dicOrders.ContainsKey(d.Key))
                {
                    continue;
                }

                string ByCoiFlag =dicOrders[d.Key];

                if(string.IsNullOrEmpty(ByCoiFlag))
                {
                    continue;
                }

                // Orders that share a flag are added together. For example, order A with 5 and
                // order B with 3, both flag X, plus order C with 2 and flag Y, give X 8 and Y 2.
                if (infos.ContainsKey(ByCoiFlag))
                {
                    infos[ByCoiFlag] += (decimal)d.Value;
                }
                else
                {
                    infos.Add(ByCoiFlag, (decimal)d.Value);
                }
            }
            return infos;
        }
        /// <summary>
        /// Groups pick rows by a key built from groupFields and returns one anonymous summary per
        /// group as object, because the anonymous type cannot appear in the signature.
        /// </summary>
        public List<object> GroupPickDetailInfos(List<ShippingPickDetailQueryDTO> picks, List<string> groupFields)
        {
            var zoneIds = picks.Select(p => p.ZONE_ID).Distinct().ToList();
            // Zones are loaded once for all distinct zone ids. A group whose zone is not found
            // gets a null ZONE_NAME.
            var zones = _repo.GetByQuery<zone>(p => zoneIds.Contains(p.ZONE_ID)).ToList();
            var groups = picks.GroupBy(p => p.GenerateUniqueKey(groupFields.ToArray()))
                .Select(p =>
                {
                    // Descriptive fields and Lot come from the group's first row only, so other
                    // rows in the group that differ in those fields are not reflected.
                    var first = p.First();
                    var buildResult = GetPickedInfos(p.ToList());
                    var Lot = new LotAttributeDTO();

                    Lot.Extend(first);
                  
                    // Quantities are summed over the whole group: ALLOCATED_QTY becomes
                    // WAVE_PICK_QTY, PICKED_QTY becomes REAL_PICK_QTY and SHIPPED_QTY becomes
                    // REAL_SHIP_QTY. The groups are then ordered by PK_LOGICAL_LOC, LOC and
                    // SKU_ID.
                    return new
                    {
                        ZONE_ID = first.ZONE_ID,
                        ZONE_NAME = zones.FirstOrDefault(a => a.ZONE_ID == first.ZONE_ID)?.ZONE_NAME,
                        OWNER_ID = first.OWNER_ID,
                        OWNER_NAME = first?.SHIPPINGORDER?.OWNER_NAME,
                        SKU_ID = first.SKU_ID,
                        SKU_NAME = first.SKU_NAME,
                        PK_LOGICAL_LOC = first.PK_LOGICAL_LOC,
                        SKU_SPEC = first.SKU?.SKU_SPEC,
                        SKU_STYLE = first.SKU?.SKU_STYLE,
                        EXPIRE_DATE = first.EXPIRE_DATE,
                        LOC = first.LOC,
                        UOM_ID = first.UOM_ID,
                        UOM_NAME = first.UOM_NAME,
                        WAVE_PICK_QTY = p.Sum(s => s.ALLOCATED_QTY),
                        REAL_PICK_QTY = p.Sum(s => s.PICKED_QTY),
                        REAL_SHIP_QTY = p.Sum(s => s.SHIPPED_QTY),
                        PICK_IDS = p.Select(s => s.PICK_ID).Distinct().ToList(),
                        SHIPPING_ORDER_INFOS = buildResult,
                        Lot = Lot
                    };
                }).OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(t => t.LOC).ThenBy(h => h.SKU_ID).ToList();
            return groups.Cast<Object>().ToList();
        }
    }
}
