namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status or step codes of TallyWorkStatus (an int column: the code compares, assigns and passes the
    /// members as ints). Values follow the status scale the code shows for orders and receipts
    /// (New 10, allocated 20, picked 30, reviewed 40, shipped 60, closed 150, cancelled 160);
    /// FQC, Tally, Order, PartFQC, PartTally, PartOrder have no code on that scale and take distinct values from 200.
    /// </summary>
    public static class TallyWorkStatus
    {
        public const int FQC = 200;
        public const int Tally = 210;
        public const int Order = 220;
        public const int Review = 40;
        public const int Weigh = 42;
        public const int PartFQC = 230;
        public const int PartWeigh = 41;
        public const int PartTally = 240;
        public const int PartReview = 35;
        public const int New = 10;
        public const int PartOrder = 250;
    }
}
