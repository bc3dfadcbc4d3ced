namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Serial status codes written to the int SERIAL_STATUS columns (receipt and inventory serial
    /// rows), taken from the receipt and inventory serial codes: Received 30 (ReceiptSerialStatus),
    /// a cancelled receipt back to New 10, Shipped 60 and Fregn
    /// (frozen) 70, the isolated status that CancelIsolateInvSerials releases (IsolateInvSerials writes 70);
    /// Removal, which no code class numbers, takes the next free code.
    /// </summary>
    public static class SerialStatus
    {
        public const int Received = ReceiptSerialStatus.Received;
        public const int CancelReceiving = ReceiptSerialStatus.New;
        public const int Shipped = InvSerialStatus.Shipped;
        public const int Fregn = InvSerialStatus.Hold;
        public const int Removal = 110;
    }
}
