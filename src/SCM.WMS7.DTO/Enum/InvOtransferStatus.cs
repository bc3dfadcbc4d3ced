namespace SCM.WMS7.DTO.Enum
{
    public enum InvOtransferStatus
    {
        Closed,
        Confirmed,
        New,
        PartAllocated,
        Allocated,
        Voided,
        PartConfirmed,
        CostCheck,
    }
}
