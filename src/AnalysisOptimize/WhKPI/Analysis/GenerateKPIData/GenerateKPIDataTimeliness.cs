/*
 * Counts timeliness for each order. It takes the first time-effectiveness detail that matches the
 * order, reads the order's start and end dates named by that detail through reflection, and asks
 * the calculator of the detail's BENCHMARK_TYPE for an integer value. An order with no matching
 * detail, a missing date or a null value is skipped entirely, so it is not in the total either.
 * Every counted order adds one to the total, and it adds one to the abnormal count when its value
 * exceeds the detail's BENCHMARK_VALUE.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WhKPIData;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.MatchTimelinessDetail;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using SCM.WMS7.Service.Common.Period.Calendar;
using SCM.WMS7.Service.Common.Timeliness;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData
{
    public class GenerateKPIDataTimeliness : GenerateKPIDataBase
    {
        private IMatchTimelinessDetailProcessor matchTimelinessProcessor;
        private ITimelinessFactory timelinessFactory;
        /// <summary>
        /// Built from the runtime type of the first order this instance sees, then reused for every
        /// later order and batch.
        /// </summary>
        private Dictionary<string, PropertyInfo> properties;

        public GenerateKPIDataTimeliness(IWhKpiRuleRelatedData ruleRelatedData, CalendarFactory calendarFactory, IDataSourceRepositoryFactory repositoryFactory, IMatchTimelinessDetailProcessor matchTimelinessProcessor, ITimelinessFactory timelinessFactory) : base(ruleRelatedData, calendarFactory, repositoryFactory)
        {
            this.matchTimelinessProcessor = matchTimelinessProcessor;
            this.timelinessFactory = timelinessFactory;
        }

        protected override void AppendKPIData(IList<IWhKPIData> orders, KPIDataDTO kpiData)
        {
            foreach (var order in orders)
            {
                var timelinessDetail = matchTimelinessProcessor.Match(order);
                if (timelinessDetail == null)
                    continue;
                var timelinessValue = GetTimelinessValue(order, timelinessDetail);
                if (timelinessValue == null)
                    continue;
                kpiData.TotalCount++;
                // The test is strict, so a value equal to the benchmark is on time. With benchmark
                // 24, a value of 24 passes, while 25 counts as abnormal and records the order id.
                if (timelinessValue > timelinessDetail.BENCHMARK_VALUE)
                {
                    kpiData.AbnormalCount++;
                    kpiData.AbnormalOrderIds.Add(order.GetOrderId());
                }
            }
        }

        private int? GetTimelinessValue(IWhKPIData order, wh_kpi_rule_time_effectiveness timelinessDetail)
        {
            // today holds the detail's start-field date and qualityDate its end-field date. If
            // either is missing, the method returns null and the order is skipped.
            var today = GetDate(order, timelinessDetail.CALCULATION_START_FIELD);
            if (today == null)
                return null;
            var qualityDate = GetDate(order, timelinessDetail.CALCULATION_END_FIELD);
            if (qualityDate == null)
                return null;
            // The detail's BENCHMARK_TYPE picks the calculator that turns the two dates into the
            // compared value.
            var calculate = timelinessFactory.Create(timelinessDetail.BENCHMARK_TYPE);
            return calculate.GetValue(today.Value, qualityDate.Value);
        }

        private DateTime? GetDate(IWhKPIData order, string dateField)
        {
            if (properties == null)
                properties = order.GetType().GetProperties().ToDictionary(x => x.Name, x => x);
            // An empty field name, or one the order type lacks, yields null instead of throwing.
            if (StringHelper.IsEmpty(dateField) || !properties.ContainsKey(dateField))
                return null;
            // `as DateTime?` gives null both for a null value and for a property that is not a
            // DateTime.
            return properties[dateField].GetValue(order) as DateTime?;
        }
    }
}
