namespace SCM.WMS7.DTO.Enum
{
    public enum VasStatus
    {
        PartPicked,
        PartVas,
        Picked,
        Vas,
        New,
        Allocated,
        PartAllocated,
        PartPutaway,
        Closed,
        Putaway,
    }
}
