/*
 * Rejects receiving when a SKU's business scopes are not all covered by both the owner's scopes
 * and the receipt vendor's scopes. Scopes are comma-separated codes read from cached SKU alias and
 * owner data, and from the vendor table. The receipt is registered with the related-data cache
 * before its partner is read. The owner is checked before the vendor, and the first failure throws
 * a BusinessException.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyInBusinessScope : ReceivingStrategyValidation
    {
        public ReceivingStrategyInBusinessScope(IWmsWorkContext unity) : base(unity)
        {
            // Both caches are resolved once here and reused on every Check call.
            this._ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this._relatedInfo = unity.Resolve<CacheReceiptRelatedData>();
        }

        private CacheOwnerInfo _ownerInfo;
        private CacheReceiptRelatedData _relatedInfo;

        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase context => repository;
        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.BusinessScopeValidation;
        public override void Check()
        {
            if (Data is null || Data.Count == 0)
            {
                return;
            }
            var skuAlias = _ownerInfo.GetSkuAlias(Sku.OWNER_ID, Sku.SKU_ID);
            // A SKU with no scope codes is not restricted, so the check passes.
            if (string.IsNullOrEmpty(skuAlias.CUSTOMER_ALIAS1))
            {
                return;
            }
            // Split does no trimming, so codes must match exactly; for example "A, B" yields " B",
            // which does not equal "B".
            var skuBusinessScopes = skuAlias.CUSTOMER_ALIAS1.Split(",");
            // Register must run before GetPartner so that the partner belongs to this receipt.
            _relatedInfo.Register(Data.First().RECEIPT_ID);
            var ownerBusinessScopes = _ownerInfo.GetOwner(Sku.OWNER_ID, false)?.OWNER_UDF20?.Split(",");
            // For example, SKU scopes "A,B" and owner scopes "A,C" leave B uncovered, so it
            // throws; a missing owner or empty OWNER_UDF20 also throws.
            if (ownerBusinessScopes is null || !ownerBusinessScopes.Any() || skuBusinessScopes.Where(n => !ownerBusinessScopes.Contains(n)).Any())
            {
                throw new BusinessException($"货品{skuAlias.SKU_ID}不在货主{Sku.OWNER_ID}的经营范围禁止收货！");
            }
            var partner = _relatedInfo.GetPartner();
            // A missing partner, vendor or VENDOR_UDF1 makes the list null, which counts as a
            // failure.
            var vendorBusinessScopes = context.GetByID<vendor>(partner?.VENDOR_ID)?.VENDOR_UDF1?.Split(",");
            if (vendorBusinessScopes is null || !vendorBusinessScopes.Any() || skuBusinessScopes.Where(n => !vendorBusinessScopes.Contains(n)).Any())
            {
                throw new BusinessException($"货品{skuAlias.SKU_ID}不在供应商{partner?.VENDOR_ID}的经营范围禁止收货！");
            }
        }
    }
}
