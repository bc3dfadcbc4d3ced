namespace SCM.WMS7.DTO.Enum
{
    public enum ReplenishmentStatus
    {
        New,
        Get,
        Assign,
        Conmplete,
        Closed,
        NewAllocated,
        REPLENISHMENT_STATUS_SC,
        Confirm,
        Cancel,
        Normal,
        Work,
    }
}
