namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Where a receipt comes from (RECEIPT_FROM_SC, e.g. "FromManual", "FromImport").</summary>
    public static class ReceiptFromType
    {
        public const string FromManual = "FromManual";
        public const string FromImport = "FromImport";
        public const string BorrowTracking = "BorrowTracking";
    }
}
