namespace SCM.WMS7.DTO.Enum
{
    public enum InvTransferStatus
    {
        PartConfirmed,
        PartAllocated,
        New,
        Confirmed,
        Closed,
        Allocated,
    }
}
