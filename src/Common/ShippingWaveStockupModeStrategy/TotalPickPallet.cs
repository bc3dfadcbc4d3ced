using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// 拣码总容器
    /// </summary>
    public class TotalPickPallet
    {
        /// <summary>
        /// 重量限制
        /// </summary>
        public decimal WEIGHT_LIMIT { get; set; }
        /// <summary>
        /// 体积限制
        /// </summary>
        public decimal VOLUME_LIMIT { get; set; }
        /// <summary>
        /// 已用重量
        /// </summary>
        public decimal WEIGHT { get; set; }
        /// <summary>
        /// 已用体积
        /// </summary>
        public decimal VOLUME { get; set; }
        /// <summary>
        /// 剩余重量
        /// </summary>
        public decimal SURPLUS_WEIGHT => WEIGHT_LIMIT - WEIGHT;
        /// <summary>
        /// 剩余体积
        /// </summary>
        public decimal SURPLUS_VOLUME => VOLUME_LIMIT - VOLUME;
        /// <summary>
        /// 容器Id
        /// </summary>
        public string LPN_ID { get; set; }
        /// <summary>
        /// 是是否存在SKU
        /// </summary>
        public List<string> SkuIds { get; set; }
    }
}
