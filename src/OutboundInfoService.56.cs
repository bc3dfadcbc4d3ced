/*
 * Builds the candidate inventory list for manually stocking up one owner's SKU. SQL filters are
 * assembled from the query DTO and the search parameters, and a manual-allocation query runs
 * against them. The rows are then grouped by the owner's stock-up rule fields, summing available
 * quantity, and quantities still reserved by existing stock-up details are subtracted. The
 * remaining groups are filtered, paged and filled in with pack data. The whereSql string and the
 * two dictionaries carry state between these steps, so grouping must finish before the subtraction
 * pass and paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Linq.Expressions;
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.EntityFramework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Sql;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Framework.EntityFrameworkCore.Repository;
using Quantum.Framework.WebApp;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.IService;
using SCM.RoleManage.Service;
using SCM.RoleManage.Model.Models;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Query;
using SCM.Configration.IService;
using SCM.Configration.DTO.Query;
using SCM.WMS7.Service.Common;
using System.Transactions;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.UserModel;


namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 批量手动备货根据货主产品批次属性进行备货
        /// </summary>
        /// <param name="ShippingStockDTO"></param>
        /// <param name="queryInfo"></param>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ShippingWhDetailQueryDTO> GetManualStockUpDataByGroupSku(BatchManuaStockupGroupDTO ShippingStockDTO, ShippingStockupDetailQueryEditDTO queryInfo, SearchParameters seachParameters)
        {
            // Collects every AND fragment; it is appended after the owner and SKU conditions built
            // by DBSql.GetManualAllocate.
            string whereSql = String.Empty;
            // All repositories and helpers come from one container, so they share whatever that
            // container scopes to it.
            var unit = UnityTool.GetUnityContainer();
            var _ownerRepo = unit.Resolve<CrudRepository<owner>>();
            var _shippingOrderDetailRepo = unit.Resolve<CrudRepository<shipping_order_detail>>();
            var _shippingTransport = unit.Resolve<CrudRepository<shipping_transport>>();
            var _shippingStockupDetailRepo = unit.Resolve<CrudRepository<shipping_stockup_detail>>();
            var _shippingStockupLotRepo = unit.Resolve<CrudRepository<shipping_detail_lot>>();
            var _skuReplenishmentRepo = unit.Resolve<CrudRepository<sku_replenishment>>();
            var _repo = unit.Resolve<CrudRepositoryBase>();
            var _generate = unit.Resolve<NextNumGenService>();
            var outboundCommonMethod = unit.Resolve<OutboundCommonMethod>();
            var outboundFunction = unit.Resolve<OutboundFunction>();

            var unitCommit = unit.Resolve<UnitOfWork<scmwmsContext>>();
            var aaa = new WaveStockupService(unit);
            List<ShippingWhDetailQueryDTO> returnList = new List<ShippingWhDetailQueryDTO>();
            var skuProperty = !string.IsNullOrEmpty(ShippingStockDTO.SKU_PROPERTY) ? ShippingStockDTO.SKU_PROPERTY : "";
            // Escapes backslashes and doubles single quotes, because the value is embedded inside
            // a quoted SQL literal at the query call below.
            var safeSkuProperty = skuProperty.Replace("\\", "\\\\").Replace("'", "''");
            // The warehouse database type is passed to the lot-attribute filter builder so it can
            // produce syntax for that database.
            var whConfig = unit.Resolve<WHConfigQueryDTO>();
            if (ShippingStockDTO != null)
            {
                whereSql += CommonMethod.GetDtoToSearchSqlWhere<ShippingStockupDetailQueryEditDTO, inv_lot_loc_lpn_case>(queryInfo, "INV_LOT_LOC_LPN_CASE");
                whereSql += CommonMethod.GetDtoToSearchSqlWhere<ShippingStockupDetailQueryEditDTO, LotAttributeDTO>(queryInfo, "LOT_ATTRIBUTE", true, whConfig.WH_DATABASE_TYPE.ToUpper());
                whereSql += CommonMethod.GetDtoToSearchSqlWhere<ShippingStockupDetailQueryEditDTO, location>(queryInfo, isTrue: true, columns: new string[] { "LOC_USAGE_SC" });
                if (!string.IsNullOrEmpty(queryInfo.RECEIPT_STATUS))
                {
                    // Each comma-separated status is trimmed of spaces and surrounding quotes,
                    // escaped, and re-quoted; for example, the input A, 'B' becomes 'A','B' inside
                    // the IN list.
                    var receiptStatuses = queryInfo.RECEIPT_STATUS.Split(',').Select(s => "'" + s.Trim().Trim('\'').Replace("\\", "\\\\").Replace("'", "''") + "'");
                    whereSql += @" AND RECEIPT.RECEIPT_STATUS_SC IN (" + string.Join(",", receiptStatuses) + ") ";
                }

            }
            //处理服务及LOC为空问题
            if (seachParameters != null)
            {
                // A LOC condition with a non-blank value is rewritten onto the qualified column
                // INV_LOT_LOC_LPN_CASE.LOC, keeping its method and value, and appended with AND.
                if (seachParameters.QueryModel.Items.Any(a => a.Field == ("LOC") && !string.IsNullOrWhiteSpace(a.Value.ToString())))
                {
                    SearchParameters tempSearch = new SearchParameters();
                    seachParameters.QueryModel.Items.Where(a => a.Field == ("LOC") && !string.IsNullOrWhiteSpace(a.Value.ToString())).ForEach(f =>
                    {
                        tempSearch.QueryModel.Items.Add(new ConditionItem() { Field = ("INV_LOT_LOC_LPN_CASE.LOC"), Method = f.Method, Value = f.Value });
                    });
                    whereSql += $" AND {tempSearch.GetSqlWhere()}";
                }
            }
            owner_work_setting isOpenPicking = CacheMethod.GetSetting("SYS-10024", null, unit);
            // True unless setting SYS-10024 is "Y" and the requested location usage is exactly
            // "PieceLoc" (an ordinal, case-sensitive match). When false, rows with no positive
            // quantity survive the final filter.
            var isShippPickLoc = !(isOpenPicking != null && "Y".Equals(isOpenPicking.VALUE)) || !"PieceLoc".Equals(ShippingStockDTO.LOC_USAGE_SC);
            if (!String.IsNullOrWhiteSpace(seachParameters.PageInfo.SortField))
            {
                // CAN_STOCKUP_QTY is replaced first so it becomes AVAILABLE_QTY rather than
                // CAN_AVAILABLE_QTY after the second replacement.
                seachParameters.PageInfo.SortField = seachParameters.PageInfo.SortField.Replace("CAN_STOCKUP_QTY", "AVAILABLE_QTY").Replace("STOCKUP_QTY", "AVAILABLE_QTY");
            }
            // The SKU_PROPERTY condition is put in front of the other filters only when a property
            // was given. ORDER BY is added only when the sort field contains just word characters,
            // dots, commas and whitespace.
            List<ShippingWhDetailQueryDTO> result = _repo.SqlQuery<ShippingWhDetailQueryDTO>(DBSql.GetManualAllocate(ShippingStockDTO.OWNER_ID, ShippingStockDTO.SKU_ID, isShippPickLoc, $"{(String.IsNullOrEmpty(skuProperty) ? $" {whereSql}" : $" AND LOT_ATTRIBUTE.SKU_PROPERTY ='{safeSkuProperty}' {whereSql}")}{(string.IsNullOrEmpty(seachParameters.PageInfo.SortField) || !Regex.IsMatch(seachParameters.PageInfo.SortField, @"^[\w.,\s]+$") ? "" : $" ORDER BY {seachParameters.PageInfo.SortField}")}"));
            //判断备货单临时表是否存在拣选位为零的,追加补充拣选位
            if (ShippingStockDTO != null && ShippingStockDTO.LOC_USAGE_SC != null && ShippingStockDTO.LOC_USAGE_SC.ToUpper() == "PIECELOC")
            {
                // Replenishment setups for this owner, SKU and usage define which piece locations
                // are allowed, and inventory rows elsewhere are dropped.
                List<sku_replenishment> sku_replenishment_list = _skuReplenishmentRepo.GetByQuery(x => x.OWNER_ID == ShippingStockDTO.OWNER_ID && x.SKU_ID == ShippingStockDTO.SKU_ID && x.TO_LOC_USAGE == ShippingStockDTO.LOC_USAGE_SC);
                List<string> sku_replenishment_loc = sku_replenishment_list.Select(x => x.LOC).ToList();
                result = result.Where(x => sku_replenishment_loc.Contains(x.LOC)).ToList();
                // If nothing is left and the piece-location setting applies, one placeholder row
                // per replenishment location is added, with SKU_PROPERTY "OK" and the other fields
                // left at their defaults.
                if (!result.Any() && !isShippPickLoc)
                {
                    List<ShippingWhDetailQueryDTO> location_list = sku_replenishment_loc.Select(s => new ShippingWhDetailQueryDTO { OWNER_ID = ShippingStockDTO.OWNER_ID, SKU_ID = ShippingStockDTO.SKU_ID, SKU_OWNER_ID = ShippingStockDTO.SKU_OWNER_ID, LOC = s, SKU_PROPERTY = "OK" }).ToList();
                    result.AddRange(location_list);
                }
            }


            //查询所有明细
            Dictionary<string, string> dic = new Dictionary<string, string>();
            Dictionary<string, ShippingWhDetailQueryDTO> resultDic = new Dictionary<string, ShippingWhDetailQueryDTO>();
            // Existing stock-up detail rows for this owner and SKU, used below to reduce available
            // quantity.
            var stockupDetailList = aaa.SerStockuoDetail(new List<string> { ShippingStockDTO.OWNER_ID }, new List<string> { ShippingStockDTO.SKU_ID });
            string stockupRuleID = string.Empty;
            var owner = _ownerRepo.GetByID(ShippingStockDTO.OWNER_ID);
            if (owner != null && !string.IsNullOrEmpty(owner.STOCKUP_RULE_ID))
            {
                stockupRuleID = owner.STOCKUP_RULE_ID;
            }
            List<string> stockupfieldList = new List<string>();
            List<string> tracingfieldList = new List<string>();
            // Only rule fields flagged IS_STOCKUP_SHOW = "Y" become grouping fields. An owner
            // without a rule, or a rule with no such fields, ends in the BusinessException below.
            if (WMS7.Service.Common.CacheMethod.GetStockupRule(stockupRuleID, unit) != null)
            {
                var RuleDetailList = WMS7.Service.Common.CacheMethod.GetStockupRuleDetailList(stockupRuleID, unit).Where(w => w.IS_STOCKUP_SHOW != null && w.IS_STOCKUP_SHOW.Equals("Y")).ToList().Select(s => s.FIELD_ID).ToList();
                stockupfieldList = RuleDetailList;
            }
            if (stockupfieldList.Count < 1)
            {
                throw new BusinessException(C.R("OutboundInfoService_000123"));
            }
            PropertyInfo[] arr = typeof(ShippingWhDetailQueryDTO).GetProperties();
            // Sorting by name fixes the order in which values are joined into a key, so equal rows
            // always produce equal keys.
            var stockupProperty = arr.Where(w => stockupfieldList.Contains(w.Name)).OrderBy(s => s.Name);
            var tracingProperty = arr.Where(w => tracingfieldList.Contains(w.Name)).OrderBy(s => s.Name).ToList();
            PropertyInfo[] detailArr = typeof(LotAttribute).GetProperties();
            // Lot-attribute names outside the rule fields; on each group's representative row the
            // same-named DTO properties are cleared.
            var tempFile = detailArr.Where(s => !stockupfieldList.Contains(s.Name)).OrderBy(s => s.Name).Select(q => q.Name).ToList();
            var detailtempFile = detailArr.Where(s => !tracingfieldList.Contains(s.Name)).OrderBy(s => s.Name).Select(q => q.Name).ToList();
            foreach (ShippingWhDetailQueryDTO s in result)
            {
                // The key joins the non-null values of the rule properties with no separator.
                // Dates are cut to yyyy-MM-dd so time of day does not split groups; values "A"
                // then "7" give the key "A7".
                string groupKey = string.Empty, detailGroupKey = string.Empty;
                foreach (PropertyInfo p in stockupProperty)
                {
                    if (p.GetValue(s, null) != null)
                    {
                        if (p.PropertyType == typeof(Nullable<DateTime>) || p.PropertyType == typeof(DateTime))
                        {
                            groupKey += Convert.ToDateTime(p.GetValue(s, null)).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            groupKey += p.GetValue(s, null)?.ToString();
                        }
                    }
                }
                // The tracing list is built empty here, so this loop adds nothing and
                // detailGroupKey stays an empty string.
                foreach (PropertyInfo p in tracingProperty)
                {
                    if (p.GetValue(s, null) != null)
                    {
                        if (p.PropertyType == typeof(Nullable<DateTime>) || p.PropertyType == typeof(DateTime))
                        {
                            detailGroupKey += Convert.ToDateTime(p.GetValue(s, null)).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            detailGroupKey += p.GetValue(s, null)?.ToString();
                        }
                    }
                }
                // The first row with a key becomes the group's representative row. Its non-rule
                // attributes are blanked (null for dates, empty string otherwise) so they do not
                // suggest a single value for the whole group.
                if (!resultDic.ContainsKey(groupKey))
                {
                    foreach (PropertyInfo p in arr)
                    {
                        if (tempFile.Contains(p.Name))
                        {
                            if (p.PropertyType == typeof(Nullable<DateTime>) || p.PropertyType == typeof(DateTime))
                            {
                                p.SetValue(s, null);
                            }
                            else
                            {
                                p.SetValue(s, "");
                            }
                        }
                    }
                    // Maps a tracing key to the first group key seen with it; with an empty
                    // tracing key only one entry is ever added.
                    if (!dic.ContainsKey(detailGroupKey))
                    {
                        dic.Add(detailGroupKey, groupKey);
                    }
                    resultDic.Add(groupKey, s);
                }
                else
                {
                    // Later rows only add their quantity; two rows with 5 and 3 available under
                    // one key leave one row showing 8.
                    resultDic[groupKey].AVAILABLE_QTY += s.AVAILABLE_QTY;
                }
            }
            // Keys for stock-up details are built from the same tracing field names so they can be
            // compared with the keys stored in dic.
            List<PropertyInfo> pickupProperty = typeof(shipping_stockup_detail).GetProperties().Where(w => tracingfieldList.Contains(w.Name)).OrderBy(s => s.Name).ToList();
            foreach (shipping_stockup_detail pickingObj in stockupDetailList)
            {
                string groupKeyPicking = string.Empty;
                foreach (PropertyInfo p in pickupProperty)
                {
                    if (p.GetValue(pickingObj, null) != null)
                    {
                        if (p.PropertyType == typeof(Nullable<DateTime>) || p.PropertyType == typeof(DateTime))
                        {
                            groupKeyPicking += Convert.ToDateTime(p.GetValue(pickingObj, null)).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            groupKeyPicking += p.GetValue(pickingObj, null)?.ToString();
                        }
                    }
                }
                foreach (var detailKvp in dic)
                {
                    if (detailKvp.Key == groupKeyPicking)
                    {
                        foreach (var resultKvp in resultDic)
                        {
                            // This is a substring test, so every group key that contains the
                            // mapped key is reduced, not only an exact match.
                            if (resultKvp.Key.Contains(detailKvp.Value))
                            {
                                // The outstanding quantity is STOCKUP_QTY less PICKED_QTY via
                                // GetDecReduce; with 8 available, 4 stocked up and 1 picked, the
                                // group drops to 5.
                                var pickingQty = CommonMethod.GetDecReduce(pickingObj.STOCKUP_QTY, pickingObj.PICKED_QTY);
                                resultKvp.Value.AVAILABLE_QTY -= pickingQty;
                            }
                        }
                    }
                }

            }
            if (resultDic != null && resultDic.Count > 0)
            {
                result = new List<ShippingWhDetailQueryDTO>();
                foreach (var kv in resultDic)
                {
                    // Groups at zero or below are dropped only when isShippPickLoc holds;
                    // otherwise placeholders and exhausted groups stay listed.
                    if (!isShippPickLoc || kv.Value.AVAILABLE_QTY > 0)
                    {
                        result.Add(kv.Value);
                    }
                }
            }
            int total = 0;
            // Remaining query conditions are applied in memory, then a page is cut by skipping
            // (CurrentPage - 1) × PageSize rows; page 3 of size 20 skips 40. The unpaged count is
            // written back to the caller's PageInfo.
            result = Pagination<ShippingWhDetailQueryDTO>.PageList(result.AsQueryable().Where(seachParameters.QueryModel, ""), (seachParameters.PageInfo.CurrentPage - 1) * seachParameters.PageInfo.PageSize, seachParameters.PageInfo.PageSize, seachParameters.PageInfo.SortField, seachParameters.PageInfo.SortDirection, out total, true).ToList();
            seachParameters.PageInfo.TotalCount = total;
            List<string> locs = result.Select(s => s.LOC).Distinct().ToList();
            // One query loads all locations on this page instead of one lookup per row.
            List<location> locList = _repo.GetByQuery<location>(q => locs.Contains(q.LOC));
            int index = 1;
            foreach (var item in result)
            {
                // A new GUID is created per row on every call. Allocation starts at zero, and the
                // target case and LPN default to the current ones.
                item.GUID = Guid.NewGuid().ToString("N");
                item.ALLOCATED_QTY = 0;
                item.SKU_NAME = ShippingStockDTO.SKU_NAME;
                item.PACK_ID = ShippingStockDTO.PACK_ID;
                item.PACK_QTY = ShippingStockDTO.PACK_QTY;
                item.UOM_ID = ShippingStockDTO.UOM_ID;
                item.TO_CASE_ID = item.CASE_ID;
                item.TO_LPN_ID = item.LPN_ID;
                // SEQ_NO counts from 1 within the returned page, not across the whole result.
                item.SEQ_NO = index;
                var loc = locList.FirstOrDefault(f => f.LOC == item.LOC);
                if (loc != null)
                {
                    item.LOC_USAGE_SC = loc.LOC_USAGE_SC;
                }
                // Vendor name is cleared unless VENDOR_ID is a grouping field, because a merged
                // group may span several vendors.
                if (!stockupfieldList.Contains("VENDOR_ID"))
                {
                    item.VENDOR_NAME = null;
                }
                returnList.Add(item);
                index++;
            }

            return returnList;
        }
    }
}
