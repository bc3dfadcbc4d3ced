/*
 * Chooses putaway locations for the cached receipt's SKUs by filling location capacity rule by
 * rule. GetLocs groups the receipt details by SKU and turns each SKU's expected quantity into a
 * count of packs. CalcSkuLocs then walks the putaway rules in order and greedily fills the
 * suggested locations. Subclasses decide the pack size and the capacity column. Capacity used by
 * earlier SKUs is tracked in a map shared across the whole GetLocs call, so later SKUs see less
 * free room.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.SuggestLoc;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.LocAppointmentProcess.CalcModeProcess
{
    public abstract class CalcModeProcessBase
    {
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;
        protected CacheReceiptRelatedData cacheReceiptData;
        protected ISkuPackService skuPackService;

        private PutawaySuggestLocService suggestLocService;
        /// <summary>
        /// Quantity already assigned to each location during the current GetLocs call, in pack
        /// units; it is reset at the start of every call.
        /// </summary>
        private Dictionary<string, decimal> locSkuQtyMap;

        protected abstract decimal PackQty { get; }

        public CalcModeProcessBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.cacheReceiptData = unity.Resolve<CacheReceiptRelatedData>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
            this.suggestLocService = unity.Resolve<PutawaySuggestLocService>();
        }

        public List<string> GetLocs(List<putaway_rule_detail> ruleDetails)
        {
            List<string> locs = new List<string>();
            locSkuQtyMap = new Dictionary<string, decimal>();
            suggestLocService.SetOptions(new SuggestLocOptions { SuggestLocQty = 100 });
            foreach (var group in cacheReceiptData.GetDetails().GroupBy(x => x.SKU_ID))
            {
                receipt_detail d = group.First();
                // Init must run before PackQty is read, because subclasses take the pack size from
                // the pack that is initialised here.
                skuPackService.Init(d.PACK_ID);
                CheckPackQtyMoreZero();
                // Converts the SKU's expected quantity to whole packs, rounding up; for example,
                // 25 expected with a PackQty of 10 gives Ceiling(2.5) = 3.
                decimal skuQty = Math.Ceiling(group.Sum(x => x.EXPECTED_QTY).Value / PackQty);

                SuggestLocRequestDTO request = new SuggestLocRequestDTO
                {
                    OwnerId = d.OWNER_ID,
                    SkuId = d.SKU_ID,
                    ReceiptId = cacheReceiptData.OrderId
                };
                locs.AddRange(CalcSkuLocs(skuQty, request, ruleDetails));
            }
            // The same location can be picked for several SKUs or under several rules, so
            // duplicates are removed.
            return locs.Distinct().ToList();
        }

        private List<string> CalcSkuLocs(decimal skuQty, SuggestLocRequestDTO request, List<putaway_rule_detail> ruleDetails)
        {
            List<string> locs = new List<string>();

            foreach (var rule in ruleDetails)
            {
                // Rules are tried in list order, and later rules are reached only if the earlier
                // ones leave quantity unplaced.
                suggestLocService.SetRule(rule);
                var suggestLocIds = suggestLocService.CalcSuggestLocIds(request);
                if (suggestLocIds.Any())
                {
                    Dictionary<string, decimal> locMaxQtys = GetLocMaxQtys(suggestLocIds);
                    foreach (var kv in locMaxQtys)
                    {
                        // Free room is capacity minus what earlier allocations in this call
                        // already used; for example, capacity 5 with 3 used leaves 2, so a SKU
                        // needing 3 takes 2 here and carries 1 forward.
                        decimal locQty = kv.Value - locSkuQtyMap.GetValueOrDefault(kv.Key);
                        if (locQty <= 0)
                            continue;
                        decimal inventoryQty = Math.Min(skuQty, locQty);

                        skuQty -= inventoryQty;
                        locs.Add(kv.Key);

                        if (locSkuQtyMap.ContainsKey(kv.Key))
                        {
                            locSkuQtyMap[kv.Key] += inventoryQty;
                        }
                        else
                        {
                            locSkuQtyMap.Add(kv.Key, inventoryQty);
                        }

                        if (skuQty <= 0)
                            break;
                    }
                    if (skuQty <= 0)
                        break;
                }
            }
            // If every rule has been tried and quantity is still left, the whole call fails and no
            // location list is returned.
            if (skuQty > 0)
                throw new BusinessException(("货品" + request.SkuId + "可用空货位不足").R());
            return locs;
        }

        /// <summary>
        /// Returns the capacity of each suggested location, keyed by location code and in the same
        /// unit as PackQty; locations missing from the result receive nothing.
        /// </summary>
        protected abstract Dictionary<string, decimal> GetLocMaxQtys(List<string> locs);

        private void CheckPackQtyMoreZero()
        {
            if (PackQty <= 0)
                throw new BusinessException("包装维护有误,包装数量必须大于0".R());
        }
    }
}
