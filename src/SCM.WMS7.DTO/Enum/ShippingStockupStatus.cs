namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a stock-up line (shipping_stockup_detail.STOCKUP_STATUS_SC, an int column): 10 not
    /// picked, 20 partly picked, 30 picked (the pick sets 30; the lines that still hold stock are IN (10, 20)
    /// with quantity left). The code names each code under several names: New, NotHandled (nothing picked)
    /// and Assigned are 10; Part, PartProcessed (part picked) and Picking are 20; TaskFinished is 30.
    /// </summary>
    public enum ShippingStockupStatus
    {
        New = 10,
        NotHandled = 10,
        Assigned = 10,
        Part = 20,
        PartProcessed = 20,
        Picking = 20,
        TaskFinished = 30,
    }
}
