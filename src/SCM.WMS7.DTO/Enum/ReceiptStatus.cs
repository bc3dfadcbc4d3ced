namespace SCM.WMS7.DTO.Enum
{
    public enum ReceiptStatus
    {
        Received,
        New,
        PartReceived,
        Arrival,
        PartArrival,
        Palletized,
        PartPalletized,
        Putaway,
        Closed,
        ReceiptProcessing,
        Cancelled,
        CreateInbound,
        Complete,
        Cancel,
        Canceled,
        Scrap,
    }
}
