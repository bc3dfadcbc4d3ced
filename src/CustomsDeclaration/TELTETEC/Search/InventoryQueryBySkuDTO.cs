using Quantum.FrameWorkCore.CommonModels.ApiRequest;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using System;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Search
{
    /// <summary>
    /// 按商品查询库存
    /// </summary>
    public class InventoryQueryBySkuDTO
    {
        /// <summary>
        /// 日期
        /// </summary>
        public DateTime DATE { get; set; }
        /// <summary>
        /// 商品编号
        /// </summary>
        public string SKU_ID { get; set; }
        /// <summary>
        /// 入库数量
        /// </summary>
        public decimal RECEIVED_QTY { get; set; }
        /// <summary>
        /// 入库托盘数
        /// </summary>
        public decimal RECEIVED_LPN_COUNT { get; set; }
        /// <summary>
        /// 出库数量
        /// </summary>
        public decimal SHIPPED_QTY { get; set; }
        /// <summary>
        /// 出库托盘数
        /// </summary>
        public decimal SHIPPED_LPN_COUNT { get; set; }
    }
}
