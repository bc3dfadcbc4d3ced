namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants. FullyCommit is the line status
    /// that InboundDetailAbstractProcessor refuses further receiving for (Processor_DetailProcessor_000012), the one
    /// its twin check in ReceivingProcessor names ReceiptStatus.ReceiptProcessing (25); not New (10), which every
    /// line to receive has.
    /// </summary>
    public static class LineStatus
    {
        public const int FullyCommit = 25;
        public const int Cancelled = 160;
        public const int Closed = 150;
    }
}
