namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a production scrap order (PRODUCE_SCRAP_STATUS_SC, the PRODUCE_SCRAP_STATUS
    /// system codes): 10 on creation; the later steps follow by tens as the other order statuses do.
    /// </summary>
    public static class ProduceScrapStatus
    {
        public const int New = 10;
        public const int Verify = 20;
        public const int Confirm = 30;
    }
}
