namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository
{
    /// <summary>The query cycle of a KPI rule (QUERY_CYCLE holds its ordinal code).</summary>
    public enum QueryPeriod
    {
        DayCount,
    }
}
