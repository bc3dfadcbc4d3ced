/*
 * Read-side helpers for the outbound picking and shipping steps, all querying through the shared
 * repo field of this partial class. GetTaskPickedSkuLocSummaryInfo rolls up pick-task detail
 * quantities for one task into a set of totals. BuilldPickSearch appends label, wave, review and
 * order-status conditions to a caller's QueryModel and hands the same object back. The remaining
 * methods are thin lookups that turn a QueryModel, an id list or a single id into materialized
 * lists of labels, pick-list rows, pack details, SKUs, replenishments, containers or order ids.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Service.ApplicationService;
using Quantum.FrameWorkCore.Unit;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.QueryModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Outbound.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.ApplicationService.Configration.Interface;
using SCM.WMS7.Service.Outbound.TaskService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出货作业服务类
    /// </summary>
    public partial class CFBService : AppServiceBase
    {
        /// <summary>
        /// 获取拣选指定物品的指定库位拣货数、拣选总件数、拣选总单数、物品拣选总件数
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        private dynamic GetTaskPickedSkuLocSummaryInfo(string taskId, string skuId, string loc)
        {
            // Cancelled rows are dropped before grouping, and quantities are summed per SKU,
            // location and status, so every later figure works on these aggregated rows in memory.
            // PICK_STATUS is compared as decimal here but as int below.
            var picks = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != (decimal)CommonStatus.Cancelled, true).GroupBy(n => new
            {
                SKU_ID = n.SKU_ID,
                PICK_LOC = n.PICK_LOC,
                PICK_STATUS = n.PICK_STATUS,
            })
                .Select(n => new
                {
                    SKU_ID = n.Key.SKU_ID,
                    PICK_LOC = n.Key.PICK_LOC,
                    PICK_STATUS = n.Key.PICK_STATUS,
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY)
                }).ToList();

            // These are the rows for the requested SKU at the requested location, still split by
            // status.
            var taskPicks = picks.Where(n => n.SKU_ID == skuId && n.PICK_LOC == loc).ToList();
            // These are the rows regrouped by SKU alone. Its count and per-SKU status checks feed
            // TOTAL_ORDER_QTY and EMPTY_ORDER_QTY.
            var skuPicks = picks.GroupBy(n => n.SKU_ID).Select(n => new { SKU_ID = n.Key, PICK = n.ToList() }).ToList();

            // Example rows: A/L1/New 3, A/L1/Picked 2, B/L2/Picked 5, with skuId A and loc L1.
            // That gives PICKED_QTY 5, PICKED_ORDER_QTY 2, TOTAL_ORDER_QTY 2 (SKUs A and B),
            // EMPTY_ORDER_QTY 1 (only B has no New row), TOTAL_SKU_QTY 10, PICKED_SKU_QTY 7 and
            // NOT_PICK_SKU_QTY 3. The result is dynamic, so callers bind these property names only
            // at runtime.
            return new
            {
                PICKED_QTY = taskPicks.Sum(n => n.PICKED_QTY),
                PICKED_ORDER_QTY = taskPicks.Where(n => n.PICK_STATUS == (int)OrderStatus.Picked).Sum(n => n.PICKED_QTY),
                TOTAL_ORDER_QTY = skuPicks.Count,
                EMPTY_ORDER_QTY = skuPicks.Count(n => !n.PICK.Any(m => m.PICK_STATUS == (int)OrderStatus.New)),
                TOTAL_SKU_QTY = picks.Sum(m => m.PICKED_QTY),
                PICKED_SKU_QTY = picks.Where(n => n.PICK_STATUS == (int)OrderStatus.Picked).Sum(m => m.PICKED_QTY),
                NOT_PICK_SKU_QTY = picks.Where(n => n.PICK_STATUS == (int)OrderStatus.New).Sum(m => m.PICKED_QTY),
            };
        }
        /// <summary>
        /// 添加拣选任务明细中条件
        /// </summary>
        /// <param name="pickFilter"></param>
        /// <param name="labelIds"></param>
        /// <param name="waveIds"></param>
        /// <param name="isReview"></param>
        /// <returns></returns>
        private QueryModel BuilldPickSearch(QueryModel pickFilter, List<string> labelIds = null, List<string> waveIds = null, bool isReview = false)
        {
            // A non-null but empty list still takes this branch, not the "PICK" exclusion below.
            if (labelIds != null)
            {
                // The label ids are matched against both TO_LPN_ID and PICK_UDF2, and the two
                // conditions share the OrGroup "Label".
                pickFilter.Items.Add(new ConditionItem()
                {
                    Field = "TO_LPN_ID",
                    Method = QueryMethod.In,
                    Value = labelIds,
                    OrGroup = "Label"
                });
                pickFilter.Items.Add(new ConditionItem()
                {
                    Field = "PICK_UDF2",
                    Method = QueryMethod.In,
                    Value = labelIds,
                    OrGroup = "Label"
                });
            }
            else
            {
                // With no labels given, rows whose TO_LPN_ID or PICK_UDF2 starts with "PICK" are
                // excluded, under the same OrGroup.
                pickFilter.Items.Add(new ConditionItem()
                {
                    Field = "TO_LPN_ID",
                    Method = QueryMethod.NotStartsWith,
                    Value = "PICK",
                    OrGroup = "Label"
                });
                pickFilter.Items.Add(new ConditionItem()
                {
                    Field = "PICK_UDF2",
                    Method = QueryMethod.NotStartsWith,
                    Value = "PICK",
                    OrGroup = "Label"
                });
            }
            // A null waveIds adds no wave restriction at all.
            if (waveIds != null)
            {
                pickFilter.Items.Add(new ConditionItem()
                {
                    Field = "WAVE_ID",
                    Method = QueryMethod.In,
                    Value = waveIds
                });
            }
            // Exactly one of the two PICK_UDF5 conditions is always added, so isReview switches
            // between review rows and non-review rows rather than widening the search.
            if (isReview)
            {
                pickFilter.Items.Add(new ConditionItem()
                {
                    Field = "PICK_UDF5",
                    Method = QueryMethod.Equal,
                    Value = "复核"
                });
            }
            else
            {
                pickFilter.Items.Add(new ConditionItem()
                {
                    Field = "PICK_UDF5",
                    Method = QueryMethod.NotEqual,
                    Value = "复核"
                });
            }
            // This status restriction is added on every call. Reusing the same QueryModel
            // therefore appends duplicate conditions each time.
            pickFilter.Items.Add(new ConditionItem
            {
                Field = "ORDER_STATUS_SC",
                Method = QueryMethod.In,
                Value = new List<int> { OrderStatus.New, OrderStatus.PartPicked, OrderStatus.Picked }
            });
            // The input object is mutated in place and returned, so the caller's pickFilter
            // already carries the new items.
            return pickFilter;
        }

        /// <summary>
        /// 获取标签
        /// </summary>
        /// <returns></returns>
        private List<string> GetLabels()
        {
            // Labels qualify only when LABEL_UDF1 is "拣货" and LABEL_UDF2 is null or empty.
            return repo.GetQueryableByQuery<label>(a => a.LABEL_UDF1 == "拣货" && string.IsNullOrEmpty(a.LABEL_UDF2), false)
                             .Select(x => x.LABEL_ID)
                             .ToList();
        }

        /// <summary>
        /// 按条件查询标签
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<label> QuerySearchLabels(QueryModel search)
        {
            // All filtering comes from the dynamic QueryModel conditions applied to the label
            // queryable.
            return repo.GetQueryableByQuery<label>().Where(search, "").ToList();
        }
        /// <summary>
        /// 按条件查发货单
        /// </summary>
        ///
        /// <param name="search"></param>
        /// <returns></returns>
        public List<v_shipping_pick_list> QuerySearchPicks(QueryModel search)
        {
            // Rows come from the v_shipping_pick_list view, filtered the same way as
            // QuerySearchLabels.
            return repo.GetQueryableByQuery<v_shipping_pick_list>().Where(search, "").ToList();
        }

        /// <summary>
        /// 根据装箱单池查询明细
        /// </summary>
        /// <param name="packIds"></param>
        /// <returns></returns>
        public List<pack_detail> GetDetails(List<string> packIds)
        {
            // Only details whose PACK_ID is in packIds are returned.
            return repo.GetByQuery<pack_detail>(n => packIds.Contains(n.PACK_ID), true, false);
        }

        /// <summary>
        /// 根据物品池查询物品档案
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public List<sku> GetSkus(List<string> skuIds)
        {
            // SKUs are matched by SKU_ID against skuIds.
            return repo.GetByQuery<sku>(n => skuIds.Contains(n.SKU_ID), true, false);
        }

        /// <summary>
        /// 根据拣选任务号查询发货单明细
        /// </summary>
        /// <param name="pickIds"></param>
        /// <returns></returns>
        public List<v_shipping_pick_list> GetShippingPickDetails(List<string> pickIds)
        {
            // Pick-list rows are selected by PICK_ID membership.
            return repo.GetByQuery<v_shipping_pick_list>(q => pickIds.Contains(q.PICK_ID), true, true).ToList();
        }

        /// <summary>
        /// 根据波次号查询补货单
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<replenishment> GetReplenishmentByWave(string waveId)
        {
            // Only replenishments for this wave whose REPLENISHMENT_STATUS_SC equals the string
            // "10" are returned.
            return repo.GetByQuery<replenishment>(n => n.WAVE_ID == waveId && n.REPLENISHMENT_STATUS_SC == "10", true, false);
        }

        /// <summary>
        /// 根据查询条件获取出货箱ID
        /// </summary>
        /// <param name="search">查询条件</param>
        /// <returns></returns>
        public List<string> SearchContainerIds(QueryModel search)
        {
            // Only the id column is projected, without change tracking, so no container entities
            // are loaded here.
            return repo.GetQueryableByQuery<shipping_container>().Where(search, "").AsNoTracking().Select(n => n.SHIPPING_CONTAINER_ID).ToList();
        }

        /// <summary>
        /// 按ID查询箱子
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<shipping_container> SearchContainersByIds(List<string> ids)
        {
            // Full containers are fetched for the given ids, for example those returned by
            // SearchContainerIds.
            return repo.GetByQuery<shipping_container>(q => ids.Contains(q.SHIPPING_CONTAINER_ID), true, true).ToList();
        }

        /// <summary>
        /// Yields one SHIPPING_ORDER_ID per wave_detail row of the wave, with no de-duplication.
        /// </summary>
        private List<string> GetOrderIdsByWave(string waveId)
        {
            return repo.GetQueryableByQuery<wave_detail>(a => a.WAVE_ID == waveId, false).Select(x => x.SHIPPING_ORDER_ID).ToList();
        }

    }
}
