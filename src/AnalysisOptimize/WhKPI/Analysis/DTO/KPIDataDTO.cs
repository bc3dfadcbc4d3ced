/*
 * Accumulator for one KPI period: its date range, how many items were assessed, how many were
 * abnormal, and the orders holding abnormal items. The HashSet keeps each order id only once.
 */
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO
{
    public class KPIDataDTO
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        /// <summary>
        /// 总数量
        /// </summary>
        public int TotalCount { get; set; }
        /// <summary>
        /// 异常数量
        /// </summary>
        public int AbnormalCount { get; set; }
        /// <summary>
        /// 异常订单
        /// </summary>
        public HashSet<string> AbnormalOrderIds { get; set; }
    }
}
