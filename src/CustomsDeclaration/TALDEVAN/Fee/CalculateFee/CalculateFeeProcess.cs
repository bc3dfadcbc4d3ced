/*
 * Base for fee calculators: CalculateFee multiplies the price by the quantity, after
 * ConvertSkuWeight has turned that quantity into a weight. Subclasses supply ConvertUom, and
 * SetSku must be called first because the weight step reads _sku.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee.CalculateFee
{
    /// <summary>
    /// 计算费用
    /// </summary>
    public abstract class CalculateFeeProcess : ICalculateFeeProcess
    {
        protected sku _sku;
        protected string _uomId;

        protected abstract decimal ConvertUom(decimal qty);

        public CalculateFeeProcess()
        {

        }

        public decimal CalculateFee(decimal qty, decimal price)
        {
            var skuWeight = ConvertSkuWeight(qty);

            return skuWeight * price;
        }

        protected virtual decimal ConvertSkuWeight(decimal qty)
        {
            if (string.IsNullOrEmpty(_sku.SKU_CLASS_ID))
            {
                return ConvertUom(qty);
            }
            else
            {
                // For a classed sku, the converted quantity is divided by net weight: 50 over a
                // net weight of 2.5 gives 20, so a price of 3 yields 60. A net weight not above 0
                // is logged and gives 0, so the fee is 0.
                if (_sku.NET_WGT.GetDecValue() > 0)
                {
                    return ConvertUom(qty) / _sku.NET_WGT.Value;
                }
                else
                {
                    LogEx.LogError(C.R($"货品[{_sku.SKU_ID}]净重维护有误"));
                    return 0;
                }
            }
        }

        public void SetSku(sku sku)
        {
            _sku = sku;
        }

        public void SetUomId(string uomId)
        {
            _uomId = uomId;
        }

    }
}
