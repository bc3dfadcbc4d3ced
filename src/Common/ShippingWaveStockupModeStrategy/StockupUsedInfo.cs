namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// Pairs a location id with a standardized stock-up quantity.
    /// </summary>
    public class StockupUsedInfo
    {
        /// <summary>
        /// 储位Id
        /// </summary>
        public string LOC { get; set; }
        /// <summary>
        /// 标准化数量
        /// </summary>
        public decimal STOCKUP_QTY { get; set; }
    }
}
