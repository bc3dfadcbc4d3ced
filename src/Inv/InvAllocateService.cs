/*
 * Selects stock for allocating one SKU, which must first be set with SetSku because GetAllInvs and
 * GetAllocateRuleId both read it. GetAllInvs is an iterator, so none of its queries run until the
 * caller enumerates it. It groups the SKU's available inventory by LPN, merges the cached LPN ids
 * with the kept LPN keys, and passes that list to one inventory query per allocate rule detail.
 * CheckAllocateRule rejects a missing or inactive rule, and GetAllocateRuleId falls back to the
 * owner's rule.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Panda.DynamicWebApi.Attributes;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存分配服务类
    /// </summary>
    public class InvAllocateService
    {
        IWmsWorkContext unity;
        OutboundCommonMethod outboundCommonMethod;
        CacheOwnerInfo ownerInfo;
        CrudRepositoryBase repo;
        /// <summary>
        /// Holds the SKU set by SetSku; until then it is null.
        /// </summary>
        sku sku;

        public InvAllocateService(IWmsWorkContext unity, OutboundCommonMethod outboundCommonMethod, CacheOwnerInfo ownerInfo, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.outboundCommonMethod = outboundCommonMethod;
            this.ownerInfo = ownerInfo;
            this.repo = repo;
        }
        public void SetSku(sku sku)
        {
            this.sku = sku;
        }

        public void SetOrderInfo(shipping_order order, shipping_order_detail detail)
        {

        }

        //获取货位库存记录，并且过滤掉冻结库存
        public IEnumerable<List<vinventory>> GetAllInvs()
        {
            // A whole LPN group is dropped if any of its records has AVAILABLE_QTY different from
            // INV_QTY; for example, records (5 of 5) and (3 of 4) on one LPN drop both. Groups
            // with a null or empty LPN are dropped as well.
            var allInvs = outboundCommonMethod.GetAvabInventorys(sku).GroupBy(n => n.LPN_ID)
               .Where(n =>
               {
                   return (!string.IsNullOrEmpty(n.Key.GetRealString()) && !n.Any(m => m.AVAILABLE_QTY != m.INV_QTY));
               })
               .ToList();
            (bool IsSuccess, string ErrorMsg, string[] lpnIds) = this.outboundCommonMethod.GetCacheLpnIds(this.GetType(), 10000);
            var otherSkuLpnIds = lpnIds.ToList();
            // This combined list becomes allowLpnIds for every query below.
            otherSkuLpnIds.AddRange(allInvs.Select(n => n.Key).ToArray());
            var aa = allInvs.Where(n => !otherSkuLpnIds.Contains(n.Key)).Select(n => n.ToList()).ToList();
            Dictionary<allocate_rule_detail, string> allocateDic = new();
            foreach (var i in allocateDic)
            {
                // Each rule detail supplies its own ALLOCATE_CONDITION, so each yielded list
                // reflects one rule line.
                yield return outboundCommonMethod.GetAvabInventory(sku, allowLpnIds: otherSkuLpnIds.ToArray(), allocateCondition: i.Key.ALLOCATE_CONDITION,
               allocateRuleDetail: i.Key);
            }
        }
        /// <summary>
        /// 分配规则检查
        /// </summary>
        /// <param name="allocateRule"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckAllocateRule(allocate_rule allocateRule)
        {
            if (allocateRule == null)
            {
                throw new BusinessException(C.R("InvAllocateService_00003"));
            }
            // Only an exact "Y" passes; null or "y" throws.
            if (allocateRule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(C.R("InvAllocateService_00004"));
            }
        }
        /// <summary>
        /// 获取分配规则ID
        /// </summary>
        /// <param name="skuRule"></param>
        /// <returns></returns>
        private string GetAllocateRuleId(sku_rule skuRule)
        {
            var allocateRuleId = skuRule.ALLOCATE_RULE_ID;
            if (string.IsNullOrEmpty(allocateRuleId))
                allocateRuleId = ownerInfo.GetOwner(sku.OWNER_ID, false)?.ALLOCATE_RULE_ID;
            return allocateRuleId;
        }
    }
}
