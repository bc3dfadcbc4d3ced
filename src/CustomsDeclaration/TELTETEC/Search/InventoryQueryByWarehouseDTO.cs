using Quantum.FrameWorkCore.CommonModels.ApiRequest;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Search
{
    /// <summary>
    /// 按仓库查询库存
    /// </summary>
    public class InventoryQueryByWarehouseDTO
    {
        /// <summary>
        /// 商品编号
        /// </summary>
        public string SKU_ID { get; set; }
        /// <summary>
        /// 库位
        /// </summary>
        public string LOC { get; set; }
        /// <summary>
        /// 库存量
        /// </summary>
        public decimal INV_QTY { get; set; }
        /// <summary>
        /// 可用量
        /// </summary>
        public decimal AVAILABLE_QTY { get; set; }
        /// <summary>
        /// LP数量
        /// </summary>
        public int LPN_COUNT { get; set; }
    }
}
