namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Step codes of a SKU outbound analysis order, which ProcessStepManager.SkuOutboundAnalysis names: the status rows
    /// its service stamps (UpdateOrderProcess) are those of SkuOutboundAnalysisStatus, step for step.
    /// </summary>
    public static class SkuOutboundAnalysisStep
    {
        public const int Open = SkuOutboundAnalysisStatus.Open;
        public const int Reviewed = SkuOutboundAnalysisStatus.Reviewed;
        public const int Executing = SkuOutboundAnalysisStatus.Executing;
        public const int Closed = SkuOutboundAnalysisStatus.Closed;
    }
}
