namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Where an LPN is, written to lpn.LPN_LOCATION as the member's number (OrdinalCode). The code
    /// shows two of the codes: "10" is the LPN stored in its location (the double-deep dispatcher
    /// moves an outer LPN only at "10"; an empty pallet's inbound sets "10") and "40" the LPN taken
    /// out of it (an empty pallet's outbound sets "40", 出库状态). The others keep numbers of their own.
    /// </summary>
    public enum LpnLocationNew
    {
        Stockup,
        InBoundContainerStorageLocation = 10,
        SingleStockAdd = 2,
        StockTakingTask = 3,
        OutBoundPickShipmentTask = 40,
        Removed = 5,
    }
}
