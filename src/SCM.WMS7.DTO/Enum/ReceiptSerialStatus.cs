namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Receipt serial statuses (RECEIPT_SERIAL_STATUS): 10 new, 30 received (the code compares received serials with 30).</summary>
    public static class ReceiptSerialStatus
    {
        public const int RECEIVED = 30;
        public const int New = 10;
        public const int Received = 30;
    }
}
