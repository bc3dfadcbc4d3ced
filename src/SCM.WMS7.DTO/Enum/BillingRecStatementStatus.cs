namespace SCM.WMS7.DTO.Enum
{
    public enum BillingRecStatementStatus
    {
        PartialOff,
        Confirmed,
        New,
        Approved,
        Submit,
        Recipient,
        PartRecipient,
    }
}
