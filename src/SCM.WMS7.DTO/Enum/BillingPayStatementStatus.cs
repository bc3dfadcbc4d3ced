namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class BillingPayStatementStatus
    {
        public const int New = 10;
        public const int Approved = 20;
        public const int Submit = 30;
        public const int Payment = 40;
        public const int PartPayment = 50;
    }
}
