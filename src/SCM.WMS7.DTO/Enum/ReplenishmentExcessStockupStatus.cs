namespace SCM.WMS7.DTO.Enum
{
    public enum ReplenishmentExcessStockupStatus
    {
        None,
        Open,
        Complete,
    }
}
