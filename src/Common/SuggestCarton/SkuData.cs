namespace SCM.WMS7.Service.Common.SuggestCarton
{
    /// <summary>
    /// SKU数据
    /// </summary>
    public class SkuData
    {
        /// <summary>
        /// 体积
        /// </summary>
        public decimal TotalVolume { get; set; }
        /// <summary>
        /// 重量
        /// </summary>
        public decimal TotalWeight { get; set; }
        /// <summary>
        /// 最大长度
        /// </summary>
        public decimal MaxLength { get; set; }
        /// <summary>
        /// 最大宽度
        /// </summary>
        public decimal MaxWidth { get; set; }
        /// <summary>
        /// 最大高度
        /// </summary>
        public decimal MaxHeight { get; set; }
    }
}
