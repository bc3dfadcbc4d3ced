namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status of a received receipt serial (SERIAL_STATUS, RECEIPT_SERIAL_STATUS, int): received is
    /// ReceiptSerialStatus.Received (30; the received serials are read as RECEIPT_SERIAL_STATUS == 30).
    /// </summary>
    public enum ReciptSerialDetailStatusCodeType
    {
        Recieved = ReceiptSerialStatus.Received,
    }
}
