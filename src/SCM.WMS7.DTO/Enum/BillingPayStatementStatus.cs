namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a payment statement (billing_pay_statement.STATEMENT_STATUS and its status rows'
    /// STATUS_ID, stored as numbers): "批准状态" (approved) is 20 and "提交状态" (submitted) 15, as the code
    /// that pays and invoices statements compares them; a statement is approved from Submit when that step
    /// exists. Payment and PartPayment have no code shown and keep values of their own.
    /// </summary>
    public static class BillingPayStatementStatus
    {
        public const int New = 10;
        public const int Submit = 15;
        public const int Approved = 20;
        public const int Payment = 40;
        public const int PartPayment = 50;
    }
}
