namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Receipt status codes (RECEIPT_STATUS_SC, an int column; the code compares it with the
    /// members, puts them in int arrays and uses their ToString()). Shown by the code: New 10,
    /// PartReceived 35 and Received 40 (the received states "35, 40, 150" and "less than 40" for
    /// receipts still receiving), Closed 150. The arrival, palletizing, putaway and cancel codes
    /// follow the same progression and are not confirmed by the code.
    /// </summary>
    public static class ReceiptStatus
    {
        public const int New = 10;
        public const int CreateInbound = 10;
        public const int PartArrival = 15;
        public const int Arrival = 20;
        public const int ReceiptProcessing = 25;
        public const int PartReceived = 35;
        public const int Received = 40;
        public const int PartPalletized = 45;
        public const int Palletized = 50;
        public const int Putaway = 60;
        public const int Complete = 150;
        public const int Closed = 150;
        public const int Cancelled = 160;
        public const int Cancel = 160;
        public const int Canceled = 160;
        public const int Scrap = 170;
    }
}
