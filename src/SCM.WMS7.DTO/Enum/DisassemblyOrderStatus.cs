namespace SCM.WMS7.DTO.Enum
{
    public enum DisassemblyOrderStatus
    {
        New,
        PartAllocated,
        PartPicked,
        Allocated,
        PartDisassemlby,
        Picked,
        Closed,
        PartPutaway,
        Disassemlby,
        Canceled,
        OrderCreated,
        OrderVoided,
        OrderDisabled,
        OrderClosed,
        PutawayPart,
        Cancelled,
        Putaway,
    }
}
