namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a receivable statement (billing_rec_statement.STATEMENT_STATUS and its status rows'
    /// STATUS_ID, stored as numbers), on the payment statement's scale: approved ("批准状态") 20, the status a
    /// statement is pushed at; submitted 15, before the approval. PartialOff, Recipient, PartRecipient and
    /// Confirmed have no code shown and take values of their own.
    /// </summary>
    public static class BillingRecStatementStatus
    {
        public const int New = 10;
        public const int Submit = BillingPayStatementStatus.Submit;
        public const int Approved = BillingPayStatementStatus.Approved;
        public const int PartialOff = 30;
        public const int Recipient = 50;
        public const int Confirmed = 60;
        public const int PartRecipient = 70;
    }
}
