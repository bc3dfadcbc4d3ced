namespace SCM.WMS7.DTO.Enum
{
    public enum OrderStockupStatus
    {
        Stockup,
        PartStockup,
        New,
        Closed,
        Processing,
        ThorStockup,
    }
}
