namespace SCM.WMS7.Service.Outbound.Wave
{
    /// <summary>
    /// 波次相关 业务数据获取 生成中间数据
    /// </summary>
    public enum WaveGenerateProcessDataType
    {
        /// <summary>
        /// sku 根据sku汇总各订单数量，自动生成波次,自动为每个波次选择sku
        /// </summary>
        Sku =0,

        /// <summary>
        /// sku 根据订单维度 自动生成波次 自动为每个波次选择订单
        /// </summary>
        Order =1,

        /// <summary>
        /// 按客户生成波次 自动按客户维度生成波次
        /// </summary>
        Customer=2,

        /// <summary>
        /// Value 3 groups by order detail. The numbers may be stored, so they should not be
        /// renumbered.
        /// </summary>
        OrderDetail = 3

    }
}
