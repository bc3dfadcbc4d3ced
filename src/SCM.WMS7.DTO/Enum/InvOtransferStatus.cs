namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class InvOtransferStatus
    {
        public const int Closed = 150;
        public const int Confirmed = 60;
        public const int New = 10;
        public const int PartAllocated = 15;
        public const int Allocated = 20;
        public const int Voided = 160;
        public const int PartConfirmed = 55;
        public const int CostCheck = 30;
    }
}
