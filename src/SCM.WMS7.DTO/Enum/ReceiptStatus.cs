namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Receipt status codes (RECEIPT_STATUS_SC, an int column; the code compares it with the
    /// members, puts them in int arrays and uses their ToString()). Shown by the code: New 10,
    /// PartReceived 35 and Received 40 (the received states "35, 40, 150" and "less than 40" for
    /// receipts still receiving), Closed 150. Palletizing is PartPalletized 25 and Palletized 30: a
    /// customer's palletizing writes RECEIPT_STATUS_SC 25 / 30 with its step 30 (GarbetroService.32), the
    /// receipt's palletizing step is found by ReceiptStatus.Palletized (BaseInfoService.34) and step 30 follows
    /// PALLETIZED_QTY (InboundProcessor.UpdateCurrentProcess); a line at or past Palletized counts as
    /// palletized (InboundCommonMethod), received lines (40) included. ReceiptProcessing has no code in the
    /// code and takes one that no other member has (45). The arrival, putaway and cancel codes follow the same
    /// progression.
    /// </summary>
    public static class ReceiptStatus
    {
        public const int New = 10;
        public const int CreateInbound = 10;
        public const int PartArrival = 15;
        public const int Arrival = 20;
        public const int ReceiptProcessing = 45;
        public const int PartReceived = 35;
        public const int Received = 40;
        public const int PartPalletized = 25;
        public const int Palletized = 30;
        public const int Putaway = 60;
        public const int Complete = 150;
        public const int Closed = 150;
        public const int Cancelled = 160;
        public const int Cancel = 160;
        public const int Canceled = 160;
        public const int Scrap = 170;
    }
}
