namespace SCM.WMS7.DTO.Enum
{
    public enum OrderQueueProcessingFunction
    {
        Putaway_AutoPutawayNew,
        Allocate,
        Pick,
        Review,
        Shipping,
        StockupConfirm,
        Palletized,
        Receiving,
        Putaway,
        InvMove,
        InventoryHistory,
        InvOtransfer,
        InvTransfer,
        AutoAllocate,
        Assigning,
        Picking,
        Reviewing,
        IsMonthCardAutoShipping,
        Ship,
        WaveCreateOrderAllocation,
    }
}
