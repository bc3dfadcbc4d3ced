/*
 * Finds candidate inventory rows for the one SKU stored by SetSku. GetInvs filters the inventory
 * view by optional location keys and lot attributes, while GetAllInvs runs the SQL statements that
 * the SKU's allocation rule produces. ToLpnInvs regroups rows into whole pallets. SetSku must be
 * called first: all three methods read the stored sku, and only GetAllInvs checks it for null.
 * GetAllInvs takes the rule from the SKU rule or else from the owner, validates it, then yields
 * one list per generated statement.
 */
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Quantum.Applications.Persistence;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.DynamicSearch;
using Quantum.Infrastructure.Extensions;
using SCM.WMS7.Contract.Service;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    public class InvAllocateService
    {
        IWmsWorkContext unity;

        OutboundCommonMethod outboundCommonMethod;

        CacheOwnerInfo ownerInfo;

        CrudRepositoryBase repo;

        /// <summary>
        /// Set by SetSku and null until then; it scopes every query to its OWNER_ID and SKU_ID.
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

        /// <summary>
        /// Starts from this SKU's rows with INV_QTY above zero and narrows them by each key field
        /// that is non-empty; a null or empty field adds no filter. AsNoTracking keeps the returned
        /// rows out of change tracking.
        /// </summary>
        public List<vinventory> GetInvs(InvKey invKey, LotAttributeDTO lotAttribute= null)
        {
            if (invKey == null)
            {
                throw new ArgumentNullException(nameof(invKey));
            }

            var inventorys = repo.GetQueryableByQuery<vinventory>(n => n.OWNER_ID == sku.OWNER_ID && n.SKU_ID == sku.SKU_ID && n.INV_QTY > 0).AsNoTracking();

            if (!string.IsNullOrEmpty(invKey.LPN_ID))
            {
                inventorys = inventorys.Where(n => n.LPN_ID == invKey.LPN_ID);
            }
            if (!string.IsNullOrEmpty(invKey.CASE_ID))
            {
                inventorys = inventorys.Where(n => n.CASE_ID == invKey.CASE_ID);
            }
            if (!string.IsNullOrEmpty(invKey.LOC))
            {
                inventorys = inventorys.Where(n => n.LOC == invKey.LOC);
            }
            if (!string.IsNullOrEmpty(invKey.LOT))
            {
                inventorys = inventorys.Where(n => n.LOT == invKey.LOT);
            }
            if (lotAttribute != null)
            {
                // The lot attributes become a dynamic query model that is applied on top of the
                // key filters, so both sets of conditions must match.
                QueryModel queryModel = CommonMethod.BuildConditionItems(lotAttribute);

                inventorys = inventorys.Where(queryModel);

            }

            return inventorys.ToList();
        }

        /// <summary>
        /// This is an iterator, so the sku check, rule lookup and validation run only when
        /// enumeration starts, not when the method is called. Each statement's query runs as its
        /// element is requested.
        /// </summary>
        public IEnumerable<List<vinventory>> GetAllInvs()
        {
            if (sku == null)
            {
                throw new BusinessException(C.R("InvAllocateService_00001").FormatStr(C.R("SKU_ID")));
            }

            var skuRule = ownerInfo.GetSkuRule(sku.OWNER_ID, sku.SKU_ID);

            string allocateRuleId = GetAllocateRuleId(skuRule);

            if (string.IsNullOrEmpty(allocateRuleId))
            {
                throw new BusinessException(C.R("InvAllocateService_00002"));
            }

            var allocateRule = repo.GetByID<allocate_rule>(allocateRuleId);

            CheckAllocateRule(allocateRule);

            // Each entry's Value holds a SQL statement generated from the allocation rule's
            // details.
            var detailSqls = this.outboundCommonMethod.AllocateDetailMethod(allocateRuleId, sku, 0, unity, unity.Resolve<UnitOfWork<scmwmsContext>>(), UserContext.GetLoginUser().UserID);

            foreach (var detailSql in detailSqls)
            {
                // The replacement swaps the available-quantity expression (INV_QTY minus
                // allocated, picked, putaway, takeup and hold) for plain INV_QTY. Rows whose stock
                // is already reserved are then still returned. It has an effect only when the
                // generated text matches this string exactly.
                var inventory =  repo.SqlQuery<vinventory>(detailSql.Value
                    .Replace("AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY)",
                    "AND INV_LOT_LOC_LPN_CASE.INV_QTY"));

                yield return inventory;

            }
        }

        /// <summary>
        /// Rejects a rule that was not found or whose IS_ACTIVE is anything other than "Y".
        /// </summary>
        private void CheckAllocateRule(allocate_rule allocateRule)
        {
            if (allocateRule == null)
            {
                throw new BusinessException(C.R("InvAllocateService_00003"));
            }
            if (allocateRule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(C.R("InvAllocateService_00004"));
            }
        }

        private string GetAllocateRuleId(sku_rule skuRule)
        {
            // The SKU-level rule takes precedence. When it is empty, the owner's rule is used, and
            // a missing owner yields null, which GetAllInvs rejects.
            var allocateRuleId = skuRule.ALLOCATE_RULE_ID;

            if (string.IsNullOrEmpty(allocateRuleId))
            {
                allocateRuleId = ownerInfo.GetOwner(sku.OWNER_ID, false)?.ALLOCATE_RULE_ID;
            }
            return allocateRuleId;
        }

        public List<List<vinventory>> ToLpnInvs(List<vinventory> invs, int? lpnCount = null)
        {
            // Groups rows by LPN and drops rows with an empty LPN, as well as any pallet with a
            // row whose AVAILABLE_QTY differs from INV_QTY. For example, LPN A with rows 5/5 and
            // 3/3 is kept, but LPN B with a row of 2 available out of 4 is dropped.
            var skus = invs.GroupBy(n => n.LPN_ID)
                .Where(n => !string.IsNullOrEmpty(n.Key.GetRealString()) && !n.Any(m => m.AVAILABLE_QTY != m.INV_QTY)).ToArray();

            var lpnIds = skus.Select(n => n.Key).ToArray();

            if (lpnIds.Length == 0)
            {
                return new List<List<vinventory>>();
            }

            // Removes pallets that also hold positive stock of a different owner or SKU, so that
            // every returned group is a single-SKU pallet.
            var otherSkuLpnIds = repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => lpnIds.Contains(n.LPN_ID) && n.INV_QTY > 0 && (n.OWNER_ID != this.sku.OWNER_ID || n.SKU_ID != this.sku.SKU_ID))
                .Select(n => n.LPN_ID).Distinct().ToList();

            if (otherSkuLpnIds.Count > 0)
            {
                skus = skus.Where(n => !otherSkuLpnIds.Contains(n.Key)).ToArray();
            }

            var result = skus.Select(n => n.ToList());

            // A null, zero or negative count means no limit; otherwise the first groups in
            // grouping order are kept.
            if (lpnCount != null && lpnCount > 0)
            {
                result = result.Take(lpnCount.Value);
            }
            return result.ToList();
        }
    }
}
