namespace SCM.WMS7.Service.CreateOrder
{
    /// <summary>
    /// Codes of the inventory transfer that a QC result creates (as the other QC processes set them:
    /// type "QC", by order, entered by hand, reason quality decision).
    /// </summary>
    public static class QcConstant
    {
        public const string TransferType = "QC";
        public const string TransferMode = "OrderTransfer";
        public const string OrderFrom = "FromManual";
        public const string TransferReasonType = "QualityDecision";
    }
}
