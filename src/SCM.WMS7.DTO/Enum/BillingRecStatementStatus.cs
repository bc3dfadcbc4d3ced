namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class BillingRecStatementStatus
    {
        public const int PartialOff = 20;
        public const int Confirmed = 60;
        public const int New = 10;
        public const int Approved = 30;
        public const int Submit = 40;
        public const int Recipient = 50;
        public const int PartRecipient = 70;
    }
}
