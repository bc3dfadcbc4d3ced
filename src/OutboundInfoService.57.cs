/*
 * Builds the list of stock rows a user can manually allocate for one owner and SKU. It assembles a
 * SQL condition string from the query DTO and the LOC search items, and picks an ORDER BY from the
 * SKU's rotation rule, falling back to the owner's rule. It then runs the manual-allocation query
 * and, for piece locations, keeps only replenishment target locations. Outstanding stockup
 * quantities are subtracted by matching a composite key, and the rows are filtered, paged and
 * filled in. seachParameters.PageInfo is changed in place: SortField is rewritten and TotalCount
 * is set.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Save;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.TransferModel;
using Nest;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.OptimizeResolvers;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// The caller reads the total row count from seachParameters.PageInfo.TotalCount after the
        /// call, because the returned list only holds the current page.
        /// </summary>
        public List<ShippingWhDetailQueryDTO> GetManualAllocationDataByGroupSku(BatchManuaStockupGroupDTO ShippingStockDTO, ShippingStockupDetailQueryEditDTO queryInfo, SearchParameters seachParameters)
        {
            var owner_id = string.Empty;
            var context = UnityTool.GetUnityContainer();
            var ownerRep = context.Resolve<CrudRepository<owner>>();
            var shig_rep = context.Resolve<CrudRepository<shipping_order_detail>>();
            var t_repTransport = context.Resolve<CrudRepository<shipping_transport>>();
            var s_rep = context.Resolve<CrudRepository<shipping_stockup_detail>>();
            var s_repDetailLot = context.Resolve<CrudRepository<shipping_detail_lot>>();
            var rep_sku_rep = context.Resolve<CrudRepository<sku_replenishment>>();
            var repDetail = context.Resolve<CrudRepositoryBase>();
            var swds = context.Resolve<NextNumGenService>();
            var ocm = context.Resolve<OutboundCommonMethod>();
            var outfunc = context.Resolve<OutboundFunction>();
            var uow = context.Resolve<UnitOfWork<scmwmsContext>>();
            WaveStockupService wavestockup_service = new WaveStockupService(context);
            var dtoResListALL = new List<ShippingWhDetailQueryDTO>();
            var SKU_PROPERTY = !string.IsNullOrEmpty(ShippingStockDTO.SKU_PROPERTY) ? ShippingStockDTO.SKU_PROPERTY : ""; 
            //获取工作配置
            var whConfig = context.Resolve<WHConfigQueryDTO>();
            //拼接查询条件的sql
            string strSearch = "";//查询条件字符串
            if (ShippingStockDTO != null)
            {
                // Each GetDtoToSearchSqlWhere call appends the conditions taken from queryInfo for
                // one table, and the fragments are joined in order into strSearch.
                strSearch += queryInfo.GetDtoToSearchSqlWhere<ShippingStockupDetailQueryEditDTO, inv_lot_loc_lpn_case>("INV_LOT_LOC_LPN_CASE", SqlType: "MYSQL");
                strSearch += queryInfo.GetDtoToSearchSqlWhere<ShippingStockupDetailQueryEditDTO, LotAttributeDTO>("LOT_ATTRIBUTE", true, whConfig.WH_DATABASE_TYPE.ToUpper());
                //生产日期
                if (queryInfo.PRODUCT_DATE_BACK_DAY > 0)
                {
                    // The back-day condition is added only when no explicit PRODUCE_DATE is given,
                    // so an explicit date takes precedence.
                    if (!queryInfo.PRODUCE_DATE.HasValue)
                        strSearch = AppendProductBackDay(queryInfo, repDetail, strSearch);
                }
                strSearch += queryInfo.GetDtoToSearchSqlWhere<ShippingStockupDetailQueryEditDTO, location>(null, true, "LOC_USAGE_SC");
                if (!string.IsNullOrEmpty(queryInfo.RECEIPT_STATUS))
                {
                    // If every entry is blank, the list is empty and no IN clause is added, which
                    // avoids producing "IN ()".
                    var receiptStatusList = ToReceiptStatusInList(queryInfo.RECEIPT_STATUS);
                    if (!string.IsNullOrEmpty(receiptStatusList))
                    {
                        strSearch += $" AND RECEIPT.RECEIPT_STATUS_SC IN ({receiptStatusList}) ";
                    }
                }
            }
            if (seachParameters != null)
            {

                // LOC conditions are copied into a separate SearchParameters under the prefixed
                // column INV_LOT_LOC_LPN_CASE.LOC for the SQL. The original items stay in
                // QueryModel and are applied again in memory later.
                if (seachParameters.QueryModel.Items.Any(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace((a.Value).ToString())))
                {
                    SearchParameters tempSearch = new SearchParameters();

                    seachParameters.QueryModel.Items.Where(a => a.Field == "LOC" && !string.IsNullOrWhiteSpace((a.Value).ToString())).ForEach(f =>
                    {
                        tempSearch.QueryModel.Items.Add((new ConditionItem() { Field = "INV_LOT_LOC_LPN_CASE.LOC", Method = f.Method, Value = f.Value }));
                    });
                    strSearch += $" AND {tempSearch.GetSqlWhere()}";
                }
            }

            //获取货品周转规则，没填则取货主的
            var tempRule = uow.DataContext.sku_rule.AsNoTracking().Where(w => w.OWNER_ID == ShippingStockDTO.OWNER_ID && ShippingStockDTO.SKU_ID == w.SKU_ID).ToList().Select(s => new { SKU_ID = s.SKU_ID, ROTATION_RULE_ID = s.ROTATION_RULE_ID }).Distinct().ToList().FirstOrDefault(f => f.SKU_ID == ShippingStockDTO.SKU_ID)?.ROTATION_RULE_ID;
            // The SKU-specific rotation rule wins. The owner's ROTATION_RULE_ID is used only when
            // none exists, and with neither, orderStr stays empty.
            if (string.IsNullOrEmpty(tempRule))
            {
                var temp_ownerList = uow.DataContext.owners.AsNoTracking().Where(w => w.OWNER_ID == ShippingStockDTO.OWNER_ID).ToList();

                if (!temp_ownerList.IsEmpty())
                {
                    tempRule = temp_ownerList.FirstOrDefault().ROTATION_RULE_ID;
                }
            }
            var orderStr = "";
            if (!string.IsNullOrEmpty(tempRule))
            {
                // Turns the rule's detail rows into an ORDER BY expression list.
                orderStr = CommonMethod.RotationRuleList2Sql(
                   CacheMethod.GetRotationRuleDetailList(tempRule, context));
            }
            if (!string.IsNullOrEmpty(orderStr))
            {
                orderStr = $" ORDER BY {orderStr}";
            }
            //判断当前件拣货位是否超上限
            var pieceLocLimit3034 = CacheMethod.GetSetting("SYS-10024", null, context);
            // add_over_loc is false only when setting SYS-10024 is "Y" and the requested usage is
            // exactly "PieceLoc". When it is false, rows with no remaining quantity are kept and
            // empty replenishment locations can be offered.
            var add_over_loc = !(pieceLocLimit3034 != null && "Y".Equals(pieceLocLimit3034.VALUE)
                && "PieceLoc".Equals(ShippingStockDTO.LOC_USAGE_SC));
            if (!string.IsNullOrWhiteSpace(seachParameters.PageInfo.SortField))
            {
                // CAN_STOCKUP_QTY is replaced first because it contains STOCKUP_QTY; in the other
                // order it would become "CAN_AVAILABLE_QTY".
                seachParameters.PageInfo.SortField = seachParameters.PageInfo.SortField.Replace("CAN_STOCKUP_QTY", "AVAILABLE_QTY").Replace("STOCKUP_QTY", "AVAILABLE_QTY");
            }
            // A client sort field goes into the SQL only if it consists of letters, digits,
            // underscores and dots. Anything else, such as "LOC desc", falls back to the rotation
            // order. The sort direction is applied later in memory.
            var sortSql = !string.IsNullOrEmpty(seachParameters.PageInfo.SortField) && Regex.IsMatch(seachParameters.PageInfo.SortField, @"^[A-Za-z0-9_\.]+$") ? " ORDER BY " + seachParameters.PageInfo.SortField : orderStr;
            // The SKU_PROPERTY literal has backslashes and single quotes doubled, so O'K becomes
            // 'O''K'.
            var dtoResList = repDetail.SqlQuery<ShippingWhDetailQueryDTO>(DBSql.GetManualAllocate(ShippingStockDTO.OWNER_ID, ShippingStockDTO.SKU_ID, add_over_loc, (string.IsNullOrEmpty(SKU_PROPERTY) ? " " + strSearch : " AND LOT_ATTRIBUTE.SKU_PROPERTY ='" + SKU_PROPERTY.Replace("\\", "\\\\").Replace("'", "''") + "' " + strSearch) + sortSql));
            // For piece locations, only rows whose LOC is a replenishment target for this owner,
            // SKU and usage are kept.
            if (ShippingStockDTO != null && ShippingStockDTO.LOC_USAGE_SC != null && ShippingStockDTO.LOC_USAGE_SC.ToUpper() == "PIECELOC")
            {
                var skuRep = rep_sku_rep.GetByQuery(x => x.OWNER_ID == ShippingStockDTO.OWNER_ID && x.SKU_ID == ShippingStockDTO.SKU_ID && x.TO_LOC_USAGE == ShippingStockDTO.LOC_USAGE_SC);
                var sku_replenishment_loc = skuRep.Select(x => x.LOC).ToList();
                dtoResList = dtoResList
                     .Where(x => sku_replenishment_loc.Contains(x.LOC)).ToList();
                // When nothing remains and over-limit allocation is off, each replenishment
                // location becomes a placeholder row with no quantity, so it can still be chosen.
                if (!dtoResList.Any() && !add_over_loc)
                {
                    var temInfo = sku_replenishment_loc.Select(s => new ShippingWhDetailQueryDTO
                    {
                        OWNER_ID = ShippingStockDTO.OWNER_ID,
                        SKU_ID = ShippingStockDTO.SKU_ID,
                        SKU_OWNER_ID = ShippingStockDTO.SKU_OWNER_ID,
                        LOC = s,
                        SKU_PROPERTY = "OK"
                    }).ToList();
                    dtoResList.AddRange(temInfo);
                }
            }
            // Keys carry the row index so duplicate stock rows stay distinct entries.
            var dtoResListHash = new Dictionary<string, ShippingWhDetailQueryDTO>();
            var list = wavestockup_service.SerStockuoDetail(new List<string>() { ShippingStockDTO.OWNER_ID }, new List<string>() { ShippingStockDTO.SKU_ID });
            var dd = typeof(shipping_stockup_detail).GetProperties();
            // Only fields present on both shipping_stockup_detail and the DTO are used, so keys
            // built from either type compare correctly.
            var keyFields = StockKeyFields.Where(f => dd.Any(p => p.Name == f) && typeof(ShippingWhDetailQueryDTO).GetProperty(f) != null).ToList();
            for (var i = 0; i < dtoResList.Count; i++)
            {
                // A row key looks like "|O1|S1|L1|A01|P1|C1|0". Because the base key ends with
                // "|", the Contains test below matches it whatever index follows.
                dtoResListHash[BuildStockKey(dtoResList[i], keyFields) + i] = dtoResList[i];
            }
            foreach (var item in list)
            {
                // Each row whose key matches loses STOCKUP_QTY minus PICKED_QTY; for example,
                // stockup 10 and picked 4 take AVAILABLE_QTY from 25 to 19. Several rows sharing a
                // key are each reduced.
                var itemResult = BuildStockKey(item, keyFields);
                foreach (KeyValuePair<string, ShippingWhDetailQueryDTO> dtoItem in dtoResListHash)
                {
                    if (dtoItem.Key.Contains(itemResult))
                    {
                        var count = CommonMethod.GetDecReduce(item.STOCKUP_QTY, item.PICKED_QTY);
                        dtoResListHash[dtoItem.Key].AVAILABLE_QTY -= count;
                    }
                }
            }
            // With add_over_loc true, only rows with positive remaining quantity survive.
            // Otherwise every row is kept, including placeholders and zero or negative balances.
            if (dtoResListHash != null && dtoResListHash.Count > 0)
            {
                dtoResList = new List<ShippingWhDetailQueryDTO>();
                foreach (KeyValuePair<string, ShippingWhDetailQueryDTO> dtoItem in dtoResListHash)
                {
                    if (!add_over_loc || dtoItem.Value.AVAILABLE_QTY > 0)
                    {
                        dtoResList.Add(dtoItem.Value);
                    }
                }
            }
            int totalCount = 0;
            // The remaining QueryModel conditions are applied in memory before paging. CurrentPage
            // is 1-based, so page 3 with size 20 skips 40 rows.
            dtoResList = dtoResList.AsQueryable().Where(seachParameters.QueryModel).PageList((seachParameters.PageInfo.CurrentPage - 1) * seachParameters.PageInfo.PageSize, seachParameters.PageInfo.PageSize, seachParameters.PageInfo.SortField, seachParameters.PageInfo.SortDirection, out totalCount, true).ToList();
            seachParameters.PageInfo.TotalCount = totalCount;
            var locs = dtoResList.Select(s => s.LOC).Distinct().ToList();
            // Location usage is loaded only for the locations on the current page.
            var locData = repDetail.GetByQuery<location>(q => locs.Contains(q.LOC));

            var sequence = 1;
            foreach (var item in dtoResList)
            {
                // Every row gets a fresh GUID and ALLOCATED_QTY 0. The descriptive fields are
                // copied from the request, and the target case and LPN default to the source.
                // SEQ_NO counts from 1 within the page.
                item.GUID = Guid.NewGuid().ToString("N");
                item.ALLOCATED_QTY = 0;
                item.SKU_NAME = ShippingStockDTO.SKU_NAME;
                item.PACK_ID = ShippingStockDTO.PACK_ID;
                item.PACK_QTY = ShippingStockDTO.PACK_QTY;
                item.UOM_ID = ShippingStockDTO.UOM_ID;
                item.TO_CASE_ID = item.CASE_ID;
                item.TO_LPN_ID = item.LPN_ID;
                item.SEQ_NO = sequence;
                var temLoc = locData.FirstOrDefault(f => f.LOC == item.LOC);
                if (temLoc != null)
                {
                    item.LOC_USAGE_SC = temLoc.LOC_USAGE_SC;
                }
                dtoResListALL.Add(item);
                sequence++;
            }
            return dtoResListALL;
        }

        /// <summary>
        /// Composite key fields that match stockup details to stock rows.
        /// </summary>
        private static readonly string[] StockKeyFields = { "OWNER_ID", "SKU_ID", "LOT_NUM", "LOC", "LPN_ID", "CASE_ID" };

        /// <summary>
        /// Reads each property by reflection, and a missing or null property gives an empty
        /// segment. For the fields OWNER_ID and SKU_ID this yields "|O1|S1|".
        /// </summary>
        private static string BuildStockKey(object source, List<string> fields)
        {
            var type = source.GetType();
            return "|" + string.Join("|", fields.Select(f => Convert.ToString(type.GetProperty(f)?.GetValue(source)))) + "|";
        }

        /// <summary>
        /// Entries are trimmed, one matching pair of outer quotes is stripped, empty entries are
        /// dropped, and each value is escaped and re-quoted. For example, the entries 'A', "B", an
        /// empty entry and C give 'A','B','C'.
        /// </summary>
        private static string ToReceiptStatusInList(string values)
        {
            return string.Join(",", values.Split(',')
                .Select(v => v.Trim())
                .Select(v => v.Length >= 2 && ((v.StartsWith("'") && v.EndsWith("'")) || (v.StartsWith("\"") && v.EndsWith("\""))) ? v.Substring(1, v.Length - 2) : v)
                .Where(v => v.Length > 0)
                .Select(v => "'" + v.Replace("\\", "\\\\").Replace("'", "''") + "'"));
        }


    }
}
