namespace SCM.WMS7.DTO.Enum
{
    public enum SkuOutboundAnalysisStatus
    {
        Reviewed,
        Open,
        Executing,
        Closed,
    }
}
