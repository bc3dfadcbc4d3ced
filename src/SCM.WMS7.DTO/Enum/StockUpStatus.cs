namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Stock-up status codes (STOCKUP_STATUS_SC, an int column): an order not stocked up is 10 (NewStock,
    /// the order stock-up status New); a stock-up line waiting to be picked is 10 and one being picked 20
    /// (the lines IN (10, 20)). The allocation states (分配失败, 已分配, 待重算, 部分分配) have no code
    /// shown and take values of their own.
    /// </summary>
    public enum StockUpStatus
    {
        NewStock = 10,
        WaitingStockUp = 10,
        Running = 20,
        分配失败 = 901,
        已分配 = 902,
        待重算 = 903,
        部分分配 = 904,
    }
}
