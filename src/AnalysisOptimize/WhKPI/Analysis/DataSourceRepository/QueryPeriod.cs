namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository
{
    public static class QueryPeriod
    {
    }
}
