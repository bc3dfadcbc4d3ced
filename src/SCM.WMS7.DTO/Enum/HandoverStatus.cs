namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class HandoverStatus
    {
        public const int New = 10;
        public const int Closed = 150;
        public const int PartShipped = 55;
        public const int Handover = 50;
        public const int PartHandover = 45;
        public const int Shipped = 60;
    }
}
