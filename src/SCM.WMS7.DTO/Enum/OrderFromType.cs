namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Where an order comes from (ORDER_FROM_SC, e.g. "FromManual", "FromImport").</summary>
    public static class OrderFromType
    {
        public const string FromImport = "FromImport";
        public const string FromManual = "FromManual";
        public const string BorrowTracking = "BorrowTracking";
    }
}
