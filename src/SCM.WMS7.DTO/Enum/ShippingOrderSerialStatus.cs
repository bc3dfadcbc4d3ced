namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of ShippingOrderSerialStatus (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// </summary>
    public static class ShippingOrderSerialStatus
    {
        public const int New = 10;
        public const int Shipped = 30;
        public const int Confirmed = 60;
    }
}
