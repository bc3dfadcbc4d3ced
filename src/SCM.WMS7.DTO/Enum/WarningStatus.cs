namespace SCM.WMS7.DTO.Enum
{
    public enum WarningStatus
    {
        AllBy,
        Freeze,
        StockSafety,
    }
}
