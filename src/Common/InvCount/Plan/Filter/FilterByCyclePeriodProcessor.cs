/*
 * Spreads a plan's locations over the runs of one cycle. When the plan runs more than once per
 * cycle, each run drops locations already counted since the cycle began and keeps an even share of
 * the rest. The plan comes from the shared related-data cache, and the options passed in are
 * ignored. Count history is read through the repository in batches of 100 count ids.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Period;
using SCM.WMS7.Service.Common.Period.Calendar;
using SCM.WMS7.Service.Common.Period.Cycle;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.InvCount.Plan.Filter
{
    public class FilterByCyclePeriodProcessor : IFilterProcessor
    {
        private CrudRepositoryBase repo;
        private IPeriodManager periodManager;
        private ICacheInvCountPlanRelatedData relatedData;

        public FilterByCyclePeriodProcessor(CrudRepositoryBase repo, IPeriodManager periodManager,ICacheInvCountPlanRelatedData relatedData)
        {
            this.repo = repo;
            this.periodManager = periodManager;
            this.relatedData = relatedData;
        }

        public void SetOptions(InvCountPlanOptions options)
        {
        }

        /// <summary>
        /// Read from the cache on each access, so the plan must be registered before Exceute.
        /// </summary>
        private inv_count_plan Plan => relatedData.Get();

        public List<inv_count_detail> Exceute(List<inv_count_detail> data)
        {
            // A plan run at most once per cycle, or with no run count set, passes every line
            // through unchanged.
            if (Plan.PLAN_EXEC_COUNT > 1)
            {
                var locIds = data.Select(x => x.LOC).Distinct().ToList();
                LogEx.LogInfo("过滤前货位:"+string.Join(",",locIds));
                locIds = this.FilterInvCounted(locIds);
                LogEx.LogInfo("过滤后货位:" + string.Join(",", locIds));

                int count = CalculateLocCount(locIds.Count);
                locIds = SliceLocIds(locIds, count);
                LogEx.LogInfo("生成盘点货位:" + string.Join(",", locIds));
                // Lines are kept by location, so every SKU at a chosen location stays.
                return data.Where(x => locIds.Contains(x.LOC)).ToList();
            }

            return data;
        }

        private List<string> FilterInvCounted(List<string> locIds)
        {
            // On a cycle's first run nothing counts as taken yet, so all locations stay.
            if (IsFirstExceute())
            {
                return locIds;
            }

            List<string> filterLocIds = new List<string>();

            DateTime startDate = GetCyclePeriodStartDate();
            LogEx.LogInfo($"周期开始时间:{startDate}");
            // Locations on non-New details of any count created since the cycle start, from any
            // plan, are treated as taken.
            var batchIdProcessor = new BatchProcess<string>(repo.GetQueryableByQuery<inv_count>(x => x.CREATED_DATE >= startDate, false)
                .Select(x => x.INVCOUNT_ID).ToList(), 100);

            while (!batchIdProcessor.IsProcessEnd)
            {
                var batchIds = batchIdProcessor.GetProcessData();
                var batchLocIds = repo.GetQueryableByQuery<inv_count_detail>(n => batchIds.Contains(n.INVCOUNT_ID)
                       && n.INVCOUNT_STATUS_SC != InvCountStatus.New, false)
                    .Select(x => x.LOC)
                    .Distinct()
                    .ToList();

                filterLocIds.AddRange(batchLocIds);
            }

            // Outside the exact-cycle strategy, locations still New on this plan's own counts
            // since the cycle start are taken as well.
            if (Plan.CYCLE_STRATEGY != InvCountCycleStrategy.EXACT_CYCLE.OrdinalCode())
            {
                var planInvCountIds = repo.GetQueryableByQuery<inv_count>(x => x.CREATED_DATE >= startDate && x.INV_COUNT_PLAN_ID == Plan.INV_COUNT_PLAN_ID, false)
                    .Select(x => x.INVCOUNT_ID)
                    .ToList();

                var batchLocIds = repo.GetQueryableByQuery<inv_count_detail>(n => planInvCountIds.Contains(n.INVCOUNT_ID)
                       && n.INVCOUNT_STATUS_SC == InvCountStatus.New, false)
                    .Select(x => x.LOC)
                    .Distinct()
                    .ToList();

                filterLocIds.AddRange(batchLocIds);
            }

            return locIds.Except(filterLocIds).ToList();
        }

        private List<string> SliceLocIds(List<string> locIds, int count)
        {
            if (string.IsNullOrEmpty(Plan.LOC_SORT_FIELD))
            {
                return locIds.Take(count).ToList();
            }
            else
            {
                // Sorts by a dynamic clause built from the plan's sort field and sort type;
                // locations absent from the location table drop out.
                return repo.GetQueryableByQuery<location>(x => locIds.Contains(x.LOC), false)
                    .OrderBy(Plan.LOC_SORT_FIELD + " " + Plan.LOC_SORT_TYPE)
                    .Take(count)
                    .Select(x => x.LOC)
                    .ToList();
            }
        }

        private int CalculateLocCount(int allLocCount)
        {
            // Shares the remaining locations evenly over the runs left in the cycle, and integer
            // division drops the remainder. Example: 60 locations, PLAN_EXEC_COUNT 3 and
            // ALREADY_EXEC_COUNT 1 give 60 / 2 = 30; when ALREADY_EXEC_COUNT equals
            // PLAN_EXEC_COUNT it counts as 0, giving 60 / 3 = 20.
            int alreadyExecCount = Plan.ALREADY_EXEC_COUNT == Plan.PLAN_EXEC_COUNT ? 0 : Plan.ALREADY_EXEC_COUNT ?? 0;
            return allLocCount / (Plan.PLAN_EXEC_COUNT.Value - alreadyExecCount);
        }

        private bool IsFirstExceute()
        {
            return (Plan.ALREADY_EXEC_COUNT == null || Plan.ALREADY_EXEC_COUNT == 0 || Plan.ALREADY_EXEC_COUNT == Plan.PLAN_EXEC_COUNT);
        }

        private DateTime GetCyclePeriodStartDate()
        {
            DateRange date = periodManager.GetLastDateRange();
            // Goes back one period span per run already made. Example: a span of 7 days and
            // ALREADY_EXEC_COUNT 2 start the cycle 14 days before today.
            int span = (date.EndDate - date.StartDate).Days;

            return DateTime.Today.AddDays(-span * (Plan.ALREADY_EXEC_COUNT.Value));
        }
    }
}
