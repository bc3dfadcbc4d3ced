namespace SCM.WMS7.DTO.Enum
{
    public enum BillingPayStatementStatus
    {
        New,
        Approved,
        Submit,
        Payment,
        PartPayment,
    }
}
