/*
 * Lists the logged-in user's in-progress wave stock-up tasks and prepares the query for one wave's
 * pick list. SearchStockTask loads every matching stock-up detail row. It keeps only orders the
 * user is authorised for, then groups those orders by wave into summary rows and pages that
 * summary in memory. SearchWaveStockpPick turns its arguments into search conditions, plus an
 * optional position for stepping to the next or previous line. It then hands the work to
 * SearchWaveStockpPickNew.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Enum;


namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 中联拓展服务
    /// </summary>
    public partial class SolnoRenExpandService : BaseService, IAppService
    {


        /// <summary>
        /// 查询波次备货任务列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<object> SearchStockTask(SearchParameters search)
        {
            // The caller's paging is saved before it is overwritten below, using a zero-based page
            // index; CurrentPage 3 with PageSize 10 gives page_index 2, so 20 summaries are
            // skipped later.
            int page_index = search.PageInfo.CurrentPage - 1;
            int page_size = search.PageInfo.PageSize;

            List<int> stockupStatus = new List<int>() { OrderStockupStatus.New, OrderStockupStatus.PartStockup };//作业中的波次
            // The repository is asked for up to 9999 rows on one page because paging must apply to
            // the per-wave summaries built below, not to the detail rows.
            search.PageInfo = new PageInfo { PageSize = 9999, CurrentPage = 1 };
            search.QueryModel.Items.Add(new ConditionItem() { Field = "STOCKUP_STATUS_SC", Method = QueryMethod.In, Value = stockupStatus.ToArray() });
            search.QueryModel.Items.Add(new ConditionItem() { Field = $"DESIGNATE_BY", Method = QueryMethod.EqualTo, Value = LoginUser.UserID });
            search.QueryModel.Items.Add(new ConditionItem() { Field = $"IS_DESIGNATE", Method = QueryMethod.EqualTo, Value = "Y" });

            // Detail rows without a wave are dropped, since the result is grouped by wave.
            IQueryable<v_shipping_stockup_detail> pagelist = repo.GetByPage<v_shipping_stockup_detail>(search, "").Where(x => !string.IsNullOrEmpty(x.WAVE_ID));
            if (pagelist == null || !pagelist.Any())
            {
                throw new Exception("未查询到未拣货完成的备货任务");
            }

            //过滤发运库授权
            var queryDTO = unity.Resolve<WHConfigQueryDTO>();
            List<string> authloc = CommonMethod.ExecAddAuthAreaOrLocByOrderID("PK", queryDTO);
            List<string> orderids = pagelist.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            // An empty or null authorisation list means no restriction, so all found order IDs are
            // kept.
            if (authloc != null && authloc.Any())
            {
                orderids = orderids.Intersect(authloc).ToList();
            }
            // Also reached when the intersection with the authorised list leaves nothing.
            if (orderids == null || !orderids.Any())
            {
                throw new Exception("未查询到未拣货完成的备货任务");
            }

            //关联数据
            List<v_shipping_list> orders1 = repo.GetByQuery<v_shipping_list>(x => orderids.Contains(x.SHIPPING_ORDER_ID) && x.IS_WAVE == "Y" && x.WAVE_ID != null, true, true);
            // Loaded once for all orders and filtered per wave in the loop, avoiding one query per
            // wave.
            List<shipping_order_detail> orderdetails = repo.GetByQuery<shipping_order_detail>(x => orderids.Contains(x.SHIPPING_ORDER_ID), true, true);

            //指令列表数据封装
            List<object> result1 = new List<object>();
            if (orders1.Any())
            {
                // Each dictionary entry is one wave ID with its orders, and each entry becomes one
                // summary row.
                var grouporder = orders1.GroupBy(x => x.WAVE_ID).ToDictionary(x => x.Key, x => x.ToList());
                foreach (var onegroup in grouporder)
                {
                    List<string> ids = onegroup.Value.Select(x => x.SHIPPING_ORDER_ID).ToList();
                    var details = orderdetails.Where(x => ids.Contains(x.SHIPPING_ORDER_ID));
                    // allScaned becomes "Y" as soon as any order in the wave has IS_CANCEL "Y" and
                    // an empty SO_UDF25; otherwise it is "N".
                    var cancel = onegroup.Value.FirstOrDefault(x => x.IS_CANCEL.Equals("Y") && String.IsNullOrEmpty(x.SO_UDF25));
                    result1.Add(new
                    {
                        waveid = onegroup.Value.FirstOrDefault()?.WAVE_ID,
                        transport = onegroup.Value.FirstOrDefault()?.TRANSPORT_MODE_ID,
                        opwaveid = onegroup.Value.FirstOrDefault()?.SO_UDF5,
                        indentcount = onegroup.Value.Count,
                        skucount = details.Select(x => x.SKU_ID).Distinct().Count(),
                        totalOrderQty = onegroup.Value.Sum(x => x.TOTAL_ORDER_QTY),
                        pickedQty = onegroup.Value.Sum(x => x.TOTAL_PICKED_QTY),
                        sipentQty = onegroup.Value.Sum(x => x.TOTAL_SHIPPED_QTY),
                        orderids = ids,
                        allScaned = cancel == null ? "N" : "Y" //是否全扫，有次单全扫即可
                    });
                }
            }
            // Paging happens after grouping, so page 2 of size 10 over 25 waves returns waves 11
            // to 20.
            result1 = result1.Skip(page_index * page_size).Take(page_size).ToList();

            return result1;
        }

        /// <summary>
        /// 查询波次备货拣货清单
        /// </summary>
        /// <param name="waveid"></param>
        /// <returns></returns>
        public object SearchWaveStockpPick(string waveid, string sku, string loc, bool next, bool front, List<string> ids, string locConverge, string remark, string lotAttr03)
        {
            // The pick list is always limited to the given order IDs within the given wave.
            SearchParameters search = new SearchParameters();
            search.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = ids.ToArray() });
            search.QueryModel.Items.Add(new ConditionItem() { Field = "WAVE_ID", Method = QueryMethod.EqualTo, Value = waveid });
            GoSkipSetting skipSetting = null;
            // When stepping forward or back, the SKU is not added as a filter; it only marks the
            // current position for the skip setting.
            if (next || front)
            {
                // An empty converge location becomes "N/A", so the composite key below always has
                // a value in that slot.
                locConverge = string.IsNullOrEmpty(locConverge.GetRealString()) ? "N/A" : locConverge;
                // TypeValue joins the position parts with underscores in the order of the field
                // name; SKU A1 at L01 with no converge, remark or lot attribute gives
                // "A1_L01_N/A__".
                skipSetting = new GoSkipSetting { Direction = next ? LocDirection.Next : LocDirection.Array, TypeValue = $"{sku}_{loc}_{locConverge}_{remark}_{lotAttr03}", Field = "SKU_LOC_CONVERGE_REMARK_ATTR3" };
                skipSetting.Position = new QueryModel { Items = new List<ConditionItem>() { new ConditionItem() { Field = "LOC", Method = QueryMethod.EqualTo, Value = $"{loc}" }, new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.EqualTo, Value = $"{sku}" }, new ConditionItem() { Field = "LOC_CONVERGE", Method = QueryMethod.EqualTo, Value = $"{locConverge}" }, new ConditionItem() { Field = $"SOD_REMARK", Method = QueryMethod.EqualTo, Value = $"{remark}" }, new ConditionItem() { Field = $"LOT_ATTR03", Method = QueryMethod.EqualTo, Value = $"{lotAttr03}" } } };
                // Position conditions with null or empty values are removed, so only supplied
                // parts locate the current line; the converge condition always remains because of
                // the "N/A" default.
                skipSetting.Position.Items = skipSetting.Position.Items.Where(w => !string.IsNullOrEmpty((w.Value ?? "").ToString())).ToList();
            }
            else if (!string.IsNullOrEmpty(sku))
            {
                //如果有商品，先通过商品查询一遍
                search.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.EqualTo, Value = sku });
            }

            // skipSetting is still null here when neither next nor front was requested.
            return SearchWaveStockpPickNew(search, skipSetting, ids);
        }
    }
}
