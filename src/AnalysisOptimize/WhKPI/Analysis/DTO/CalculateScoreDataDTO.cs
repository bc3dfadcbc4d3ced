/*
 * Input to the score calculators: the KPI result and the ids of abnormal orders.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO
{
    public class CalculateScoreDataDTO
    {
        public decimal KPIResult { get; set; }

        public List<string> AbnormalOrderIds { get; set; }
    }
}
