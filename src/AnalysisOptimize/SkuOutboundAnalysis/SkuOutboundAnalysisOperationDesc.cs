namespace SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis
{
    public static class SkuOutboundAnalysisOperationDesc
    {
    }
}
