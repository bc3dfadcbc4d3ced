namespace SCM.WMS7.DTO.Enum
{
    public enum ShippingStockupStatus
    {
        Picking,
        Assigned,
        TaskFinished,
        NotHandled,
        PartProcessed,
        Part,
        New,
    }
}
