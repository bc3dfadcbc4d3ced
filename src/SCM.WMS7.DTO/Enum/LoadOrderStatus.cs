namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class LoadOrderStatus
    {
        public const int Load = 90;
        public const int New = 10;
        public const int PartLoad = 85;
        public const int Shipped = 60;
        public const int PartShipped = 55;
        public const int Closed = 150;
        public const int Open = 20;
        public const int Send = 30;
        public const int Finish = 40;
    }
}
