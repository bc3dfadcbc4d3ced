/*
 * Bundles the two inputs of a manual, per-SKU disassembly stock-up: which stock to take and how
 * much. Init passes the order id, SKU, lot and inventory key to the stock provider, and the
 * quantity to the quantity provider. When this object is set as StockupProcessor's provides,
 * StockupProcessor.Stockup reads both through the two properties.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Processor.AssignQtyDataProvide;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.GenerateProcess
{
    /// <summary>
    /// 按sku手工备货数据提供者
    /// </summary>
    public class SkuManualDisassemblyStockupDataProvides : IDisassemblyStockupDataProvides
    {
        #region 内部状态
        /// <summary>
        /// 备货明细
        /// </summary>
        private DefaultAssignQtyDataProvide qtyDataProvide;

        /// <summary>
        /// 备货信息
        /// </summary>
        private SkuManualDisassemblyStockupInvDataProvide invDataProvides;
        #endregion

        #region ctor
        public SkuManualDisassemblyStockupDataProvides(DefaultAssignQtyDataProvide qtyDataProvide, SkuManualDisassemblyStockupInvDataProvide invDataProvides)
        {
            this.qtyDataProvide = qtyDataProvide;
            this.invDataProvides = invDataProvides;
        }
        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="disassemblyId"></param>
        /// <param name="skuId"></param>
        /// <param name="skuLot"></param>
        /// <param name="invKey"></param>
        /// <param name="stockupQty"></param>
        public void Init(string disassemblyId,string skuId,LotAttributeDTO skuLot, InvKey invKey, decimal stockupQty)
        {
            // The order and SKU are registered first because the inventory provider later reads
            // the owner and SKU from the registered order.
            invDataProvides.Init(disassemblyId, skuId);
            invDataProvides.SetInvInfo(skuLot, invKey);
            // This is the quantity to stock up. StockupProcessor uses it when HasQty is true and
            // otherwise tells its factory to stock up everything still open.
            qtyDataProvide.Init(stockupQty);
        }

        /// <summary>
        /// 分配的量
        /// </summary>
        public IAssignQtyDataProvide QtyDataProvide { get { return qtyDataProvide; } }

        /// <summary>
        /// 分配的库存
        /// </summary>
        public IDisassemblyAssignInvDataProvide InvDataProvide { get { return invDataProvides; } }
    }
}
