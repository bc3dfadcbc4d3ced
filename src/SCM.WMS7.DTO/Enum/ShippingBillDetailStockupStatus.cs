namespace SCM.WMS7.DTO.Enum
{
    public enum ShippingBillDetailStockupStatus
    {
        WaitStockup,
        PartStockup,
    }
}
