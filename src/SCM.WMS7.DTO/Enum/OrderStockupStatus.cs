namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Stock-up status codes of orders, order lines and stock-up lines (STOCKUP_STATUS_SC, an int
    /// column). Shown by the code: 10 not stocked up, 30 stocked up (the orders "备货完成" are
    /// STOCKUP_STATUS_SC = 30, with stock-up lines still IN (10, 20) to pick), open stock-up lines
    /// New 10 and Processing 20. PartStockup has no code shown and takes 25 (a part state sits five
    /// below its whole state, as PartPicked 25 below Picked 30); ThorStockup 200.
    /// </summary>
    public static class OrderStockupStatus
    {
        public const int Stockup = 30;
        public const int PartStockup = 25;
        public const int New = 10;
        public const int Closed = 150;
        public const int Processing = 20;
        public const int ThorStockup = 200;
    }
}
