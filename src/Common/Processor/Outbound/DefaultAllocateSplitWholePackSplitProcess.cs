/*
 * Checks whether an allocated quantity breaks a whole pack for an order line. It reads the system
 * switch for split by whole pack, compares the line's unit with the EAPack unit, and takes the
 * remainder of a quantity against a pack size. Init must run first so the pack service holds the
 * line's pack.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public class DefaultAllocateSplitWholePackSplitProcess : IAllocateDataSplitProcess
    {
        CacheSysSetting cacheSysSetting;
        protected ISkuPackService skuPackService;

        public DefaultAllocateSplitWholePackSplitProcess(CacheSysSetting cacheSysSetting, ISkuPackService skuPackService)
        {
            this.cacheSysSetting = cacheSysSetting;
            this.skuPackService = skuPackService;
        }

        public void Init(shipping_order_detail detail)
        {
            skuPackService.Init(detail.PACK_ID);
        }

        protected bool IsSplitByWholePack
        {
            get
            {
                return cacheSysSetting.IsSettingSwitchOn("SYS-10249", null);
            }
        }

        protected bool IsNeedSplit(shipping_order_detail detail)
        {
            return detail.UOM_ID != skuPackService.EAPack.UOM_ID;
        }

        protected bool IsNeedSplit(string uomId, decimal allocatedQty)
        {
            return GetSplitQty(uomId, allocatedQty) > 0;
        }

        protected decimal GetSplitQty(string uomId, decimal allocatedQty)
        {
            // Remainder of the quantity over the pack size of the given unit: 25 with a pack of 12
            // gives 1, so IsNeedSplit is true, while 24 gives 0. A null PACK_QTY becomes 0, and a
            // decimal remainder by zero throws DivideByZeroException.
            return allocatedQty % skuPackService.GetPackByUom(uomId).PACK_QTY.GetValueOrDefault();
        }
    }
}
