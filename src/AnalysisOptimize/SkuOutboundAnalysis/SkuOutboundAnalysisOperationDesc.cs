namespace SCM.WMS7.Service.AnalysisOptimize.SkuOutboundAnalysis
{
    /// <summary>Operations of the SKU outbound analysis, named for their locks.</summary>
    public static class SkuOutboundAnalysisOperationDesc
    {
        public const string CreateSkuOutboundAnalysis = "CreateSkuOutboundAnalysis";
        public const string ExecuteSkuOutboundAnalysis = "ExecuteSkuOutboundAnalysis";
    }
}
