namespace SCM.WMS7.DTO.Enum
{
    public enum StockUpStatus
    {
        NewStock,
        Running,
        WaitingStockUp,
        分配失败,
        已分配,
        待重算,
        部分分配,
    }
}
