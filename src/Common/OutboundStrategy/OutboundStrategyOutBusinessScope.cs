/*
 * Shipping strategy that requires every business scope listed on the SKU alias to appear in the
 * owner's scope list and also in the customer's scope list. All three are comma-separated text
 * fields. A SKU with no scope text is never blocked, while an owner or customer with no scope list
 * blocks any SKU that has one.
 */
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;

namespace SCM.WMS7.Service.Common.OutboundStrategy
{
    /// <summary>
    /// 出库策略:经营范围不一致禁止出库
    /// </summary>
    public class OutboundStrategyOutBusinessScope : OutboundStrategyValidation
    {
        public OutboundStrategyOutBusinessScope(IWmsWorkContext unity, validation_ot_rule_detail rule, shipping_order_detail detail, List<shipping_pick_detail> picks) : base(unity, rule, detail, picks)
        {
            this._ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        private CacheOwnerInfo _ownerInfo;

        public override SCM.WMS7.DTO.Enum.OutboundStrategy Strategy => SCM.WMS7.DTO.Enum.OutboundStrategy.OutboundStrategyOutBusinessScope;

        public override void Check()
        {
            var skuAlias = _ownerInfo.GetSkuAlias(Sku.OWNER_ID, Sku.SKU_ID);
            // No scope on the SKU means there is nothing to enforce.
            if (string.IsNullOrEmpty(skuAlias.CUSTOMER_ALIAS1))
            {
                return;
            }

            var peltatiaBusinessScopes = skuAlias.CUSTOMER_ALIAS1.Split(",");
            var ownerBusinessScopes = _ownerInfo.GetOwner(Sku.OWNER_ID)?.OWNER_UDF20?.Split(",");
            // Fails when the owner has no list, or when any SKU scope is missing from it. For
            // example, SKU "A,B" against owner "A,C" throws because B is missing. Items are
            // compared exactly as split, without trimming spaces.
            if (ownerBusinessScopes==null || !ownerBusinessScopes.Any()||peltatiaBusinessScopes.Where(n=>!ownerBusinessScopes.Contains(n)).Any())
            {
                throw new BusinessException($"货品{skuAlias.SKU_ID}不在货主{Sku.OWNER_ID}的经营范围禁止出库！");
            }

            // The owner check runs first, so an owner failure is reported before the customer is
            // looked up.
            var customerBusinessScopes = _repo.GetByID<customer>(Parter?.CUSTOMER_ID)?.CUSTOMER_UDF19?.Split(",");
            //未定义客户经营范围:
            if (customerBusinessScopes==null || !customerBusinessScopes.Any()||peltatiaBusinessScopes.Where(n=>!customerBusinessScopes.Contains(n)).Any())
            {
                throw new BusinessException($"货品{skuAlias.SKU_ID}不在客户{Parter?.CUSTOMER_ID}的经营范围禁止出库！");
            }
        }
    }
}
