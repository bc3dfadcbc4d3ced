/*
 * Bundles a quantity source and an inventory source for manually stocking up one SKU on an
 * assembly order. Init must run before either property is read. It registers the order and SKU
 * with the inventory source, passes it the lot attributes and inventory key, and fixes the
 * stock-up quantity. StockupProcessor reads both properties after SetProvides.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.GenerateProcess
{
    public class SkuManualAssemblyStockupDataProvides : IAssemblyStockupDataProvides
    {
        private DefaultAssemblyDetailAssignInvDataProvide qtyDataProvide;
        private SkuManualAssemblyStockupInvDataProvides invDataProvides;

        public SkuManualAssemblyStockupDataProvides(DefaultAssemblyDetailAssignInvDataProvide qtyDataProvide, 
            SkuManualAssemblyStockupInvDataProvides invDataProvides)
        {
            this.qtyDataProvide = qtyDataProvide;
            this.invDataProvides = invDataProvides;
        }

        public void Init(string assemblyId, string skuId,LotAttributeDTO skuLot, InvKey invKey, decimal stockupQty)
        {
            invDataProvides.Init(assemblyId, skuId);
            invDataProvides.SetInvInfo(skuLot, invKey);
            // A quantity is always set here, so HasQty is true for every detail and the stock-up
            // uses this amount rather than all of the open quantity.
            qtyDataProvide.Init(stockupQty);
        }

        public IAssemblyDetailAssignQtyDataProvide QtyDataProvide=> qtyDataProvide;

        public IAssemblyDetailAssignInvDataProvide InvDataProvide => invDataProvides;
    }
}
