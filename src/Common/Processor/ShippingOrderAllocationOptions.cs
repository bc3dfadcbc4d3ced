namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// Settings for allocating stock to shipping order details; extends the base shipping order
    /// options with partial-allocation and rule-selection switches.
    /// </summary>
    public class ShippingOrderAllocationOptions : ShippingOrderOptions
    {
        /// <summary>
        /// 允许部分分配
        /// </summary>
        public bool AllowPartAllocation { get; set; }
        /// <summary>
        /// 不存在可用库存时是否强制分摊到第一条货品明细上
        /// </summary>
        public bool? IsSkipNoInventory { get; set; }
        /// <summary>
        /// 记录已经分配的库存中
        /// </summary>
        public bool IsRecordAlreadyAllocateInvs { get; set; }
        /// <summary>
        /// 明细指定分配规则ID
        /// </summary>
        public string AllocateRuleId { get; set; }
        /// <summary>
        /// 整单指定分配规则ID
        /// </summary>
        public string RotationRuleId { get; set; }
        /// <summary>
        /// 整单处理状态
        /// </summary>
        public bool isWholeOrderProcess { get; set; }
    }
}
