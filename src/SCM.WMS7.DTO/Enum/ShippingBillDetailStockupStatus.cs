namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// A stock-up line's STOCKUP_STATUS_SC as the code compares it: waiting 10, part stocked 20 (the
    /// open stock-up lines are read at 10 or 20; ShippingStockupStatus New and Part).
    /// </summary>
    public enum ShippingBillDetailStockupStatus
    {
        WaitStockup = 10,
        PartStockup = 20,
    }
}
