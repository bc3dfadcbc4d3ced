using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SuggestCarton
{
    /// <summary>
    /// 建议纸箱SKU分组
    /// </summary>
    public class SkuGroup
    {
        /// <summary>
        /// SKU
        /// </summary>
        public List<v_sku_list> Skus { get; set; }

        /// <summary>
        /// SKU数量
        /// </summary>
        public Dictionary<string, decimal> SkuQtyMap { get; set; }
        /// <summary>
        /// 纸箱组合
        /// </summary>
        public List<List<carton>> CartonGroups { get; set; }
    }
}
