/*
 * Loads an owner's open replenishment orders and their move pick details, then subtracts the
 * quantities already claimed by others to find what each replenishment can still supply, grouped
 * by SKU. The expected call order is Init, then SetCurrentSku, optionally SetToLocCondition, then
 * GetOneReplenishmentInvQtys, which may be called repeatedly. Each allocation lowers the shared
 * per-detail available quantities, so later calls see only what is left. Subclasses decide which
 * replenishments count as used up and which quantities are already claimed, and Replenishment
 * exposes the order chosen by the last allocation.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Replenishment
{
    /// <summary>
    /// Subclasses implement FilterUsedUp, which may shrink replenishments after loading, and
    /// GetUsedUncompletedInvQty, keyed by REPLENISHMENT_ID.
    /// </summary>
    public abstract class UncompletedProcessor
    {
        protected CacheLocationData locInfo;
        protected ISkuPackService skuPackService;
        protected CrudRepositoryBase repo;
        protected List<SCM.WMS7.Model.Models.replenishment> replenishments;
        /// <summary>
        /// Maps each replenishment to the pick detail rows of its MOVE_ID; only replenishments
        /// whose move has detail rows appear.
        /// </summary>
        Dictionary<SCM.WMS7.Model.Models.replenishment, List<SCM.WMS7.Model.Models.inv_move_pick_detail>> replenishmentInvDetailMap;
        /// <summary>
        /// Maps a WAVE_PICK_TASK_DETAIL_UDF8 value to the replenishment ids linked to it.
        /// </summary>
        Dictionary<string, List<string>> replenishmentUniqueKeyMap;
        /// <summary>
        /// Holds, per SKU, the replenishments still holding unused quantity; entries and their
        /// INV_LIST shrink as allocations use them up.
        /// </summary>
        Dictionary<string, List<UncompletedReplenishmentDTO>> replenishmentInfosGroupSku;
        string currentSkuId;
        SCM.WMS7.Model.Models.replenishment invReplenishment;
        /// <summary>
        /// Null means no location filter is applied; an empty list means the filter matched no
        /// location.
        /// </summary>
        List<string> locIds;
        string ownerId;
        public UncompletedProcessor(CrudRepositoryBase repo, CacheLocationData locInfo, ISkuPackService skuPackService)
        {
            this.repo = repo;
            this.locInfo = locInfo;
            this.skuPackService = skuPackService;
        }

        protected abstract void FilterUsedUp();

        protected abstract Dictionary<string, List<KeepOrgValDTO<InvKey>>> GetUsedUncompletedInvQty();

        public SCM.WMS7.Model.Models.replenishment Replenishment
        {
            get
            {
                return invReplenishment;
            }
        }

        /// <summary>
        /// True only when a current SKU is set and no location filter has removed every destination
        /// location.
        /// </summary>
        bool HasUncompletedReplenishments
        {
            get
            {
                return !string.IsNullOrEmpty(currentSkuId) && (locIds == null || locIds.Count > 0);
            }
        }

        /// <summary>
        /// Up to 1000 ids are checked with a database Any; larger lists are loaded and filtered in
        /// memory. The owner filter uses the ownerId stored by the last Init.
        /// </summary>
        public bool HasReplenshment(List<string> skuIds)
        {
            List<string> sku = null;
            if (skuIds != null && skuIds.Count <= 1000)
            {
                sku = skuIds;
                return GetUncompeletdReplenshmentSearch(sku).Any();
			}

			return GetUncompeletdReplenshments(skuIds).Any();
        }

        /// <summary>
        /// When nothing is loaded or FilterUsedUp removes everything, the grouped map stays null,
        /// so HasUncompletedReplenish is false for every SKU.
        /// </summary>
        public void Init(List<string> skuIds, string ownerId)
        {
            Reset();
            this.replenishmentInfosGroupSku = null;
            this.replenishmentUniqueKeyMap = null;
            this.replenishmentInvDetailMap = null;
            this.ownerId = ownerId;
            this.replenishments = GetUncompeletdReplenshments(skuIds);
            if (this.replenishments.Count == 0)
            {
                return;
            }
            FilterUsedUp();
            if (this.replenishments.Count == 0)
            {
                return;
            }
            this.replenishmentInvDetailMap = GetReplenishmentInvDetails();
            // Builds group keys only for replenishments that have pick details, because the detail
            // map holds only those.
            this.replenishmentUniqueKeyMap = GetReplenishmentUniqueKey(this.replenishmentInvDetailMap.Keys.ToList());
            var usedInvQty = GetUsedUncompletedInvQty();
            this.BuildReplenishmentInfo(usedInvQty);
        }

        public bool HasUncompletedReplenish(string skuId)
        {
            return this.replenishmentInfosGroupSku != null && this.replenishmentInfosGroupSku.ContainsKey(skuId);
        }

        /// <summary>
        /// Reset clears any previous SKU, chosen replenishment and location filter. An unknown SKU
        /// leaves currentSkuId null, so later allocation calls return nothing.
        /// </summary>
        public void SetCurrentSku(string skuId)
        {
            Reset();
            if (!HasUncompletedReplenish(skuId))
            {
                return;
            }
            currentSkuId = skuId;
        }

        public void SetToLocCondition(QueryModel query)
        {
            if (!HasUncompletedReplenishments)
            {
                return;
            }
            // Starts from the distinct destination locations of the current SKU's replenishments,
            // then keeps those whose cached location data matches the query.
            locIds = replenishmentInfosGroupSku[currentSkuId].Select(n => n.TO_LOC).Distinct().ToList();
            locIds = locInfo.Getlocationlist(locIds).AsQueryable().Where(query).Select(n => n.LOC).ToList();
        }

        /// <summary>
        /// Allocates qty from at most one replenishment per call: the first one, after filters,
        /// that passes the quantity checks. It returns one entry per detail it touches, with the
        /// amount taken in OrgVal. If the chosen replenishment cannot cover the whole amount and
        /// mustAll is false, the result may hold less than requested.
        /// </summary>
        public List<KeepOrgValDTO<UncompletedReplenishmentInvDTO>> GetOneReplenishmentInvQtys(decimal qty, string packLevel = null, decimal? maxTotalQty = null, bool mustAll = false, string groupKey = null)
        {
            var result = new List<KeepOrgValDTO<UncompletedReplenishmentInvDTO>>();
            if (!HasUncompletedReplenishments)
            {
                return result;
            }

            var replenishmentInfos = this.replenishmentInfosGroupSku[currentSkuId];
            if (locIds != null)
            {
                replenishmentInfos = replenishmentInfos.Where(n => locIds.Contains(n.TO_LOC)).ToList();
            }
            // A group key limits the candidates to its linked replenishment ids; a key with no
            // entry leaves no candidates.
            if(!string.IsNullOrEmpty(groupKey))
            {
                if(replenishmentUniqueKeyMap.ContainsKey(groupKey))
                {
                    var replenishmentUniqueKeyIds = replenishmentUniqueKeyMap[groupKey];
                    replenishmentInfos = replenishmentInfos.Where(n => replenishmentUniqueKeyIds.Contains(n.REPLENISHMENT_ID)).ToList();
                }
                else
                {
                    replenishmentInfos = new List<UncompletedReplenishmentDTO>();
                }
            }
            var completedReps = new Dictionary<UncompletedReplenishmentDTO, List<UncompletedReplenishmentInvDTO>>();
            foreach (var replenishmentInfo in replenishmentInfos)
            {
                var invQty = qty;
                // With a pack level, qty is counted in packs and converted to base units, for
                // example 2 packs with PACK_QTY 12 give 24. A missing PACK_QTY counts as 0.
                if (!string.IsNullOrEmpty(packLevel))
                {
                    if (string.IsNullOrEmpty(replenishmentInfo.PACK_ID))
                    {
                        LogEx.LogInfo("GetOneReplenishmentInvQtys:按照PACK_ID获取数量时,补货任务必须也有PACK_ID");
                        continue;
                    }
                    skuPackService.Init(replenishmentInfo.PACK_ID);
                    var pack = skuPackService.GetPack(packLevel, true);
                    if (pack == null)
                    {
                        throw new BusinessException(C.R("PACK_ID") + "[" + replenishmentInfo.PACK_ID + "],层级[" + packLevel + "]未设置");
                    }
                    invQty = invQty * pack.PACK_QTY.GetValueOrDefault();
                }

                // Replenishments whose converted quantity exceeds maxTotalQty are skipped, not
                // partly used.
                if (maxTotalQty != null && invQty > maxTotalQty)
                {
                    continue;
                }

                // With mustAll, only a replenishment whose unused quantity covers the whole amount
                // is used.
                if (mustAll && replenishmentInfo.UNUSED_QTY < invQty)
                {
                    continue;
                }
                
                // Each detail gives the smaller of its available quantity and what is still
                // needed. For example, needing 10 from details with 4 and 8 available takes 4 and
                // then 6, leaving 0 and 2.
                var invAllocateQty = invQty;
                foreach (var invDetail in replenishmentInfo.INV_LIST)
                {
                    decimal invQty_ = 0;
                    if (invDetail.UNCOMPLETED_AVAILABLE_QTY == 0 )
                    {
                        continue;
                    }
                    else if (invDetail.UNCOMPLETED_AVAILABLE_QTY >= invAllocateQty)
                    {
                        invQty_ = invAllocateQty;
                    }
                    else
                    {
                        invQty_ = invDetail.UNCOMPLETED_AVAILABLE_QTY;
                    }
					result.Add(new KeepOrgValDTO<UncompletedReplenishmentInvDTO>()
					{
						Obj = invDetail,
						OrgVal = invQty_
					});

					// Lowering the shared DTO makes this quantity unavailable to later calls in
					// the same session.
					invDetail.UNCOMPLETED_AVAILABLE_QTY -= invQty_;
                    replenishmentInfo.USED_QTY += invQty_;

                    // Used-up details are collected here and removed after the loop, since
                    // removing from INV_LIST while enumerating it would throw.
                    if (invDetail.UNCOMPLETED_AVAILABLE_QTY == 0)
                    {
                        if(!completedReps.ContainsKey(replenishmentInfo))
                        {
                            completedReps.Add(replenishmentInfo, new List<UncompletedReplenishmentInvDTO>());
                        }
                        completedReps[replenishmentInfo].Add(invDetail);
                    }

                    invAllocateQty -= invQty_;
                    if (invAllocateQty == 0)
                    {
                        break;
                    }
                }
                // Set only when a replenishment is used; the break stops the search after the
                // first one, even if it is only partly allocated.
                invReplenishment = replenishments.First(n => n.REPLENISHMENT_ID == replenishmentInfo.REPLENISHMENT_ID);
                break;
            }

            if (completedReps.Count > 0)
            {
                // Cleanup works on the stored per-SKU list rather than the filtered copy, so
                // removals persist. Replenishments with no unused quantity left are dropped, and
                // used-up details are removed from the rest.
                replenishmentInfos = replenishmentInfosGroupSku[currentSkuId];
                foreach (var completedRep in completedReps)
                {
                    if (completedRep.Key.UNUSED_QTY == 0)
                    {
                        replenishmentInfos.Remove(completedRep.Key);
                    }
                    completedRep.Key.INV_LIST.RemoveAll(completedRep.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Clears the per-SKU selection state but leaves the loaded data intact.
        /// </summary>
        private void Reset()
        {
            currentSkuId = null;
            invReplenishment = null;
            this.locIds = null;
        }

        /// <summary>
        /// Each replenishment becomes a DTO whose details have available = MOVE_QTY minus the
        /// claimed quantity, matched on LOC, LOT, LPN_ID and CASE_ID. For example, MOVE_QTY 10 with
        /// 3 claimed leaves 7. USED_QTY sums the claims.
        /// </summary>
        private void BuildReplenishmentInfo(Dictionary<string, List<KeepOrgValDTO<InvKey>>> usedInvQty)
        {
            this.replenishmentInfosGroupSku = new Dictionary<string, List<UncompletedReplenishmentDTO>>();
            foreach (var replenishmentInv in this.replenishmentInvDetailMap)
            {
                var replenishmentInfo = new UncompletedReplenishmentDTO()
                {
                    INV_LIST = new List<UncompletedReplenishmentInvDTO>()
                };
                SCM.WMS7.DTO.AutoMapper.Extend(replenishmentInfo, replenishmentInv.Key);
				var usedInfos = usedInvQty.ContainsKey(replenishmentInv.Key.REPLENISHMENT_ID) ? usedInvQty[replenishmentInv.Key.REPLENISHMENT_ID] : new List<KeepOrgValDTO<InvKey>>();
                var matchUsedInfos = new List<KeepOrgValDTO<InvKey>>();
                foreach (var inv in replenishmentInv.Value)
                {
                    var invQty = inv.MOVE_QTY == null ? 0 : (decimal)inv.MOVE_QTY;
                    decimal usedQty = 0;
                    if (usedInfos.Count > 0)
                    {
                        // Only the first matching claim counts for a detail; matched claims are
                        // recorded for the completeness check below.
                        var usedInfo = usedInfos.FirstOrDefault(n => n.Obj.LOC == inv.LOC &&
                            n.Obj.LOT == inv.LOT && n.Obj.LPN_ID == (inv.LPN_ID) &&
                            n.Obj.CASE_ID == (inv.CASE_ID) );
                        if (usedInfo != null)
                        {
                            usedQty = usedInfo.OrgVal;
                            if (!matchUsedInfos.Contains(usedInfo))
                            {
                                matchUsedInfos.Add(usedInfo);
                            }
                        }
                    }
                    replenishmentInfo.USED_QTY = replenishmentInfo.USED_QTY + usedQty;
                    var invInfo = new UncompletedReplenishmentInvDTO();
                    replenishmentInfo.INV_LIST.Add(invInfo);
                    SCM.WMS7.DTO.AutoMapper.Extend(invInfo, inv);
                    invInfo.INV_QTY = invQty;
                    invInfo.UNCOMPLETED_AVAILABLE_QTY = invQty - usedQty;
                }
                // Replenishments with no unused quantity are left out of the grouped map entirely.
                if (replenishmentInfo.UNUSED_QTY != 0)
                {
                    // Every claim must match a detail. Otherwise a BusinessException names the
                    // replenishment, the LPN and location of the first unmatched claim, and all
                    // unmatched lots.
                    if (usedInfos.Count > 0 && usedInfos.Count != matchUsedInfos.Count)
                    {
                        var nomatchUsedInfos = usedInfos.Except(matchUsedInfos).ToArray();
                        if (nomatchUsedInfos.Length == 0)
                        {
                            throw new System.NullReferenceException("nomatchUsedInfos没有数据");
                        }
                        var nomatchUsedInfo = nomatchUsedInfos.First();
                        throw new BusinessException(C.R($"波次拣货任务补货单[{replenishmentInv.Key.REPLENISHMENT_ID}],LPN[{nomatchUsedInfo.Obj.LPN_ID }],批次[{string.Join(",", nomatchUsedInfos.Select(n => n.Obj.LOT))}],货位[{nomatchUsedInfo.Obj.LOC}],无法匹配对应的移动分配明细"));
                    }
                    // Zero-available details are dropped so allocation never visits them.
                    replenishmentInfo.INV_LIST.RemoveAll(n => n.UNCOMPLETED_AVAILABLE_QTY == 0);
                    if (!replenishmentInfosGroupSku.ContainsKey(replenishmentInfo.SKU_ID))
                    {
                        replenishmentInfosGroupSku.Add(replenishmentInfo.SKU_ID, new List<UncompletedReplenishmentDTO>());
                    }
                    replenishmentInfosGroupSku[replenishmentInfo.SKU_ID].Add(replenishmentInfo);
                }
            }
        }

        /// <summary>
        /// Registers the location in the cache before reading it. It returns DataNull.TheNull when
        /// the location is flagged IS_LOSE_ID "Y", and the given LPN otherwise.
        /// </summary>
        private string GetLpnId(string lpnId, string locId)
        {
            locInfo.Register(locId);
            var loc = locInfo.GetLocation();
            if (loc != null && "Y".Equals(loc.IS_LOSE_ID))
            {
                return DataNull.TheNull;
            }
            return lpnId;
        }

        /// <summary>
        /// A null list means all SKUs. With more than 1000 ids, for example 1500, the query runs
        /// without a SKU filter and the ids are applied in memory.
        /// </summary>
        protected virtual List<SCM.WMS7.Model.Models.replenishment> GetUncompeletdReplenshments(List<string> skuIds)
        {
            List<string> sku = null;
            if (skuIds != null && skuIds.Count <= 1000)
            {
                sku = skuIds;
            }
            var result = GetUncompeletdReplenshmentSearch(sku).ToList();
            if (skuIds != null && skuIds.Count > 1000)
            {
                result = result.Where(n => skuIds.Contains(n.SKU_ID)).ToList();
            }
            return result;
        }

        protected virtual IQueryable<SCM.WMS7.Model.Models.replenishment> GetUncompeletdReplenshmentSearch(List<string> skuIds)
        {
            string[] completedStatus = new string[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };//已完成和已关闭是的补货单状态
            // Open means not Complete or Closed, having a MOVE_ID, and not derived from another
            // replenishment (no ORIGINAL_REPLENISHMENT_ID).
            var query = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.replenishment>(n => n.OWNER_ID == ownerId && !completedStatus.Contains(n.REPLENISHMENT_STATUS_SC) && !string.IsNullOrEmpty(n.MOVE_ID) && string.IsNullOrEmpty(n.ORIGINAL_REPLENISHMENT_ID));
            if (skuIds != null && skuIds.Count <= 1000)	//Sql 拼接的参数过多导致报错
            {
                query = query.Where(n => skuIds.Contains(n.SKU_ID));
            }
            // Rows are returned untracked by the EF context, so changes to them are not saved.
            return query.AsNoTracking();
        }

        protected virtual Dictionary<SCM.WMS7.Model.Models.replenishment, List<SCM.WMS7.Model.Models.inv_move_pick_detail>> GetReplenishmentInvDetails()
        {
            // ToDictionary requires MOVE_ID to be unique among the loaded replenishments; a
            // duplicate throws.
            var moveDic = this.replenishments.ToDictionary(n => n.MOVE_ID, n => n);
            var moveIds = moveDic.Keys.ToList();
            return repo.GetQueryableByQuery<SCM.WMS7.Model.Models.inv_move_pick_detail>(n => moveIds.Contains(n.MOVE_ID)).AsNoTracking().ToList().GroupBy(n => n.MOVE_ID).ToDictionary(n => moveDic[n.Key], n => n.ToList());
        }

        protected virtual Dictionary<string, List<string>> GetReplenishmentUniqueKey(List<SCM.WMS7.Model.Models.replenishment> replenishments)
        {
            if (replenishments.Count > 0)
            {
                var replenishmentIds = replenishments.Select(n => n.REPLENISHMENT_ID).ToArray();
                // Groups wave pick task details that have a non-empty UDF8 by that value, listing
                // the distinct replenishment task ids in each group. An empty input returns an
                // empty map without querying.
                return repo.GetQueryableByQuery<wave_pick_task_detail>(n => replenishmentIds.Contains(n.REPLENISHMENT_TASK_ID) && !string.IsNullOrEmpty(n.WAVE_PICK_TASK_DETAIL_UDF8)).AsNoTracking().ToList().GroupBy(n => n.WAVE_PICK_TASK_DETAIL_UDF8).ToDictionary(n => n.Key, n => n.Select(m => m.REPLENISHMENT_TASK_ID).Distinct().ToList());
            }
            return new Dictionary<string, List<string>>();
        }
    }
}
