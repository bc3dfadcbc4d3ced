namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of OrderStockupStatus (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// ThorStockup have no code on that scale and take distinct values from 200.
    /// </summary>
    public static class OrderStockupStatus
    {
        public const int Stockup = 20;
        public const int PartStockup = 15;
        public const int New = 10;
        public const int Closed = 150;
        public const int Processing = 20;
        public const int ThorStockup = 200;
    }
}
