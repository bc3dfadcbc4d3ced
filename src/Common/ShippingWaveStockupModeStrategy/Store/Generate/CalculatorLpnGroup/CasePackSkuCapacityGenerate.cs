/*
 * Turns a SKU's case-level pack data into a capacity record. The injected pack service is loaded
 * for the pack ID and its case pack is checked. That case's volume and tare then become the
 * capacity's volume and weight.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    // 根据箱体积获取sku的容量
    public class CasePackSkuCapacityGenerate : ISkuCapacityGenerate
    {
        private ISkuPackService skuPackService;

        public CasePackSkuCapacityGenerate(ISkuPackService skuPackService)
        {
            this.skuPackService = skuPackService;
        }

        /// <summary>
        /// 生成容量
        /// </summary>
        /// <param name="sku"></param>
        /// <param name="packId"></param>
        /// <returns></returns>
        public CalculatorLpnGroupAbstrator.CapacityInfo Generate(sku sku, string packId)
        {
            #region 参数验证

            // Init must run first, because CasePack is read from the service's state and so
            // reflects only the pack ID loaded here.
            this.skuPackService.Init(packId);
            if (skuPackService.CasePack == null)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000007"), C.R("SKU_ID"), sku.SKU_ID, C.R("PACK_ID"), packId));
            }
            // GetValueOrDefault maps a missing value to 0, so a null, zero or negative volume or
            // tare fails here. That guarantees the .Value reads below succeed.
            if (skuPackService.CasePack.VOLUME.GetValueOrDefault() <= 0 || skuPackService.CasePack.TARE.GetValueOrDefault() <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]箱层级{4},{5}都必须维护"), C.R("SKU_ID"), sku.SKU_ID, C.R("PACK_ID"), packId, C.R("VOLUME"), C.R("TARE")));
            }
            #endregion


            return new CalculatorLpnGroupAbstrator.CapacityInfo { Volume = skuPackService.CasePack.VOLUME.Value, Weight = skuPackService.CasePack.TARE.Value };
        }
    }
}
