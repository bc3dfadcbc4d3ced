namespace SCM.WMS7.DTO.Enum
{
    public enum StockUpStatus
    {
        NewStock,
        Running,
        WaitingStockUp,
    }
}
