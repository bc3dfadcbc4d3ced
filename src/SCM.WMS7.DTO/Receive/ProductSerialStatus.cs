namespace SCM.WMS7.DTO.Receive
{
    /// <summary>
    /// Serial statuses of a stock serial (inv_serial.SERIAL_STATUS, int): in stock is the new serial's 10
    /// (InvSerialStatus.New; the serials in stock are 10 or 20), shipped out 60 (InvSerialStatus.Shipped).
    /// </summary>
    public enum ProductSerialStatus
    {
        InStockNormal = 10,
        Outbound = 60,
    }
}
