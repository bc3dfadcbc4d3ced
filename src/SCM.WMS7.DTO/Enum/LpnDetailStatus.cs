namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status of an LPN detail line (lpn_detail.STATUS, compared through Ordinal()). The values
    /// follow the line's life, because the code compares them by order (STATUS &gt;= Inbounded):
    /// created, received, in stock, allocated, picked, sorted, checked, shipping, shipped;
    /// cancelled and deleted come last.
    /// </summary>
    public enum LpnDetailStatus
    {
        Created = 10,
        新建 = 11,
        新增 = 12,
        Receipt = 15,
        ReceiptOnly = 16,
        LpnDetail_20 = 20,
        // One received status under Solviria's names: its receivings write 三方实收, its shipping takes
        // Received, its shipping cancel gives back 收货 (which its receiving cancel takes), its case pick takes 已收货.
        收货 = 30,
        Received = 30,
        已收货 = 30,
        三方实收 = 30,
        Inbounded = 40,
        InInventory = 50,
        Allocatedd = 60,
        已分配 = 61,
        PICKED = 70,
        HAS_SORTE = 80,
        Shipping_PickConfirm = 90,
        Shipping_Check = 100,
        Shipping = 110,
        InScanOut = 120,
        ShipShipped = 130,
        完成 = 140,
        ConsoleCanceled = 160,
        删除 = 170,
    }
}
