namespace SCM.WMS7.DTO.Enum
{
    public enum AssemblyOrderStatus
    {
        PartAssemlby,
        Assemlby,
        PartPutaway,
        Putaway,
        New,
        Canceled,
        Picked,
        PartAllocated,
        PartPicked,
        Allocated,
        Closed,
        Moved,
    }
}
