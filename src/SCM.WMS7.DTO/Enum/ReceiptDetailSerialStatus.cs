namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status of a receipt serial row (SERIAL_STATUS, int): a serial put back to new is ReceiptSerialStatus.New.
    /// </summary>
    public enum ReceiptDetailSerialStatus
    {
        New = ReceiptSerialStatus.New,
    }
}
