namespace SCM.WMS7.DTO.Enum
{
    public enum LpnDetailStatus
    {
        ShipShipped,
        LpnDetail_20,
        Shipping_PickConfirm,
        Shipping_Check,
        PICKED,
        HAS_SORTE,
        Inbounded,
        InInventory,
        InScanOut,
        Received,
        Shipping,
        Allocatedd,
        Created,
        ConsoleCanceled,
    }
}
