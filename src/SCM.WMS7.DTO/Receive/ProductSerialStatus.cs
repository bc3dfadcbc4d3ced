namespace SCM.WMS7.DTO.Receive
{
    public enum ProductSerialStatus
    {
        InStockNormal,
        Outbound,
    }
}
