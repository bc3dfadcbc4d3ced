namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a stock-up line (shipping_stockup_detail.STOCKUP_STATUS_SC, compared through
    /// GetHashCode()): the lines still open are 10 (created) and 20 (being picked), as the code's
    /// STOCKUP_STATUS_SC IN (10, 20) reads them (ShippingStockupStatus).
    /// </summary>
    public enum StockupDetailStatus
    {
        CreateSuccess = 10,
        Picking = 20,
    }
}
