namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// Quantity that inventory provides for one SKU.
    /// </summary>
    public class AllocationRuleInvProvideQtyData
    {
        /// <summary>
        /// sku id
        /// </summary>
        public string SkuId { get; set; }

        /// <summary>
        /// 提供数量
        /// </summary>
        public decimal Qty { get; set; }
    }
}
