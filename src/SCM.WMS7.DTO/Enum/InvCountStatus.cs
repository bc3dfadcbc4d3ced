namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants. They stand in the order of the
    /// flow: the status steps of an order are built from the members in declaration order.
    /// </summary>
    public static class InvCountStatus
    {
        public const int New = 10;
        public const int CReleased = 15;
        public const int InCounting = 20;
        public const int RCReleased = 25;
        public const int Counted = 30;
        public const int InRecounting = 35;
        public const int Recounted = 40;
        public const int Miss = 50;
        public const int PartConfirmed = 55;
        public const int Confirmed = 60;
        public const int Editted = 70;
        public const int Closed = 150;
    }
}
