namespace SCM.WMS7.DTO.Enum
{
    public enum LpnLocationNew
    {
        Stockup,
        InBoundContainerStorageLocation,
        SingleStockAdd,
        StockTakingTask,
        OutBoundPickShipmentTask,
        Removed,
    }
}
