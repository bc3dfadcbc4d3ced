/*
 * Rejects a receipt when a pallet's weight would reach the load limit set for its pallet type.
 * Check groups the incoming lines by pallet ID, then loads the pallet records and the load
 * settings for their types from the repository. It stops quietly when there is no rule, no pallet
 * lines, no pallet records or no load settings. For each pallet, it adds the received quantities
 * to the positive stock already on that pallet outside the excluded locations. It turns each SKU's
 * quantity into weight through the SKU's gross weight and throws a BusinessException naming the
 * first pallet whose total reaches the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.DotNetCommon.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using ReceivingStrategyEnum = SCM.WMS7.DTO.Enum.ReceivingStrategy;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyPalletLoadLimitVal : ReceivingStrategyValidation
    {
        public ReceivingStrategyPalletLoadLimitVal(IWmsWorkContext unity) : base(unity)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }

        private CrudRepositoryBase _repo;

        public override ReceivingStrategyEnum Strategy
        {
            get
            {
                return ReceivingStrategyEnum.PalletLoadLimitVal;
            }
        }

        public override void Check()
        {
            if (Rule == null) return;

            // Lines whose pallet ID is blank after GetRealString have no pallet, so they are left
            // out of the weight check.
            var lpns = Data.Where(w => !string.IsNullOrWhiteSpace(CommonMethod.GetRealString(w.LPN_ID))).ToList();
            if (lpns == null || !lpns.Any()) return;

            var lpnGrps = lpns.GroupBy(p => p.LPN_ID).ToDictionary(k => k.Key, v => v.ToList());
            var lpnIds = lpnGrps.Keys.ToList();

            var lpnsTemp = _repo.GetByQuery<lpn>(p => lpnIds.Contains(p.LPN_ID));
            if (lpnsTemp == null || !lpnsTemp.Any()) return;

            var lpnTypeIds = lpnsTemp.Select(p => p.LPN_TYPE_SC).Distinct().RemoveNull().ToList();
            var lpnLocUseds = _repo.GetByQuery<lpn_loc_used>(p => lpnTypeIds.Contains(p.LPN_TYPE_SC));
            if (lpnLocUseds == null || !lpnLocUseds.Any()) return;

            // Excluded locations are built only from the first line's owner, and that one list is
            // used for every pallet in this batch.
            BuildExcludeLocs(lpns.First().OWNER_ID);
            var inventories = _repo.GetByQuery<vinventory>(p => lpnGrps.Keys.Contains(p.LPN_ID) && !excludeLocs.Contains(p.LOC) && p.INV_QTY > 0);
            foreach (var lpnGrp in lpnGrps)
            {
                var lpn = lpnsTemp.FirstOrDefault(p => p.LPN_ID == lpnGrp.Key);
                // A pallet with no stored record or no pallet type has no limit to check against,
                // so it is skipped.
                if (lpn == null || string.IsNullOrWhiteSpace(lpn.LPN_TYPE_SC)) continue;

                var lpnLocUsed = lpnLocUseds.FirstOrDefault(p => p.LPN_TYPE_SC == lpn.LPN_TYPE_SC);
                if (lpnLocUsed == null) continue;
                // A missing, zero or negative limit means the pallet type has no weight
                // restriction.
                if (lpnLocUsed.PALLET_LOAD_LIMIT_VAL == null || lpnLocUsed.PALLET_LOAD_LIMIT_VAL <= 0) continue;

                decimal decUom;
                // The limit is scaled by its unit factor. If the unit text does not parse,
                // a factor of one is used, so the limit stays as configured.
                var limitVal = CommonMethod.GetDecMultiply(lpnLocUsed.PALLET_LOAD_LIMIT_VAL, decimal.TryParse(lpnLocUsed.PALLET_LOAD_LIMIT_VAL_UOM, out decUom) ? decUom : 1);
                // The key uses the SKU owner when it is set and the line owner otherwise. The
                // inventory grouping below uses the same key, so received and stocked quantities
                // of one SKU are added together.
                var skuQtys = lpnGrp.Value.GroupBy(p => new { OWNER_ID = string.IsNullOrWhiteSpace(p.SKU_OWNER_ID) ? p.OWNER_ID : p.SKU_OWNER_ID, p.SKU_ID })
                    .ToDictionary(k => k.Key, v => v.Sum(s => s.RECEIVED_QTY));

                var invs = inventories.Where(p => p.LPN_ID == lpn.LPN_ID);
                // Stock already on the pallet counts toward the load. For example, receiving 5
                // units of a SKU that already has 3 on the pallet gives 8.
                if (invs != null && invs.Any())
                {
                    foreach (var item in invs.GroupBy(p => new { OWNER_ID = string.IsNullOrWhiteSpace(p.SKU_OWNER_ID) ? p.OWNER_ID : p.SKU_OWNER_ID, p.SKU_ID }).ToDictionary(k => k.Key, v => v.Sum(s => s.INV_QTY)))
                    {
                        if (!skuQtys.ContainsKey(item.Key))
                            skuQtys.Add(item.Key, item.Value);
                        else
                            skuQtys[item.Key] = skuQtys[item.Key] + item.Value;
                    }
                }

                var ownerIds = skuQtys.Keys.Select(p => p.OWNER_ID).Distinct().ToList();
                var skuIds = skuQtys.Keys.Select(p => p.SKU_ID).Distinct().ToList();
                // SKUs are fetched by owner and ID lists separately, so the exact pair is matched
                // again in the loop below.
                var skus = _repo.GetByQuery<sku>(p => ownerIds.Contains(p.OWNER_ID) && skuIds.Contains(p.SKU_ID));

                var total = (decimal)0;
                foreach (var item in skuQtys)
                {
                    var sku = skus.FirstOrDefault(p => p.OWNER_ID == item.Key.OWNER_ID && p.SKU_ID == item.Key.SKU_ID);
                    if (sku == null) continue;

                    // SKUs with no positive gross weight add nothing to the total.
                    if (sku.GROSS_WGT > 0)
                        total += item.Value.GetValueOrDefault() * sku.GROSS_WGT.GetValueOrDefault() * (decimal.TryParse(sku.GROSS_WGT_UOM, out decUom) ? decUom : decUom);
                }

                // The test uses >=, so a pallet whose weight exactly equals the limit is already
                // rejected.
                if (total >= limitVal)
                    throw new BusinessException(C.R("托盘号:" + lpnGrp.Key + "超重,请检查!"));
            }
        }
    }
}
