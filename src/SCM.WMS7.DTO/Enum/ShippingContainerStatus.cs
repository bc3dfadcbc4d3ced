namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of ShippingContainerStatus (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// </summary>
    public static class ShippingContainerStatus
    {
        public const int New = 10;
        public const int PartPick = 25;
        public const int Review = 40;
        public const int Shipped = 60;
        public const int Load = 50;
        public const int Pick = 30;
        public const int PartReview = 35;
        public const int Closed = 150;
        public const int PartShipped = 55;
        public const int Weight = 42;
        public const int PartLoad = 45;
        public const int PickingPlaced = 30;
        public const int PartialPicking = 25;
        public const int Open = 10;
        public const int Created = 10;
    }
}
