/*
 * Builds per-owner, per-SKU inventory summaries from the vinv_sku_query and vinv_sku_query_hold
 * views by splitting the caller's search conditions according to where each can be tested. SKU and
 * owner conditions narrow both views. The user-identity filter and the remaining row-level
 * conditions narrow the main view. Quantity and hold conditions are held back and tested in memory
 * against summed groups. When a hold condition is present, hold totals drive the result and the
 * main view is queried per group; otherwise main-view totals drive it and the hold view is queried
 * per group. The qualifying group count is written to the caller's PageInfo.TotalCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Common.Utils;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Dapper;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Report;
using Panda.DynamicWebApi.Attributes;
using System.Linq.Dynamic.Core;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 库存查询

        /// <summary>
        /// 货主、货主名称筛选带收货/在库/发货/滞销
        /// </summary>
        /// <returns></returns>
        public List<VInvSkuQueryDTO> GetInvSkuQueryDTOList(SearchParameters seachParameters, string EquipmentType = "PC")
        {
            // Receives only the items that pass every check below, so it is returned empty when no
            // group qualifies.
            var result = new List<VInvSkuQueryDTO>();
            // The repository that turns SearchParameters into queryables is resolved from the
            // container returned by UnityTool.
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            CrudRepositoryBase crudRepository = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> ouw = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Removing a condition from this list keeps it out of the main-view query built later
            // from seachParameters, so that condition is tested only against summed group values.
            var seachParameters_hold = seachParameters.QueryModel.Items;

            // Carries only the SKU_ID and OWNER_ID conditions, so the hold view is narrowed to the
            // same owners and SKUs as the main view.
            SearchParameters seachParameters_static = new SearchParameters()
            {
                PageInfo = seachParameters.PageInfo,
                QueryModel = new QueryModel()
            };
            // These conditions are copied, not removed, so the main view is filtered by them as
            // well.
            var staticList = seachParameters_hold.Where(c => c.Field == "SKU_ID" || c.Field == "OWNER_ID").ToList();
            seachParameters_static.QueryModel.Items.AddRange(staticList);

            // Collects conditions on summed quantities, which exist only after grouping, so they
            // are evaluated in memory on VInvSkuQueryDTO items.
            SearchParameters seachParameters_qty = new SearchParameters
            {
                PageInfo = seachParameters.PageInfo,
                QueryModel = new QueryModel()
            };
            // INV_QTY moves only as a greater-than test with a positive value. For example,
            // INV_QTY > 0 is moved, while INV_QTY = 5 or INV_QTY > -1 stays among the row-level
            // conditions.
            var cInvQty = seachParameters_hold.FirstOrDefault(c => c.Field == "INV_QTY");
            // Convert.ToDecimal throws on a non-numeric Value, and a null Value converts to 0, so
            // a null Value is not moved.
            if (cInvQty is not null && cInvQty.Method == QueryMethod.GreaterThan && Convert.ToDecimal(cInvQty.Value) > 0)
            {
                // Only the first INV_QTY condition is moved; any further ones stay in the
                // row-level list.
                seachParameters_qty.QueryModel.Items.Add(cInvQty);
                seachParameters_hold.Remove(cInvQty);
            }

            // ALLOCATED_QTY, PICKED_QTY and PUTAWAY_QTY conditions move whatever their method and
            // value, but again only the first condition of each field.
            var cAllocatedQty = seachParameters_hold.FirstOrDefault(c => c.Field == "ALLOCATED_QTY");
            if (cAllocatedQty is not null)
            {
                seachParameters_qty.QueryModel.Items.Add(cAllocatedQty);
                seachParameters_hold.Remove(cAllocatedQty);
            }

            var cPickedQty = seachParameters_hold.FirstOrDefault(c => c.Field == "PICKED_QTY");
            if (cPickedQty is not null)
            {
                seachParameters_qty.QueryModel.Items.Add(cPickedQty);
                seachParameters_hold.Remove(cPickedQty);
            }

            var cPutawayQty = seachParameters_hold.FirstOrDefault(c => c.Field == "PUTAWAY_QTY");
            if (cPutawayQty is not null)
            {
                seachParameters_qty.QueryModel.Items.Add(cPutawayQty);
                seachParameters_hold.Remove(cPutawayQty);
            }

            // Separate holder for the HOLD_QTY condition; whether it is filled decides which view
            // drives the result below.
            SearchParameters seachParameters_hold_status = new SearchParameters
            {
                PageInfo = seachParameters.PageInfo,
                QueryModel = new QueryModel()
            };
            // Only the first HOLD_QTY condition is taken.
            var cHoldStatus = seachParameters_hold.FirstOrDefault(c => c.Field == "HOLD_QTY");
            if (cHoldStatus is not null)
            {
                seachParameters_hold_status.QueryModel.Items.Add(cHoldStatus);
                seachParameters_hold.Remove(cHoldStatus);
            }

            // 公共货主过滤条件
            var commonSql = new StringBuilder();
            // CommonMethod builds a predicate string scoped to the caller's identity,
            // MercyType.InvQueryBySku and EquipmentType. It is applied through
            // System.Linq.Dynamic.Core's string Where, and only when it is non-empty.
            commonSql.Append(CommonMethod.FilterDataByUserIdentity<vinv_sku_query, vinv_sku_query>(seachParameters, MercyType.InvQueryBySku, EquipmentType, false));

            // 获取视图集合
            var qData = crudRepository.GetQueryableByQuery<vinv_sku_query>(seachParameters);
            if (commonSql.Length > 0)
                qData = qData.Where(commonSql.ToString());
            // The hold view is narrowed only by SKU and owner conditions, so the other row-level
            // conditions do not reduce hold totals.
            var qHoldData = crudRepository.GetQueryableByQuery<vinv_sku_query_hold>(seachParameters_static);

            #region 最终数据
                        // With a hold condition present, the hold rows are loaded and summed per
                        // owner and SKU first, because the condition applies to that sum.
                        if (seachParameters_hold_status.QueryModel.Items.Count > 0)
                        {
                            // 条件组装-过滤条件最终数据-英文名sku_name2字段是全名
                            var pageData = qHoldData.ToList().GroupBy(r => new { r.OWNER_ID, r.SKU_ID }).Select(x => new VInvSkuQueryDTO
                            {
                                SKU_ID = x.Key.SKU_ID,
                                OWNER_ID = x.Key.OWNER_ID,
                                HOLD_QTY = x.Sum(p => p.HOLD_QTY)
                            }).ToList();
                            // The count uses the hold condition only. Groups dropped later, for
                            // lacking main-view rows or failing a quantity condition, still count.
                            // For example, if 10 groups pass the hold test and 3 fail INV_QTY > 0,
                            // TotalCount is 10 but the result holds 7.
                            int totalCount = pageData.AsQueryable().Where(seachParameters_hold_status.QueryModel).Count();
                            var listData = pageData.AsQueryable().Where(seachParameters_hold_status.QueryModel).Sort(seachParameters_hold_status.PageInfo);
                            // TotalCount is the number of groups that meet the hold condition.
                            seachParameters.PageInfo.TotalCount = totalCount;
                            // Each hold group is completed from the main view and then re-tested
                            // against the quantity conditions.
                            foreach (var item in listData.ToList())
                            {
                                // A fresh GUID is made on every call, so it identifies a row only
                                // within one response.
                                item.GUID = Guid.NewGuid().ToString();
                                // This runs one main-view query per hold group. If a SKU's rows
                                // differ in any grouped descriptive field, FirstOrDefault keeps
                                // only one of those groups and its sums.
                                var xdata = qData.Where(c => c.SKU_ID == item.SKU_ID && c.OWNER_ID == item.OWNER_ID).GroupBy(c => new
                                {
                                    c.OWNER_ID,
                                    c.OWNER_NAME,
                                    c.SKU_ID,
                                    c.SKU_NAME,
                                    c.SKU_NAME2,
                                    c.SKU_CLASS_ID,
                                    c.SKU_COLOR,
                                    c.SKU_STYLE,
                                    c.SKU_SPEC,
                                    c.B_UDF1,
                                    c.SAFETY_INV_QTY,
                                    c.CASE_PACK_QTY,
                                    c.PACK_NAME,
                                    c.UOM_ID,
                                    c.UOM_NAME
                                }).Select(x => new VInvSkuQueryDTO
                                {
                                    OWNER_ID = x.Key.OWNER_ID,
                                    SKU_ID = x.Key.SKU_ID,
                                    SKU_NAME = x.Key.SKU_NAME,
                                    SKU_NAME2 = x.Key.SKU_NAME2,
                                    SKU_CLASS_ID = x.Key.SKU_CLASS_ID,
                                    SKU_COLOR = x.Key.SKU_COLOR,
                                    SKU_STYLE = x.Key.SKU_STYLE,
                                    SKU_SPEC = x.Key.SKU_SPEC,
                                    B_UDF1 = x.Key.B_UDF1,
                                    SAFETY_INV_QTY = x.Key.SAFETY_INV_QTY,
                                    CASE_PACK_QTY = x.Key.CASE_PACK_QTY,
                                    INV_QTY = x.Sum(p => p.INV_QTY),
                                    ALLOCATED_QTY = x.Sum(p => p.ALLOCATED_QTY),
                                    PICKED_QTY = x.Sum(p => p.PICKED_QTY),
                                    PUTAWAY_QTY = x.Sum(p => p.PUTAWAY_QTY),
                                    HOLD_QTY = 0,
                                    PACK_NAME = x.Key.PACK_NAME,
                                    UOM_ID = x.Key.UOM_ID,
                                    UOM_NAME = x.Key.UOM_NAME,
                                    OWNER_NAME = x.Key.OWNER_NAME
                                }).FirstOrDefault();
                                //计算CASE
                                if (xdata != null)
                                {
                                    // Reached only when the main view has rows for this owner and
                                    // SKU, so a SKU found only in the hold view is left out. The
                                    // item keeps the HOLD_QTY summed from the hold view, not the 0
                                    // set in xdata.
                                    item.OWNER_NAME = xdata.OWNER_NAME;
                                    item.SKU_NAME = xdata.SKU_NAME;
                                    item.SKU_NAME2 = xdata.SKU_NAME2;
                                    item.SKU_CLASS_ID = xdata.SKU_CLASS_ID;
                                    item.SKU_COLOR = xdata.SKU_COLOR;
                                    item.SKU_STYLE = xdata.SKU_STYLE;
                                    item.SKU_SPEC = xdata.SKU_SPEC;
                                    item.B_UDF1 = xdata.B_UDF1;

                                    item.CASE_PACK_QTY = xdata.CASE_PACK_QTY;
                                    // CASE_PACK_QTY 0 is guarded to give 0 cases. For example,
                                    // INV_QTY 48 with CASE_PACK_QTY 12 gives 4.
                                    item.INVENTORY_CASE = xdata.CASE_PACK_QTY == 0 ? 0 : xdata.INV_QTY / xdata.CASE_PACK_QTY;
                                    item.PACK_NAME = xdata.PACK_NAME;
                                    item.UOM_ID = xdata.UOM_ID;
                                    item.UOM_NAME = xdata.UOM_NAME;

                                    // Sums must be copied before the quantity test below, since
                                    // that test reads them from the item.
                                    item.INV_QTY = xdata.INV_QTY;
                                    item.ALLOCATED_QTY = xdata.ALLOCATED_QTY;
                                    item.PICKED_QTY = xdata.PICKED_QTY;
                                    item.PUTAWAY_QTY = xdata.PUTAWAY_QTY;

                                    // The quantity conditions are applied to this single item by
                                    // wrapping it in a one-element queryable, the same way the
                                    // grouped lists are filtered.
                                    if (new List<VInvSkuQueryDTO> { item }.AsQueryable().Where(seachParameters_qty.QueryModel).Any())
                                        result.Add(item);
                                }
                            }
                        }
                        else
                        {
                            // 条件组装-过滤条件最终数据-英文名sku_name2字段是全名
                            var pageData = qData.ToList().GroupBy(c => new
                            {
                                c.OWNER_ID,
                                c.SKU_ID,
                                c.SKU_NAME,
                                c.SKU_NAME2,
                                c.SKU_CLASS_ID,
                                c.SKU_COLOR,
                                c.SKU_STYLE,
                                c.SKU_SPEC,
                                c.B_UDF1,
                                c.SAFETY_INV_QTY,
                                c.CASE_PACK_QTY,
                                c.PACK_NAME,
                                c.UOM_ID,
                                c.UOM_NAME
                            }).Select(x => new VInvSkuQueryDTO
                            {
                                OWNER_ID = x.Key.OWNER_ID,
                                SKU_ID = x.Key.SKU_ID,
                                SKU_NAME = x.Key.SKU_NAME,
                                SKU_NAME2 = x.Key.SKU_NAME2,
                                SKU_CLASS_ID = x.Key.SKU_CLASS_ID,
                                SKU_COLOR = x.Key.SKU_COLOR,
                                SKU_STYLE = x.Key.SKU_STYLE,
                                SKU_SPEC = x.Key.SKU_SPEC,
                                B_UDF1 = x.Key.B_UDF1,
                                SAFETY_INV_QTY = x.Key.SAFETY_INV_QTY,
                                CASE_PACK_QTY = x.Key.CASE_PACK_QTY,
                                INV_QTY = x.Sum(p => p.INV_QTY),
                                ALLOCATED_QTY = x.Sum(p => p.ALLOCATED_QTY),
                                PICKED_QTY = x.Sum(p => p.PICKED_QTY),
                                PUTAWAY_QTY = x.Sum(p => p.PUTAWAY_QTY),
                                HOLD_QTY = 0,
                                PACK_NAME = x.Key.PACK_NAME,
                                UOM_ID = x.Key.UOM_ID,
                                OWNER_NAME = x.First().OWNER_NAME,
                                UOM_NAME = x.Key.UOM_NAME
                            }).ToList();
                            // Without a hold condition, all filtered main-view rows are grouped in
                            // memory. OWNER_NAME is not part of the key and is taken from the
                            // group's first row. Rows of one SKU that differ in any key field give
                            // separate result rows. Both the count and the list apply the quantity
                            // conditions.
                            int totalCount = pageData.AsQueryable().Where(seachParameters_qty.QueryModel).Count();
                            var listData = pageData.AsQueryable().Where(seachParameters_qty.QueryModel).Sort(seachParameters_qty.PageInfo);
                            // TotalCount is the number of groups that meet the quantity conditions.
                            seachParameters.PageInfo.TotalCount = totalCount;
                            // Every item from the sorted list is added, with hold totals filled in
                            // afterwards.
                            foreach (var item in listData.ToList())
                            {
                                // As in the hold branch, the GUID is new on each call.
                                item.GUID = Guid.NewGuid().ToString();
                                // This runs one hold-view query per group, summing HOLD_QTY over
                                // that owner and SKU.
                                var xdata = qHoldData.Where(c => c.OWNER_ID == item.OWNER_ID && c.SKU_ID == item.SKU_ID).GroupBy(r => new { r.OWNER_ID, r.SKU_ID }).Select(x => new VInvSkuQueryDTO
                                {
                                    HOLD_QTY = x.Sum(p => p.HOLD_QTY)
                                }).FirstOrDefault();
                                // When the hold view has no rows for the pair, HOLD_QTY keeps the
                                // 0 set during grouping.
                                if (xdata is not null) item.HOLD_QTY = xdata.HOLD_QTY;
                                // Uses the same case rule as the hold branch, guarded against a
                                // zero pack size.
                                item.INVENTORY_CASE = item.CASE_PACK_QTY == 0 ? 0 : item.INV_QTY / item.CASE_PACK_QTY;
                                result.Add(item);
                            }
                        }

            #endregion

            // Items appear in the order produced by Sort in whichever branch ran.
            return result;
        }

        #endregion

    }
}
