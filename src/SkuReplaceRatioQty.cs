using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// SKU替代比率数量
    /// </summary>
    public class SkuReplaceRatioQty
    {
        /// <summary>
        /// SKUId
        /// </summary>
        public string SkuId { get; set; }
        /// <summary>
        /// SKU名
        /// </summary>
        public string SkuName { get; set; }
        /// <summary>
        /// 替换数量
        /// </summary>
        public decimal ReplaceRatioQty { get; set; }
        /// <summary>
        /// SKU重量R2
        /// </summary>
        public decimal SkuRatio { get; set; }
        /// <summary>
        /// 替换SKU重量R2
        /// </summary>
        public decimal ReplaceSkuRatio { get; set; }
        /// <summary>
        /// 包装Id
        /// </summary>
        public string PackId { get; set; }
        public List<pack_detail> PackDetails { get; set; }
        /// <summary>
        /// 获取替代比例数量
        /// </summary>
        /// <param name="qty"></param>
        /// <returns></returns>
        public decimal GetOtherReplaceQty(decimal qty)
        {
            // Multiplying before dividing keeps precision, and the result is rounded down to six
            // decimals. For example, SkuRatio 2, qty 1 and ReplaceSkuRatio 3 give 0.666666. A
            // ReplaceSkuRatio of zero makes the decimal division throw DivideByZeroException.
            return DecimalExtensions.Floor(SkuRatio * qty / ReplaceSkuRatio, 6);
        }
    }
}
