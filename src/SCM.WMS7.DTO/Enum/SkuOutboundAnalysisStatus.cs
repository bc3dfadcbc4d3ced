namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a SKU outbound analysis order (STATUS, an int column), in the order the
    /// service moves it (open, reviewed, executing, closed), on the project's scale.
    /// </summary>
    public static class SkuOutboundAnalysisStatus
    {
        public const int Open = 10;
        public const int Reviewed = 20;
        public const int Executing = 30;
        public const int Closed = 150;
    }
}
