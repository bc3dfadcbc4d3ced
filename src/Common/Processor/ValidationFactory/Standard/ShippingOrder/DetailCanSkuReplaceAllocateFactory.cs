/*
 * Validator factory for replacement allocation that adds nothing to its base: Build is inherited
 * unchanged, so it checks the same four order and line conditions.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder;

namespace SCM.WMS7.Service.Common.Processor.ValidationFactory.Standard.ShippingOrder
{
    /// <summary>
    /// 出货单详情明细行可自动替换分配标准验证器工厂
    /// </summary>
    public class DetailCanSkuReplaceAllocateFactory : DetailCanAllocateFactory
    {
        private IWmsWorkContext unity;
        public DetailCanSkuReplaceAllocateFactory(IWmsWorkContext unity)
            : base(unity)
        {
            this.unity = unity;
        }

    }
}
