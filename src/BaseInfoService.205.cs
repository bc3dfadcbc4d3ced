/*
 * Works out how much stock is free for outbound conversion. It loads stock-up rows in status 10 or
 * 20, keeps those whose STOCKUP_QTY exceeds PICKED_QTY, loads the matching pick rows and lowers
 * each stock row's STOCKUP_QTY by the allocated quantity at the same order, line and LOC. It then
 * writes per-row totals back onto the caller's list. VInvSkuStock totals per owner and SKU, and
 * VInvSkuLocStock totals per owner, SKU and LOC. GetSearchParaByType drops query conditions that
 * name no property of T, then may add work-area authorization conditions.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extension;
using Quantum.FrameWorkCore.Reflection;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 出库库存转换操作，查询V视图转换可用库存数量
        /// </summary>
        private void VInvSkuStock(List<vinv_sku> list, IEnumerable<string> locIds = null,
            IEnumerable<string> zoneIds = null)
        {
            // The distinct owners and SKUs of the incoming rows bound the stock query, so only
            // stock that some list row can use is loaded.
            var ownerids = list.Select(s => s.OWNER_ID).Distinct().ToList();
            var ifoods = list.Select(s => s.SKU_ID).Distinct().ToList();
            // Only stock-up rows with status code 10 or 20 count as candidate stock.
            int[] stockupstatus = { 10, 20 };
            var searchPara = new SearchParameters();
            searchPara.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "OWNER_ID",
                Method = QueryMethod.In,
                Value = ownerids
            });
            searchPara.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "SKU_ID",
                Method = QueryMethod.In,
                Value = ifoods
            });
            searchPara.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "STOCKUP_STATUS_SC",
                Method = QueryMethod.In,
                Value = stockupstatus
            });
            // Zone and location filters are added only when a collection is passed. A non-null but
            // empty collection still adds an In condition.
            if (zoneIds != null)
            {
                searchPara.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ZONE_ID",
                    Method = QueryMethod.In,
                    Value = zoneIds
                });
            }

            if (locIds != null)
            {
                searchPara.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LOC",
                    Method = QueryMethod.In,
                    Value = locIds
                });
            }

            // The rows are loaded with AsNoTracking, so the STOCKUP_QTY changes made below stay in
            // memory and are not written back by the context.
            var stockdetail = _unitofWork.DataContext.v_shipping_stockup_detail.AsNoTracking()
                .Where(searchPara.QueryModel).ToList();
            //可用库存数量：STOCKUP_QTY=实库库存  - 已分配库存（STOCKUP_STATUS_SC<21）
            stockdetail = stockdetail.Where(s => s.STOCKUP_QTY - s.PICKED_QTY > 0).ToList();
            // When no stock row survives the filter, this block is skipped and each list item
            // keeps the STOCKUP_QTY it came in with.
            if (stockdetail != null && stockdetail.Count > 0)
            {
                //通过库存将所有关联分配出来
                var pickspids = stockdetail.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                // The pick query narrows only by order and line. LOC is matched in memory in the
                // loop below, so it may load picks at locations that have no stock row.
                var lineids = stockdetail.Select(s => (decimal?) s.ORDER_LINE_ID).Distinct().ToList();
                var spsearchPara = new SearchParameters();
                spsearchPara.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = pickspids
                });
                spsearchPara.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ORDER_LINE_ID",
                    Method = QueryMethod.In,
                    Value = lineids
                });
                var pickDetils = _unitofWork.DataContext.shipping_pick_detail.AsNoTracking()
                    .Where(spsearchPara.QueryModel).ToList();
                if (pickDetils.Count > 0)
                {
                    // One dictionary serves the whole loop and is passed to every GetDecReduceOnce
                    // call. Its entries, keyed by the order|line|LOC string, carry over from one
                    // stock row to the next.
                    var deducted = new Dictionary<string, decimal>();
                    foreach (var osiitem in stockdetail)
                    {
                        // Matches pick rows on order, line and LOC, so stock-up records sharing an
                        // order and line each have only their own location's allocation subtracted.
                        var pickitem = pickDetils.Where(w =>
                            w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID &&
                            w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID &&
                            w.LOC == osiitem.LOC);
                        if (pickitem != null && pickitem.ToList().Count > 0)
                        {
                            // Subtracts from STOCKUP_QTY the sum of ALLOCATED_QTY over pick rows
                            // with the same order, line and LOC, once across the records sharing them. For
                            // example, a record with STOCKUP_QTY 10 and two pick rows allocating 3 and 4 is left with 3.
                            osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID + "|" + osiitem.LOC, osiitem.STOCKUP_QTY, pickitem.Sum(s => s.ALLOCATED_QTY));
                        }
                    }
                }

                // This step must follow the deduction loop so it totals the reduced quantities. It
                // sums over every location and zone that passed the filters. For example, two rows
                // for the same owner and SKU left with 3 and 5 give the list item 8.
                list.ForEach(s =>
                {
                    var qty = stockdetail.Where(q => q.OWNER_ID == s.OWNER_ID && q.SKU_ID == s.SKU_ID)
                        .Sum(m => m.STOCKUP_QTY);
                    // Enumerable.Sum over decimal? returns 0 when no row matches, so an item with
                    // no stock gets 0. The ?? only converts the result to the non-nullable field
                    // type.
                    s.STOCKUP_QTY = qty ?? 0;
                });
            }
        }

        /// <summary>
        /// 出库库存转换操作，查询V视图转换可用库存数量
        /// </summary>
        private void VInvSkuLocStock(List<vinv_sku_loc> list)
        {
            // Here locations also come from the list, so the stock query is limited to the exact
            // owner, SKU and LOC values being asked about.
            var ownerids = list.Select(s => s.OWNER_ID).Distinct().ToList();
            var ifoods = list.Select(s => s.SKU_ID).Distinct().ToList();
            var locids = list.Select(s => s.LOC).Distinct().ToList();
            int[] stockupstatus = { 10, 20 };
            var searchPara = new SearchParameters();
            searchPara.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "OWNER_ID",
                Method = QueryMethod.In,
                Value = ownerids
            });
            searchPara.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "SKU_ID",
                Method = QueryMethod.In,
                Value = ifoods
            });
            searchPara.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "LOC",
                Method = QueryMethod.In,
                Value = locids
            });
            searchPara.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "STOCKUP_STATUS_SC",
                Method = QueryMethod.In,
                Value = stockupstatus
            });

            // This method reads the shipping_stockup_detail table rather than the
            // v_shipping_stockup_detail view, and it takes no zone filter.
            var stockdetail = _unitofWork.DataContext.shipping_stockup_detail.AsNoTracking()
                .Where(searchPara.QueryModel).ToList();
            //可用库存数量：STOCKUP_QTY=实库库存  - 已分配库存（STOCKUP_STATUS_SC<21）
            stockdetail = stockdetail.Where(s => s.STOCKUP_QTY - s.PICKED_QTY > 0).ToList();
            if (stockdetail != null && stockdetail.Count > 0)
            {
                //通过库存将所有关联分配出来
                var pickspids = stockdetail.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var lineids = stockdetail.Select(s => (decimal?) s.ORDER_LINE_ID).Distinct().ToList();
                var locs = stockdetail.Select(s => s.LOC).Distinct().ToList();
                var spsearchPara = new SearchParameters();
                spsearchPara.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = pickspids
                });
                spsearchPara.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ORDER_LINE_ID",
                    Method = QueryMethod.In,
                    Value = lineids
                });

                // Unlike VInvSkuStock, the pick query is also narrowed by LOC in the database. The
                // in-memory match below still checks the exact order, line and LOC combination.
                spsearchPara.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LOC",
                    Method = QueryMethod.In,
                    Value = locs
                });
                var pickDetils = _unitofWork.DataContext.shipping_pick_detail.AsNoTracking()
                    .Where(spsearchPara.QueryModel).ToList();
                if (pickDetils.Count > 0)
                {
                    var deducted = new Dictionary<string, decimal>();
                    foreach (var osiitem in stockdetail)
                    {
                        // Here too the match includes LOC, so picks at one location are not
                        // subtracted from another.
                        var pickitem = pickDetils.Where(w =>
                            w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID &&
                            w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID &&
                            w.LOC == osiitem.LOC);
                        if (pickitem != null && pickitem.ToList().Count > 0)
                        {
                            osiitem.STOCKUP_QTY = CommonMethod.GetDecReduceOnce(deducted, osiitem.SHIPPING_ORDER_ID + "|" + osiitem.ORDER_LINE_ID + "|" + osiitem.LOC, osiitem.STOCKUP_QTY, pickitem.Sum(s => s.ALLOCATED_QTY));
                        }
                    }
                }

                // Totals are kept per owner, SKU and LOC, so each list row receives only the stock
                // at its own location.
                list.ForEach(s =>
                {
                    var qty = stockdetail.Where(q =>
                            q.OWNER_ID == s.OWNER_ID && q.SKU_ID == s.SKU_ID && q.LOC == s.LOC)
                        .Sum(m => m.STOCKUP_QTY);
                    s.STOCKUP_QTY = qty ?? 0;
                });
            }
        }


        /// <summary>
        /// 设置查询权限（工作区域）
        /// </summary>
        /// <param name="serachpara">查询条件</param>
        /// <param name="wh">查询条件设置</param>
        private SearchParameters GetSearchParaByType<T>(SearchParameters serachpara, WHConfigQueryDTO wh)
        {
            var propertyinfos = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            // The loop walks backwards so that RemoveAt does not shift items that have not been
            // checked yet. For example, with conditions A, B, C where B names no property, index 2
            // keeps C, index 1 removes B and index 0 keeps A.
            for (int i = serachpara.QueryModel.Items.Count - 1; i > -1; i--)
            {
                // The field name must match a property name of T exactly, with the same case. Any
                // condition that fails this check is dropped rather than reported.
                if (propertyinfos.FirstOrDefault(f => f.Name == serachpara.QueryModel.Items[i].Field) == null)
                {
                    //如果条件在实体中找不到就移除
                    serachpara.QueryModel.Items.RemoveAt(i);
                }
            }

            //判断是不是权限功能，如果是功能权限不追加
            if (userLisenseOption == null || !userLisenseOption.Disabled)
            {
                // Authorization conditions are added when userLisenseOption is null or not
                // disabled. They are added only when userLisenseOption exists and has Disabled
                // set.
                CommonMethod.SearchAddAuthAreaOrLoc<T>(serachpara, wh);
            }

            // The same SearchParameters instance passed in is modified in place and returned, so
            // the caller's object already holds the changes.
            return serachpara;
        }
    }
}
