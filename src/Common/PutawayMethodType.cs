namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 上架对象类型
    /// </summary>
    public enum PutawayMethodType
    {
        /// <summary>
        /// 按托盘自动上架
        /// </summary>
        LPN,
        /// <summary>
        /// 按箱
        /// </summary>
        CASE,
        /// <summary>
        /// 按SKU
        /// </summary>
        SKU,
        /// <summary>
        /// 无PKD策略 (BaseInfoService.193)
        /// </summary>
        Random
    }
}
