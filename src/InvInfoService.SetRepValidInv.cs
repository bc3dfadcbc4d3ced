/*
 * Narrows a list of inventory candidates for a replenishment according to the template's
 * replenishment type and the SKU's replenishment level. LPN and CASE templates, when grouping is
 * requested, keep only rows with no allocated quantity whose key fields are not duplicated. LPN
 * then keeps just the first pallet whose stock holds a single SKU. PACK templates fetch a pack
 * quantity per row through the pack service and drop or trim stock that does not fill whole packs,
 * sometimes working on pallet-and-location aggregates whose member rows are adjusted behind them.
 * Any other type, or LPN/CASE without grouping, returns the input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.ExChangeData;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WMS7.IService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.InData;
using SCM.WMS7.DTO.OutData;
using SCM.WMS7.Model.Analyse.Tms;
using SCM.WMS7.Service.IService.DBPush;
namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        public List<vinventory> SetRepValidInv(sku_replenishment skuRep, replenishment_template repTemplate, List<vinventory> vinvenroryList, ISkuPackService skuPackService, CacheLotData lotInfo, CrudRepositoryBase repo, bool needGroupInv = true)
        {
            // Maps an aggregate row to the original rows it sums. It is only built or read in the
            // PACK branch and the final return.
            Dictionary<vinventory, List<vinventory>> groupInvDic = null;
            // Set only when level "4" grouping builds aggregates, so the result becomes the
            // surviving member rows instead of the list.
            var needRemoveNoInv = false;
            // LPN and CASE compare case-insensitively. With needGroupInv false neither branch
            // runs, and the list comes back as given.
            if (repTemplate.REPLENISHMENT_TYPE.ToUpper() == "LPN" && needGroupInv)
            {
                // Candidates must sit on a real LPN with inventory equal to available quantity.
                // Rows identical in every grouped field are dropped entirely, and the projection
                // copies only those fields.
                var lpnGrp = vinvenroryList
                    .Where(v => v.LPN_ID != "N/A" && v.INV_QTY == v.AVAILABLE_QTY)
                    .GroupBy(v => new { v.OWNER_ID, v.SKU_ID, v.LOC, v.LPN_ID, v.SKU_NAME, v.INV_QTY, v.AVAILABLE_QTY })
                    .Where(g => g.Count() == 1)
                    .Select(g => new vinventory()
                    {
                        OWNER_ID = g.Key.OWNER_ID
                        ,
                        SKU_ID = g.Key.SKU_ID
                        ,
                        LOC = g.Key.LOC
                        ,
                        LPN_ID = g.Key.LPN_ID
                        ,
                        SKU_NAME = g.Key.SKU_NAME
                        ,
                        INV_QTY = g.Key.INV_QTY
                        ,
                        AVAILABLE_QTY = g.Key.AVAILABLE_QTY
                    }
                    )
                    .ToList();
                // Reset first, so the result is empty when no pallet qualifies.
                vinvenroryList = new List<vinventory>();
                if (lpnGrp != null && lpnGrp.Count > 0)
                {

                    foreach (var rrinv in lpnGrp)
                    {
                        // One query per candidate collects the distinct SKU ids with positive
                        // stock on that pallet.
                        var rinv = repo.GetByQuery<inv_lot_loc_lpn_case>(q => q.LPN_ID == rrinv.LPN_ID && q.INV_QTY > 0, true, false).Select(q => q.SKU_ID).Distinct().ToList();
                        if (rinv != null && 1 == rinv.Count())
                        {
                            // The first pallet holding exactly one SKU becomes the sole result,
                            // and the rest are not checked.
                            vinvenroryList = new List<vinventory>() { rrinv };
                            break;
                        }
                    }
                }
            }
            else if (repTemplate.REPLENISHMENT_TYPE.ToUpper() == "CASE" && needGroupInv)
            {
                // Same filtering as the LPN branch, with CASE_ID added to the filter and the
                // grouping key.
                var CASEGrp = vinvenroryList
                   .Where(v => v.CASE_ID != "N/A" && v.INV_QTY == v.AVAILABLE_QTY)
                      .GroupBy(v => new { v.OWNER_ID, v.SKU_ID, v.LOC, v.LPN_ID, v.CASE_ID, v.SKU_NAME, v.INV_QTY, v.AVAILABLE_QTY })
                   .Where(g => g.Count() == 1)
                   .Select(g => new vinventory()
                   {
                       OWNER_ID = g.Key.OWNER_ID
                        ,
                       SKU_ID = g.Key.SKU_ID
                        ,
                       LOC = g.Key.LOC
                        ,
                       LPN_ID = g.Key.LPN_ID
                        ,
                       CASE_ID = g.Key.CASE_ID
                        ,
                       SKU_NAME = g.Key.SKU_NAME
                        ,
                       INV_QTY = g.Key.INV_QTY
                        ,
                       AVAILABLE_QTY = g.Key.AVAILABLE_QTY
                   }
                   )
                    .ToList();

                if (CASEGrp != null && CASEGrp.Count > 0)
                {
                    vinvenroryList = CASEGrp;
                }
                else
                {
                    vinvenroryList = new List<vinventory>();
                }
            }
            else if (repTemplate.REPLENISHMENT_TYPE == "PACK")
            {
                // PACK is matched case-sensitively and runs whether or not grouping is requested.
                // When includeUsableErea is true, any row leaving a partial pack is dropped rather
                // than trimmed.
                var includeUsableErea = false;

                if (skuRep.REPLENISHMEN_LEVEL == "4")
                {
                    includeUsableErea = true;
                    if (needGroupInv)
                    {
                        //按托补货的商品库位合并
                        groupInvDic = vinvenroryList
                            .Where(n => n.LPN_ID != "N/A" && n.INV_QTY == n.AVAILABLE_QTY)
                            .GroupBy(n => new { n.LPN_ID, n.LOC })
                            .ToDictionary(n =>
                            {
                                // The key is a mapped copy of the first row carrying the group's
                                // summed quantity. For example, rows of 6 and 19 on one pallet and
                                // location give a key of 25, while the originals stay as the
                                // value.
                                var rt = WmsAutoMapper.Mapper.Map<vinventory, vinventory>(n.First());
                                rt.AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY);
                                return rt;
                            }, n => n.ToList());
                        vinvenroryList = groupInvDic.Keys.ToList();
                        needRemoveNoInv = true;
                    }
                    else
                    {
                        // Without grouping, the same filter applies and the dictionary stays
                        // empty, so the loop trims rows directly.
                        vinvenroryList = vinvenroryList.Where(n => n.LPN_ID != "N/A" && n.INV_QTY == n.AVAILABLE_QTY).ToList();
                        groupInvDic = new Dictionary<vinventory, List<vinventory>>();
                    }
                }
                else if (skuRep.REPLENISHMEN_LEVEL == SkuReplenishmenLevel.CASE.Ordinal().ToDigit())
                {
                    includeUsableErea = true;
                    groupInvDic = new Dictionary<vinventory, List<vinventory>>();
                    if (!needGroupInv)
                    {
                        vinvenroryList = vinvenroryList.Where(n => n.LPN_ID != "N/A" && n.INV_QTY == n.AVAILABLE_QTY).ToList();
                    }
                }
                else
                {
                    groupInvDic = new Dictionary<vinventory, List<vinventory>>();
                }
                LogEx.LogInfo(C.R("SetRepValidInv包装处理开始"));
                // Pack ids are registered once up front, and each row then calls Init with its own
                // pack.
                var packIds = vinvenroryList.Select(n => n.PACK_ID).Distinct().ToList();
                skuPackService.Register2(packIds);
                LogEx.LogInfo(C.R("SetRepValidInv包装处理结束"));

                var newrs = new List<vinventory>();
                foreach (var r in vinvenroryList)
                {
                    LogEx.LogInfo(C.R("SetRepValidInv循环inv开始"));
                    // Stays 0 for levels other than COLLECT, PALLET and CASE, which leaves the row
                    // untouched.
                    decimal DEFAULT_PACK_QTY = 0;
                    if (skuRep.REPLENISHMEN_LEVEL.IsIn(
                        SkuReplenishmenLevel.COLLECT.Ordinal().ToDigit(),//组托
                        SkuReplenishmenLevel.PALLET.Ordinal().ToDigit()))//整托
                    {
                        skuPackService.Init(r.PACK_ID);
                        LogEx.LogInfo(C.R("SetRepValidInv包装使用开始"));
                        var dump = skuPackService.GetPackDetail(skuRep.REPLENISHMEN_LEVEL);
                        // A missing pack detail stops the whole call. The CASE branch below has no
                        // such check.
                        if (dump == null)
                            throw new BusinessException(C.R("包装[" + r.PACK_ID + "]不存在,请检查!"));
                        DEFAULT_PACK_QTY = dump.PACK_QTY.GetValueOrDefault();
                        LogEx.LogInfo(C.R("SetRepValidInv包装使用结束"));
                    }
                    else if (skuRep.REPLENISHMEN_LEVEL == SkuReplenishmenLevel.CASE.Ordinal().ToDigit())
                    {
                        //按箱
                        skuPackService.Init(r.PACK_ID);
                        var dump = skuPackService.GetPackDetail("3");
                        DEFAULT_PACK_QTY = dump.PACK_QTY.GetValueOrDefault();
                    }
                    if (DEFAULT_PACK_QTY != 0)
                    {
                        // With a pack quantity of 10, available 25 gives 5, 30 gives 0, and 7
                        // gives 7.
                        var left = r.AVAILABLE_QTY % DEFAULT_PACK_QTY;//余下不组托
                        // Remainder equal to the quantity means less than one pack, or nothing at
                        // all, and such rows are always flagged. Under includeUsableErea, any
                        // partial remainder also flags the row.
                        if (left == r.AVAILABLE_QTY || (left != 0 && includeUsableErea))
                        {
                            newrs.Add(r);
                        }
                        if (groupInvDic.ContainsKey(r))
                        {
                            var rmlist = new List<vinventory>();
                            // Deducts the remainder from member rows in order. Rows smaller than
                            // what is still owed are consumed and removed, and the first row that
                            // can absorb the rest is reduced. For example, with left 5 and members
                            // 3 and 19, the 3 is removed and the 19 becomes 17.
                            foreach (var ir in groupInvDic[r])
                            {
                                if (ir.AVAILABLE_QTY >= left)
                                {
                                    //可以拦住
                                    ir.AVAILABLE_QTY = ir.AVAILABLE_QTY - left;
                                    left = 0;
                                    break;
                                }
                                rmlist.Add(ir);
                                left = left - ir.AVAILABLE_QTY;
                            }
                            groupInvDic[r].RemoveAll(rmlist);
                        }
                        else
                        {
                            // Trims to whole packs, so 25 becomes 20. A row trimmed to zero is
                            // flagged for removal.
                            r.AVAILABLE_QTY = r.AVAILABLE_QTY - left;
                            if (r.AVAILABLE_QTY == 0 && !newrs.Contains(r))
                            {
                                newrs.Add(r);
                            }
                        }
                    }
                    LogEx.LogInfo(C.R("SetRepValidInv循环inv结束"));
                }
                // Flagged aggregates lose all their member rows, and flagged plain rows are
                // removed from the list.
                foreach (var r in newrs)
                {
                    if (groupInvDic.ContainsKey(r))
                    {
                        groupInvDic[r].Clear();
                    }
                    else
                    {
                        vinvenroryList.Remove(r);
                    }
                }
            }
            //整合已经组合的库存剩余
            if (!needRemoveNoInv)
            {
                // Returns the filtered or trimmed rows. In the PACK paths, these are never
                // aggregate keys.
                return vinvenroryList;
            }
            else
            {
                // Returns the remaining original rows of all aggregates, with the quantities
                // adjusted above.
                return groupInvDic.SelectMany(n => n.Value).ToList();
            }
        }
    }
}
