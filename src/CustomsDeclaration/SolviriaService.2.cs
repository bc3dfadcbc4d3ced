/*
 * Resolves the lot and quantities for a pick task line and, where it can, the location to pick
 * from. GetPickLotInfo loads the task's pick details and finds their open preallocations,
 * optionally narrowed by lot attributes. It combines each preallocation with its pick detail into
 * stockup rows, then checks inventory for the first row to choose a pick location, moving to the
 * next location when one is passed in. It writes that location into the caller's PickInfo and
 * returns stocked, picked and still-unpicked totals. GetInvInfo separately sums available
 * inventory for the SKU, optionally at PickInfo.PICK_LOC.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.core.Supprot;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.RuleSetting.SkuAlloRule;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService:AppServiceBase
    {
        /// <summary>
        /// Throws BusinessException when no pick detail matches or no open preallocation is found.
        /// lot narrows preallocations by lot attributes, and nextLoc asks for the location after it
        /// in the candidate list instead of the first one.
        /// </summary>
        private PickLotInfo GetPickLotInfo(PickInfo pickInfo, LotAttributeEditDTO lot = null, string nextLoc = null)
        {
            // Matching is by task and SKU; customer is added only when PickInfo carries one, so an
            // empty CUSTOMER_ID matches every customer on the task.
            var pickQuery = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == pickInfo.TASK_ID && n.SKU_ID == pickInfo.SKU_ID);
            if (!string.IsNullOrEmpty(pickInfo.CUSTOMER_ID))
            {
                pickQuery = pickQuery.Where(n => n.CUSTOMER_ID == pickInfo.CUSTOMER_ID);
            }
            var pickDetails = pickQuery.ToList();

            if (!pickDetails.Any())
            {
                throw new BusinessException("未匹配到符合条件的拣货任务");
            }
            var orderWaves = pickDetails.GroupBy(n => n.SHIPPING_ORDER_ID);
            QueryModel queryModel = new QueryModel();
            foreach (var item in orderWaves)
            {
                // Each order contributes its distinct non-blank preallocation ids; an order whose
                // pick details have none adds no condition, so its preallocations are not loaded.
                string[] pres = item.Where(n => !string.IsNullOrWhiteSpace(n.PREALLOCATE_ID)).Select(n => n.PREALLOCATE_ID).Distinct().ToArray();
                if (pres.Length > 0)
                {
                    // Both conditions for an order share one OrGroup tag built from the order id,
                    // keeping the order id paired with its own preallocation ids.
                    queryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Value = item.Key, OrGroup = "Order," + item.Key });
                    queryModel.Items.Add(new ConditionItem { Field = "PREALLOCATE_ID", Method = QueryMethod.IncludeAny, Value = pres, OrGroup = "Order," + item.Key });
                }
            }
            if (lot != null)
            {
                // PRODUCE_DATE is kept in the generic conditions and redirected below because
                // preallocations keep the produce date as a yyyy-MM-dd string in SPDL_UDF2.
                var lotQueryModel = lot.BuildConditionItems(exclusionProperty: new string[0]);
                if (lotQueryModel.Items.Any())
                {
                    lotQueryModel.Items.Where(w => w.Field == "PRODUCE_DATE").ToList().ForEach(f =>
                    {
                        f.Field = "SPDL_UDF2";
                        f.Value = Convert.ToDateTime(f.Value).ToString("yyyy-MM-dd");
                    });
                    queryModel.Items.AddRange(lotQueryModel.Items);

                }
            }

            // Closed preallocations are dropped after the dynamic conditions are applied.
            var preallocateDetails = repo.GetQueryableByQuery<shipping_preallocate_detail>().Where(queryModel, "").Where(w => w.PREALLOCATED_STATUS_SC != CommonStatus.Closed).ToList();
            if (!preallocateDetails.Any())
            {
                throw new BusinessException("未查询到拣货任务对应的预分配信息!");
            }
            var stockupDetails = new List<shipping_stockup_detail>();
            foreach (var item in preallocateDetails)
            {
                var stockup = new shipping_stockup_detail();
                stockup.Extend(item);
                var pick = pickDetails.First(f => f.PREALLOCATE_ID == item.PREALLOCATE_ID);
                stockup.Extend(pick);
                // The lot and produce date come from the preallocation's SPDL_UDF3 and SPDL_UDF2
                // strings, and the stockup quantity is what the pick detail has already picked.
                stockup.LOT_ATTR03 = item.SPDL_UDF3;
                stockup.PRODUCE_DATE = Convert.ToDateTime(item.SPDL_UDF2);
                stockup.STOCKUP_QTY = pick.PICKED_QTY.Value;
                stockupDetails.Add(stockup);
            }
            var skuIds = stockupDetails.Select(s => s.SKU_ID).Distinct().ToList();
            var orderIds = orderWaves.Select(s => s.Key).ToList();

            //查询库存信息
            var cache = Unity.Resolve<CacheOwnerInfo>();
            var preSetting = Unity.Resolve<SettingProvider>();
            var process = Unity.Resolve<AreaInvDataProcessor>();

            // Rules are registered for the owner of the first pick detail only, covering every SKU
            // in the stockup rows, before the cache is handed to the inventory check below.
            cache.AddSkuRules(pickDetails.First().OWNER_ID, skuIds.ToArray());

            // These lookups block on .Result; preallocations and inventory cover every listed SKU,
            // not just this task, and inventory is limited to rows with available stock.
            var preallocate = repo.GetByQueryAsync<shipping_preallocate_detail>(n => skuIds.Contains(n.SKU_ID) && n.PREALLOCATED_STATUS_SC != CommonStatus.Closed, true).Result;
            var vinvs = repo.GetByQueryAsync<vinventory>(n => skuIds.Contains(n.SKU_ID) && n.AVAILABLE_QTY > 0, true).Result;
            var orderUdfs = repo.GetByQueryAsync<shipping_udf>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
            // Per SKU, only preallocations flagged "Y" in SPDL_UDF5 or carrying a lot in SPDL_UDF3
            // count as occupation, summed per lot and produce date, e.g. rows of 3 and 5 for the
            // same lot and date become one entry of 8; null quantities add nothing.
            Dictionary<string, List<PreallocatedOccupationDTO>> preallocatedDic = preallocate.GroupBy(g => g.SKU_ID).ToDictionary(k => k.Key, v => v.Where(w => w.SPDL_UDF5 == "Y" || !string.IsNullOrWhiteSpace(w.SPDL_UDF3)).GroupBy(g => new { g.SPDL_UDF3, g.SPDL_UDF2 })
                    .Select(s => new PreallocatedOccupationDTO
                    {
                        LOT_ATTR03 = s.Key.SPDL_UDF3,
                        PRODUCE_DATE = Convert.ToDateTime(s.Key.SPDL_UDF2),
                        QTY = s.Sum(b => b.PREALLOCATED_QTY).GetValueOrDefault()
                    }).ToList());
            var first = stockupDetails.First();
            // Only the first stockup row is checked: inventory must match it on every stock and
            // lot attribute, ordered by earliest produce date then location, and is passed with
            // that row's order UDF record, preallocation and occupation list.
            var inv = CheckReturnSkuInvData(vinvs.Where(o => o.SKU_ID == first.SKU_ID && o.OWNER_ID == first.OWNER_ID && o.SPECIES_ID == first.SPECIES_ID && o.QUALITY_CODE == first.QUALITY_CODE && o.LEVEL == first.LEVEL && o.BOM_ID == first.BOM_ID && o.FLAG == first.FLAG && o.LIC_PLATE == first.LIC_PLATE && o.LIC_NO == first.LIC_NO && o.STATUS == first.STATUS && o.CUSTOMS_STATUS == first.CUSTOMS_STATUS && o.UNIT_ID == first.UNIT_ID && o.LOT_ATTR1 == first.LOT_ATTR1 && o.LOT_ATTR2 == first.LOT_ATTR2 && o.LOT_ATTR3 == first.LOT_ATTR3 && o.LOT_ATTR4 == first.LOT_ATTR4 && o.LOT_ATTR5 == first.LOT_ATTR5 && o.LOT_ATTR6 == first.LOT_ATTR6 && o.LOT_ATTR7 == first.LOT_ATTR7 && o.LOT_ATTR8 == first.LOT_ATTR8 && o.LOT_ATTR9 == first.LOT_ATTR9 && o.LOT_ATTR10 == first.LOT_ATTR10 && o.LOT_ATTR11 == first.LOT_ATTR11 && o.LOT_ATTR12 == first.LOT_ATTR12).OrderBy(o => o.PRODUCE_DATE).ThenBy(o => o.LOC).ToList(), orderUdfs.First(q => q.SHIPPING_ORDER_ID == first.SHIPPING_ORDER_ID), preallocateDetails.First(p => p.PREALLOCATE_ID == first.PREALLOCATE_ID), cache, preSetting, process, preallocatedDic[first.SKU_ID]);
            if (inv != null && inv.Any())
            {
                var temp = inv.First();
                // With nextLoc the candidate locations are cycled: for A, B, C, passing B gives C
                // and passing C wraps to A; a location not in the list gives IndexOf -1, so the
                // first location is used.
                if (!string.IsNullOrWhiteSpace(nextLoc))
                {
                    var loces = inv.Select(n => n.LOC).Distinct().ToList();
                    var n = loces.IndexOf(nextLoc);
                    if (n == loces.Count - 1)
                    {
                        n = -1;
                    }
                    nextLoc = loces[n + 1];
                    temp = inv.First(u => u.LOC == nextLoc);
                }
                // The chosen location also goes into pickInfo.PICK_LOC, which GetInvInfo reads to
                // narrow its sum.
                first.PRODUCE_DATE = temp.PRODUCE_DATE;
                first.LOC = temp.LOC;
                pickInfo.PICK_LOC = temp.LOC;
            }

            // Only pick-list rows whose order status code is 30 or higher count toward picked
            // quantity.
            var pickedQuery = repo.GetByQueryAsync<v_shipping_pick_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && q.ORDER_STATUS_SC >= 30).Result;
            var stockupQty = stockupDetails.Sum(n => n.STOCKUP_QTY);
            var groupFields = new List<string> { nameof(shipping_stockup_detail.SHIPPING_ORDER_ID), nameof(shipping_stockup_detail.OWNER_ID), nameof(shipping_stockup_detail.SKU_ID) };
            // Keys join order, owner and SKU with underscores, e.g. "SO1_O1_S1"; picked quantity
            // adds PICKED_QTY and SHIPPED_QTY of every pick-list row whose key matches.
            var keys = stockupDetails.Select(stockup => $"{stockup.SHIPPING_ORDER_ID}_{stockup.OWNER_ID}_{stockup.SKU_ID}").ToList();
            var pickedQty = pickedQuery.Where(w => keys.Contains($"{w.SHIPPING_ORDER_ID}_{w.OWNER_ID}_{w.SKU_ID}")).Sum(s => s.PICKED_QTY + s.SHIPPED_QTY);
            var lotInfo = AutoMapperTool.Map<shipping_stockup_detail, LotAttributeEditDTO>(stockupDetails.First());
            // An empty SKU_PROPERTY is returned as null.
            lotInfo.SKU_PROPERTY = string.IsNullOrEmpty(lotInfo.SKU_PROPERTY) ? null : lotInfo.SKU_PROPERTY;
            // UnPickQty is the difference, e.g. stockup 10 and picked 4 give 6.
            return new PickLotInfo { Lot = lotInfo, StockupQty = stockupQty, PickedQty = pickedQty, UnPickQty = stockupQty - pickedQty };
        }
        /// <summary>
        /// Returns an anonymous object whose single member, invQty, is the summed AVAILABLE_QTY.
        /// </summary>
        private object GetInvInfo(PickInfo pickInfo)
        {
            var invs = repo.GetQueryableByQuery<vinventory>(n => n.SKU_ID == pickInfo.SKU_ID);
            if (!string.IsNullOrWhiteSpace(pickInfo.PICK_LOC))
            {
                invs = invs.Where(n => n.LOC == pickInfo.PICK_LOC);
            }
            var invQty = invs.Sum(s => s.AVAILABLE_QTY);
            return new { invQty };
        }
    }
}
