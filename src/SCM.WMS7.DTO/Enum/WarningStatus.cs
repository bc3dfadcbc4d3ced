namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Stock warning status of an order line (shipping_order_detail.WARNING_STATUS, int): the code marks a
    /// line 30 when its stock is near expiry and 20 otherwise, and refuses to allocate a line at 30. The
    /// members are that warning, under the names the stock-up checks give it ("库存警告,不允许备货" for AllBy
    /// and StockSafety; Freeze the lines a wave stock-up leaves out).
    /// </summary>
    public enum WarningStatus
    {
        AllBy = 30,
        Freeze = 30,
        StockSafety = 30,
    }
}
