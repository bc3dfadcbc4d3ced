namespace SCM.WMS7.Service.Outbound.Wave
{
    /// <summary>
    /// 波次单工作台生成数据类型
    /// </summary>
    public enum WaveGenerateProcessDataType
    {
        /// <summary>
        /// SKU视角
        /// </summary>
        Sku = 0,

        /// <summary>
        /// 订单视角
        /// </summary>
        Order = 1,

        /// <summary>
        /// 客户视角
        /// </summary>
        Customer = 2,

        /// <summary>
        /// 订单明细视角
        /// </summary>
        OrderDetail =3,
    }
}
