namespace SCM.WMS7.DTO.Enum
{
    public enum BillingContractStatus
    {
        New,
    }
}
