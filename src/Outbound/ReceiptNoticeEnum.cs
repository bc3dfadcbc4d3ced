namespace SCM.WMS7.Service
{
    /// <summary>The kinds of notices sent back to the seller's system (ReceiptResultNotice.ReqType, by name).</summary>
    public static class ReceiptNoticeEnum
    {
        /// <summary>Outbound-status notices.</summary>
        public enum ReceiptResultNoticeEnum
        {
            /// <summary>The delivery (outbound order) was cancelled.</summary>
            CANCELDELIVERY,
        }
    }
}
