namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of QcStatus (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// </summary>
    public static class QcStatus
    {
        public const int Complete = 30;
        public const int Processing = 20;
        public const int New = 10;
    }
}
