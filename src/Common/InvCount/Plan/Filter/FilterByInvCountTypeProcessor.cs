/*
 * Drops lines whose location and SKU pair already appeared on a recent count of an excluded type.
 * It reads rows matching the query (excluded types, created after the start of the last period)
 * and keeps their count id, location and SKU. It then reads the details of those counts in batches
 * and collects their location-SKU keys. Input lines whose key was not collected remain. Options
 * must be set first, through SetOptions or Init.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.InvCount.Filter;
using SCM.WMS7.Service.Common.Period;
using SCM.WMS7.Service.Common.Period.Cycle;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.InvCount.Plan.Filter
{
    public class FilterByInvCountTypeProcessor : IFilterProcessor
    {
        private CrudRepositoryBase repo;
        private IPeriodManager periodManager;
        private InvCountPlanOptions options;

        public FilterByInvCountTypeProcessor(CrudRepositoryBase repo, IPeriodManager periodManager)
        {
            this.repo = repo;
            this.periodManager = periodManager;
        }

        public void SetOptions(InvCountPlanOptions options)
        {
            this.options = options;
        }

        public void Init(IPeriodManager periodManager, InvCountPlanOptions options)
        {
            this.periodManager = periodManager;
            this.options = options;
        }

        private int GetBatchCount()
        {
            // Batch size follows ExcludeOrderCount when it is between 1 and 999; otherwise, null
            // included, it is 1000.
            if (options.ExcludeOrderCount > 0 && options.ExcludeOrderCount < 1000)
            {
                return options.ExcludeOrderCount.Value;
            }
            else
            {
                return 1000;
            }
        }

        private QueryModel BuildQuery()
        {
            return new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        // ExcludeTypes goes whole into a StdIn condition; the empty check in
                        // Exceute keeps this query from running without it.
                        Field = "INVCOUNT_TYPE_SC",
                        Method = QueryMethod.StdIn,
                        Value = options.ExcludeTypes,
                    },
                    new ConditionItem()
                    {
                        Field = "CREATED_DATE",
                        Method = QueryMethod.GreaterThan,
                        Value = periodManager.GetLastDateRange().StartDate,
                    },
                }
            };
        }

        public List<inv_count_detail> Exceute(List<inv_count_detail> data)
        {
            // No excluded types (the options are optional): no line is dropped.
            if (string.IsNullOrEmpty(options?.ExcludeTypes))
            {
                return data;
            }
            // GetBatchCount sets only the batch size, not how many rows load; all matching rows
            // are materialized first.
            var batchProcessor = new BatchProcess<inv_count_detail>(repo.GetQueryableByQuery<inv_count, inv_count_detail>(BuildQuery(), x => new inv_count_detail()
            {
                INVCOUNT_DETAIL_ID = x.INVCOUNT_DETAIL_ID,
                INVCOUNT_ID = x.INVCOUNT_ID,
                LOC = x.LOC,
                SKU_ID = x.SKU_ID
            }, false).ToList(), GetBatchCount());

            HashSet<string> filterKeys = new HashSet<string>();
            while (!batchProcessor.IsProcessEnd)
            {
                List<inv_count_detail> batchData = batchProcessor.GetProcessData();
                // An id may repeat within a batch, once per detail row, which Contains ignores.
                var batchIds = batchData.Select(n => n.INVCOUNT_ID).ToList();

                //有盘点差异的 并且不是漏盘的才过滤
                var existData = repo.GetQueryableByQuery<inv_count_detail>(n => batchIds.Contains(n.INVCOUNT_ID)
                &&
                (n.INVCOUNT_STATUS_SC != InvCountStatus.Miss || n.COUNT_ED_QTY > 0), false);

                // With IsFilterAllQty true, every detail of the batch's counts is used, missed
                // lines with no counted quantity included.
                if (options.IsFilterAllQty == true)
                {
                    existData = repo.GetQueryableByQuery<inv_count_detail>(n => batchIds.Contains(n.INVCOUNT_ID), false);
                }

                // Distinct runs on the location-SKU pair before the keys are built in memory.
                var batchFilterKeys = existData.Select(n => new
                {
                    LOC = n.LOC,
                    SKU_ID = n.SKU_ID
                })
                .Distinct()
                .ToList()
                .Select(n => CommonMethod.GenerateUniqueKey(n.LOC, n.SKU_ID));

                // The set merges keys across batches, so a pair found in several counts is stored
                // once.
                filterKeys.UnionWith(batchFilterKeys);
            }

            // FilterDomain gets each line's key builder and the keep condition; a line passes when
            // its key was not collected.
            var filter = new FilterDomain<inv_count_detail>(
                data,
                n => CommonMethod.GenerateUniqueKey(n.LOC, n.SKU_ID),
                n => !filterKeys.Contains(CommonMethod.GenerateUniqueKey(n.LOC, n.SKU_ID)));

            return filter.GetFilterResult();
        }
    }
}
