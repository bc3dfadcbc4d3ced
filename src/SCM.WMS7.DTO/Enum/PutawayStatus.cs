namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of PutawayStatus (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// Sended, Reverse have no code on that scale and take distinct values from 200.
    /// </summary>
    public static class PutawayStatus
    {
        public const int Closed = 150;
        public const int Complete = 30;
        public const int Processing = 20;
        public const int New = 10;
        public const int Sended = 200;
        public const int Reverse = 210;
        public const int Done = 30;
        public const int Unprocessed = 10;
    }
}
