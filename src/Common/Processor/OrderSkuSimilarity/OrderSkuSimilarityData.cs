using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity
{
    /// <summary>
    /// SkuIds must hold at least one entry, because its first element is read.
    /// </summary>
    public class OrderSkuSimilarityData
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string OrderId { get; set; }

        /// <summary>
        /// Sku的拥有者
        /// </summary>
        public string SkuOwnerId { get; set; }

        /// <summary>
        /// 排序索引，组单队列，目前使用的是订单的组队时间，订单队列，目前使用的是排序队列的时间（先进先出）
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// SKU的ID队列
        /// </summary>
        public List<string> SkuIds { get; set; }
    }
}
