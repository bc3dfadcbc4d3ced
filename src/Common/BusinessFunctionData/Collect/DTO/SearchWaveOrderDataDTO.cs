namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO
{
    /// <summary>
    /// One row per SKU and shipping order. All quantities are nullable, so totals built from them
    /// must treat null as a value in its own right, not as zero.
    /// </summary>
    public class SearchWaveOrderDataDTO
    {
        public string SKU_ID { get; set; }

        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// 出库单需求总量
        /// </summary>
        public decimal? ORDER_QTY { get; set; }

        /// <summary>
        /// 已分配量
        /// </summary>
        public decimal? ALLOCATED_QTY { get; set; }

        /// <summary>
        /// 已拣货量
        /// </summary>
        public decimal? PICKED_QTY { get; set; }

        /// <summary>
        /// 已发运量
        /// </summary>
        public decimal? SHIPPED_QTY { get; set; }

        /// <summary>
        /// 待补库量
        /// </summary>
        public decimal? STOCKUP_QTY { get; set; }
    }
}
