/*
 * Base for checks that reject an order whose processed SKUs include inactive ones. Prepare stores
 * the owner id from the subclass. Intercept takes the order's SKU ids from the subclass and passes
 * them through SkuIdList; when ids remain, it checks them against the owner's SKU data.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.OrderInterception.Sku
{
    public abstract class OrderSkuInterception : OrderInterceptionBase
    {
        private CacheOwnerInfo ownerInfo;
        private string ownerId;
        private List<string> skuIds;

        public OrderSkuInterception(CacheOwnerInfo ownerInfo)
        {
            this.ownerInfo = ownerInfo;
            this.SkuIdList = new SkuIdCollection();
        }

        protected abstract string GetOrderOwnerId();

        protected abstract List<string> GetOrderProcessSkuIds();

        public override void Intercept(string orderId)
        {
            this.SetOrderId(orderId);
            List<string> a = this.GetOrderProcessSkuIds();
            // Only the ids that AddSkuIds returns are checked; an empty result skips the check.
            skuIds = this.SkuIdList.AddSkuIds(this.ownerId, a);
            if (skuIds.Count == 0)
            {
                return;
            }
            this.CheckSkuStatus(this.ownerId, skuIds);
        }

        protected override void Prepare()
        {
            this.ownerId = this.GetOrderOwnerId();
        }

        private void CheckSkuStatus(string ownerId, List<string> skuIds)
        {
            // Any SKU whose IS_ACTIVE is not exactly "Y" counts as inactive.
            string[] a = (from n in ownerInfo.GetSkus(ownerId, skuIds.ToArray()).Where<sku>(delegate (sku n)
            {
                return n.IS_ACTIVE != "Y";
            })
                          select n.SKU_ID).ToArray();
            if (a.Length != 0)
            {
                // A single exception lists all inactive SKU ids joined with commas, prefixed by
                // the module name and the order id.
                throw new BusinessException(C.R(this.Module.GetDescription()) + "[" + this.OrderId + "]," + string.Format(C.R("SkuNotEnableStateNoAllowOperator"), a.Plain(null, ",")));
            }
        }

        public SkuIdCollection SkuIdList { get; private set; }
    }
}
