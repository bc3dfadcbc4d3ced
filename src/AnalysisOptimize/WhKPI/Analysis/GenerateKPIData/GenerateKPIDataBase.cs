/*
 * Builds the KPI counts for the current rule. The rule's BUSINESS_TYPE picks the data source
 * repository, and its QUERY_CYCLE picks the date range. That range is cut into windows of at most
 * 30 days on the rule's QUERY_TIME_FIELD. Generate reads the order ids of each window, loads the
 * orders in chunks of 1000 and passes each chunk to the subclass's AppendKPIData. The subclass
 * adds to one shared KPIDataDTO: the total count, the abnormal count and the set of abnormal ids.
 * After every chunk is done, the abnormal count is made non-negative.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WhKPIData;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using SCM.WMS7.Service.Common.Period.Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData
{
    public abstract class GenerateKPIDataBase : IGenerateKPIData
    {
        private IWhKpiRuleRelatedData ruleRelatedData;
        private CalendarFactory calendarFactory;
        private IDataSourceRepositoryFactory repositoryFactory;
        
        public GenerateKPIDataBase(IWhKpiRuleRelatedData ruleRelatedData, CalendarFactory calendarFactory, IDataSourceRepositoryFactory repositoryFactory)
        {
            this.ruleRelatedData = ruleRelatedData;
            this.calendarFactory = calendarFactory;
            this.repositoryFactory = repositoryFactory;
        }

        /// <summary>
        /// Fetched from ruleRelatedData on every access rather than kept.
        /// WhKPIAnalysisProcessor.Execute rejects a null rule before any generator runs.
        /// </summary>
        protected wh_kpi_rule Rule { get => ruleRelatedData.GetOrder(); }

        public KPIDataDTO Generate()
        {
            var repository = GetRepository();
            var dateRange = GetDateRange();
            // A HashSet keeps each abnormal order id once, even when several lines or batches
            // report the same id. AbnormalCount still adds every occurrence.
            var kpiData = new KPIDataDTO { StartDate = dateRange.StartDate, EndDate = dateRange.EndDate, AbnormalOrderIds = new HashSet<string>() };
            var filters = BuildOrderFilters(dateRange);
            foreach (var filter in filters)
            {
                var orderIds = repository.GetOrderIds(filter);
                // A window with no orders is skipped, so it makes no GetOrders call.
                if (!orderIds.Any())
                    continue;
                // Each GetOrders call loads at most 1000 ids. The loop stops only when
                // IsProcessEnd turns true.
                var batch = new BatchProcess<string>(orderIds, 1000);
                while (!batch.IsProcessEnd)
                {
                    var batchData = batch.GetProcessData();
                    var orders = repository.GetOrders(batchData);
                    AppendKPIData(orders, kpiData);
                }
            }
            // Signed stock-count differences can add up to less than zero. For example, diffs of
            // +3 and -5 give -2, which is reported as 2.
            kpiData.AbnormalCount = Math.Abs(kpiData.AbnormalCount);
            return kpiData;
        }

        protected abstract void AppendKPIData(IList<IWhKPIData> orders, KPIDataDTO kpiData);

        private IDataSourceRepository GetRepository()
        {
            // An unknown business type stops the run before any data is read.
            var typeOption = Rule.BUSINESS_TYPE.ToEnum<AssessmentBusinessType>();
            if (typeOption == null)
                throw new BusinessException($"业务类型{Rule.BUSINESS_TYPE}没有匹配的AssessmentBusinessType");
            return repositoryFactory.Create(typeOption.Value);
        }

        private DateRange GetDateRange()
        {
            // For a day count, end is now when INCLUDING_TODAY is "Y", and otherwise one
            // millisecond before today's midnight. Start is the date of end moved back QUERY_DAYS
            // - 1 days. With QUERY_DAYS 7, excluding today, on day D: start is D-7 at 00:00 and
            // end is D-1 at 23:59:59.999. If QUERY_DAYS is null it counts as 0, start falls after
            // end, and no filters are built.
            if (Rule.QUERY_CYCLE == QueryPeriod.DayCount.OrdinalCode())
            {
                var end = Rule.INCLUDING_TODAY == "Y" ? DateTime.Now : DateTime.Today.AddMilliseconds(-1);
                var start = end.Date.AddDays((double)(1 - Rule.QUERY_DAYS.GetValueOrDefault()));
                return new DateRange { StartDate = start, EndDate = end };
            }
            else
            {
                // A cycle that names no calendar (CalendarFactory gives the NoneCalendar) has no period to assess.
                var calendar = calendarFactory.Create(Rule.QUERY_CYCLE);
                return calendar.GetPreviousDateRange()
                    ?? throw new BusinessException($"查询周期{Rule.QUERY_CYCLE}没有匹配的QueryPeriod或日历");
            }
        }

        private List<QueryModel> BuildOrderFilters(DateRange dateRange)
        {
            var result = new List<QueryModel>();
            var start = dateRange.StartDate;
            var end = dateRange.EndDate;
            // Windows are half-open, [start, limit), so neighbouring windows never share an order.
            // A 70-day range gives windows [s, s+30), [s+30, s+60) and [s+60, end). A start at or
            // after end gives an empty list. The end instant itself is excluded by LessThan.
            while (start < end)
            {
                var limit = start.AddDays(30);
                if (limit > end)
                    limit = end;
                var filter = new QueryModel
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem { Field = Rule.QUERY_TIME_FIELD, Method = QueryMethod.GreaterThanOrEqual, Value = start },
                        new ConditionItem { Field = Rule.QUERY_TIME_FIELD, Method = QueryMethod.LessThan, Value = limit }
                    }
                };
                result.Add(filter);
                start = limit;
            }
            return result;
        }
    }
}
