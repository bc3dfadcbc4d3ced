namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// A shipping serial history row's SHIPPING_SERIAL_STATUS: a serial scanned for the order is 10, a
    /// shipped one 30 (ShippingSerialService ships the rows at 10 and sets 30; the shipped serials
    /// are read back at 30).
    /// </summary>
    public enum WmsSerialStatus
    {
        Picked = 10,
        Qualitychecked = 30,
    }
}
