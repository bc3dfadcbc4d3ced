/*
 * Builds the detail lines of a SKU outbound analysis order and fills each with outbound
 * statistics. Init must run first: it stores the order, fixes the execute time and splits the
 * comma-separated day ranges that the later steps read. Execute then selects locations by the
 * order's zone and usage filters and makes one detail per distinct owner, SKU and location from
 * the replenishment settings. It then works through the distinct SKUs in batches of 100, adding
 * names, latest receipt dates and per-range picked quantities and shipping order ids, all matched
 * on an owner-and-SKU key.
 */
using Quantum.FrameWorkCore.AppManage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DB;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Constant;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.Common;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis
{
    /// <summary>
    /// 商品出库分析执行者
    /// </summary>
    public partial class AnalysisProcessor
    {
        /// <summary>
        /// Repository that every query in this class goes through.
        /// </summary>
        CrudRepositoryBase repo;
        BaseService baseService;
        /// <summary>
        /// 商品出库分析单
        /// </summary>
        private sku_outbound_analysis order;
        /// <summary>
        /// 执行时间
        /// </summary>
        private DateTime executeTime;
        /// <summary>
        /// 出库统计过去时间范围
        /// </summary>
        private string[] pickTimeRange;

        public AnalysisProcessor(CrudRepositoryBase repo, BaseService baseService)
        {
            this.repo = repo;
            this.baseService = baseService;
        }

        /// <summary>
        /// 初始化分析者
        /// </summary>
        public void Init(sku_outbound_analysis order)
        {
            this.order = order;
            // Without an execute time on the order, the current time is used, so every window is
            // counted back from now.
            executeTime = order.EXECUTE_TIME ?? DateTime.Now;
            // Each entry is a day count such as "7" or "30". The raw text is also used to build
            // property names later, so it must match those names exactly.
            pickTimeRange = order.PICK_TIME_RANGE?.Split(",");
        }

        /// <summary>
        /// 执行
        /// </summary>
        public List<sku_outbound_analysis_detail> Execute()
        {
            // Details come back with only their ids and location set; Analysis fills in the rest
            // on the same objects.
            var details = BuildAnalysisDetails();

            if (!details.Any())
            {
                // Thrown when no replenishment setting exists for the selected locations, so an
                // order never ends up with zero lines.
                throw new BusinessException("没有满足条件的货位或没有维护补货设置");
            }

            Analysis(details);

            return details;
        }

        /// <summary>
        /// 分析
        /// </summary>
        private void Analysis(List<sku_outbound_analysis_detail> details)
        {
            //分批过程对象
            BatchProcess<string> batchProcess = new BatchProcess<string>(details.Select(x => x.SKU_ID).Distinct().ToList(), 100);
            // Each pass takes the next batch of up to 100 distinct SKU ids. This keeps the IN
            // lists in the three lookups below short.
            while (batchProcess.IsProcessEnd == false)
            {
                //当前批次所有的商品Id
                var batchSkuIds = batchProcess.GetProcessData();
                //商品名称集合
                var skuNames = GetSkuNames(batchSkuIds);
                //商品出库统计
                var skuAnalysisPicks = GetSkuAnalysisPicks(batchSkuIds);
                //商品最近入库时间集合
                var skuLastInboudDate = GetSkuLastInboundDates(batchSkuIds);

                // Lookups are queried by SKU id only but keyed by owner and SKU. A detail
                // therefore gets values only for its own owner, even when several owners share a
                // SKU id.
                foreach (var detail in details.Where(x => batchSkuIds.Contains(x.SKU_ID)).ToList())
                {
                    var key = CommonMethod.GenerateUniqueKey(detail.OWNER_ID, detail.SKU_ID);
                    detail.SKU_NAME = skuNames.GetValueOrDefault(key);
                    detail.LAST_INBOUND_DATE = skuLastInboudDate.GetValueOrDefault(key);

                    // Extend is called only when shipped picks exist for this owner and SKU.
                    // Details without any pick statistics are left unchanged.
                    var analysisPick = skuAnalysisPicks.GetValueOrDefault(key);
                    if (analysisPick != null)
                        detail.Extend(analysisPick, null, false);
                }
            }
        }

        /// <summary>
        /// 获取商品出库统计DTO
        /// </summary>
        private Dictionary<string, AnalysisPickDTO> GetSkuAnalysisPicks(List<string> skuIds)
        {
            var skuAnalysisPicks = new Dictionary<string, AnalysisPickDTO>();

            // The widest range sets how far back the pick query reaches. For example, "7,30" gives
            // 30 days.
            var maxTimeRange = pickTimeRange.Max(x => x.ToInt());

            //查询起始日期
            var queryStartDate = executeTime.AddDays(-maxTimeRange);
            // Read once and reused for every group and range. Each range is handled only if
            // AnalysisPickDTO has properties named PAST_DAY{n}_PICKED_QTY and
            // PAST_DAY{n}_ORDER_ID; a range without them is skipped without error.
            var pickedQtyPorps = typeof(AnalysisPickDTO).GetProperties();

            // The period is scanned in 15-day windows [start, end). With "7,30", the windows are
            // [t-30, t-15) and [t-15, t). Because the windows do not overlap, the values added
            // across them sum to the full-range total.
            while (queryStartDate < executeTime)
            {
                //每批15天
                var endDate = queryStartDate.AddDays(15);
                // Clamps the last window so that no picks at or after the execute time are
                // counted.
                if (endDate > executeTime)
                {
                    endDate = executeTime;
                }

                // Only pick lines with shipped quantity above zero count.
                var query = repo.GetQueryableByQuery<shipping_pick_detail>(o => o.PICKED_DATE >= queryStartDate && o.PICKED_DATE < endDate
                    && skuIds.Contains(o.SKU_ID) && o.SHIPPED_QTY > 0, true);

                // Only the needed columns are loaded. Grouping happens in memory, per owner and
                // SKU, within the current window.
                var skuGroups = query.Select(x => new
                {
                    OWNER_ID = x.OWNER_ID,
                    SKU_ID = x.SKU_ID,
                    PICKED_QTY = x.PICKED_QTY,
                    SHIPPED_QTY = x.SHIPPED_QTY,
                    PICKED_DATE = x.PICKED_DATE,
                    SHIPPING_ORDER_ID = x.SHIPPING_ORDER_ID,
                }).ToList().GroupBy(x => new { x.OWNER_ID, x.SKU_ID });

                foreach (var skuGroup in skuGroups)
                {
                    AnalysisPickDTO analysisPick = null;
                    var key = CommonMethod.GenerateUniqueKey(skuGroup.Key.OWNER_ID, skuGroup.Key.SKU_ID);
                    // The same key can appear in several windows, so the existing DTO is reused
                    // and the values keep adding up.
                    if (skuAnalysisPicks.ContainsKey(key))
                    {
                        analysisPick = skuAnalysisPicks[key];
                    }
                    else
                    {
                        analysisPick = new AnalysisPickDTO();
                        skuAnalysisPicks.Add(key, analysisPick);
                    }

                    foreach (var timeRange in pickTimeRange)
                    {
                        //统计起始日期
                        var analysisStartDate = executeTime.AddDays(-timeRange.ToInt());

                        //时间范围内的出库明细
                        var analysisDetails = skuGroup.Where(x => x.PICKED_DATE >= analysisStartDate).ToList();
                        if (analysisDetails.Any())
                        {
                            //时间范围内拣配后发货出库数量
                            var pickAndShippedQtyProp = pickedQtyPorps.FirstOrDefault(x => x.Name == "PAST_DAY" + timeRange + "_PICKED_QTY");
                            if (pickAndShippedQtyProp != null)
                            {
                                // The amount held so far from earlier windows. It is then raised
                                // by the sum of picked plus shipped quantity of this window's
                                // lines in range.
                                decimal hisSoroQty = Convert.ToDecimal(pickAndShippedQtyProp.GetValue(analysisPick));
                                var thisSoroQty = analysisDetails.Sum(x => x.PICKED_QTY + x.SHIPPED_QTY);
                                pickAndShippedQtyProp.SetValue(analysisPick, hisSoroQty + thisSoroQty);
                            }

                            //时间范围内关联出库单号
                            var orderIdsProp = pickedQtyPorps.FirstOrDefault(x => x.Name == "PAST_DAY" + timeRange + "_ORDER_ID");
                            if (orderIdsProp != null)
                            {
                                // Starts a new list the first time and later appends to it. Order
                                // ids are made distinct only within the current window.
                                List<string> orderIds = (List<string>)orderIdsProp.GetValue(analysisPick) ?? new List<string>();
                                orderIds.AddRange(analysisDetails.Select(x => x.SHIPPING_ORDER_ID).Distinct());

                                orderIdsProp.SetValue(analysisPick, orderIds);
                            }
                        }
                    }
                }

                // The next window starts where this one ended, so each pick date is counted only
                // once.
                queryStartDate = endDate;
            }

            return skuAnalysisPicks;
        }


        /// <summary>
        /// One line per replenishment setting (owner, SKU, location) of the locations the order's
        /// zone / usage conditions select.
        /// </summary>
        private List<sku_outbound_analysis_detail> BuildAnalysisDetails()
        {
            // Loads only the location codes that match the dynamic filter from BuildLocSearch.
            var locIds = repo.GetQueryableByQuery<location>().Where(BuildLocSearch()).Select(x => x.LOC).ToList();
            // The count is checked before any replenishment query runs, so an oversized selection
            // fails early.
            CheckIsMoreMaxLocCount(locIds.Count);
            var details = new List<sku_outbound_analysis_detail>();
            // Batches keep the IN lists short.
            BatchProcess<string> batchProcess = new BatchProcess<string>(locIds, 1000);
            while (batchProcess.IsProcessEnd == false)
            {
                var batchLocIds = batchProcess.GetProcessData();
                // Distinct gives one row per owner, SKU and location within a batch, even when
                // several replenishment settings share that combination.
                details.AddRange(repo.GetQueryableByQuery<sku_replenishment>(x => batchLocIds.Contains(x.LOC), true)
                    .Select(x => new { x.OWNER_ID, x.SKU_ID, x.LOC }).Distinct().ToList()
                    .Select(x => new sku_outbound_analysis_detail
                    {
                        SKU_OUTBOUND_ANALYSIS_ID = order.SKU_OUTBOUND_ANALYSIS_ID,
                        OWNER_ID = x.OWNER_ID,
                        SKU_ID = x.SKU_ID,
                        LOC = x.LOC
                    }));
            }
            return details;
        }

        /// <summary>
        /// SKU names keyed by owner and SKU.
        /// </summary>
        private Dictionary<string, string> GetSkuNames(List<string> skuIds)
        {
            // Grouping before ToDictionary allows duplicate view rows for the same key; the first
            // name is taken.
            return repo.GetQueryableByQuery<v_sku_list>(x => skuIds.Contains(x.SKU_ID), true)
                .Select(x => new { x.OWNER_ID, x.SKU_ID, x.SKU_NAME }).ToList()
                .GroupBy(x => CommonMethod.GenerateUniqueKey(x.OWNER_ID, x.SKU_ID))
                .ToDictionary(x => x.Key, x => x.First().SKU_NAME);
        }

        /// <summary>
        /// The latest receipt date up to the execute time, keyed by owner and SKU.
        /// </summary>
        private Dictionary<string, DateTime?> GetSkuLastInboundDates(List<string> skuIds)
        {
            // Grouping and Max run in the query, so each owner and SKU appears once. Receipts
            // after the execute time are ignored.
            return repo.GetQueryableByQuery<receipt_detail_history>(x => skuIds.Contains(x.SKU_ID) && x.RECEIPT_DATE <= executeTime, true)
                .GroupBy(x => new { x.OWNER_ID, x.SKU_ID })
                .Select(x => new { x.Key.OWNER_ID, x.Key.SKU_ID, RECEIPT_DATE = x.Max(n => n.RECEIPT_DATE) }).ToList()
                .ToDictionary(x => CommonMethod.GenerateUniqueKey(x.OWNER_ID, x.SKU_ID), x => x.RECEIPT_DATE);
        }

        /// <summary>
        /// 构建货位查询条件
        /// </summary>
        private QueryModel BuildLocSearch()
        {
            var queryModel = new QueryModel();
            // A condition is added only for a non-empty field. A ZONE_ID of "A,B" becomes an In
            // condition on both zones.
            if (!string.IsNullOrEmpty(order.ZONE_ID))
            {
                queryModel.Items.Add(new ConditionItem() { Field = "ZONE_ID", Method = QueryMethod.In, Value = order.ZONE_ID.Split(',') });
            }
            if (!string.IsNullOrEmpty(order.LOC_USAGE_SC))
            {
                queryModel.Items.Add(new ConditionItem() { Field = "LOC_USAGE_SC", Method = QueryMethod.In, Value = order.LOC_USAGE_SC.Split(',') });
            }
            return queryModel;
        }

        private void CheckIsMoreMaxLocCount(int locCount)
        {
            // The limit is exclusive: exactly 100000 locations still passes.
            if (locCount > 100000)
            {
                throw new BusinessException("统计货位个数超过十万，超出上限，请缩小货位查询条件");
            }
        }
    }
}
