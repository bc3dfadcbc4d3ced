namespace SCM.WMS7.Service.DataMining.Service.Interface
{
    public static class EnumShippingOrder
    {
        /// <summary>
        /// Stock-up line statuses that keep a location in use (shipping_stockup_detail.STOCKUP_STATUS_SC),
        /// with the codes of SCM.WMS7.DTO.Enum.OrderStockupStatus: not yet stocked up (new, 10) and
        /// being stocked up (partly, 15).
        /// </summary>
        public enum StockupStatus
        {
            Unfinished = SCM.WMS7.DTO.Enum.OrderStockupStatus.New,
            StockingUp = SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup,
        }
    }
}
