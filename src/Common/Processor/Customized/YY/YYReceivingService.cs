/*
 * Picks location groups whose stock can be consolidated by inventory moves and passes their
 * locations to OptimizeInv1 or OptimizeInv2, alongside small lookups for open putaway lines and
 * lot attributes. OptimizeInvByInvMove stores the request in a field, then repeatedly asks
 * GetOneSkuExtLotInfoInLocGroup for candidate groups in column "2". That method runs two aggregate
 * SQL queries, keeps groups whose stock is entirely uncommitted, drops groups targeted by open
 * moves, and applies a predicate such as LpnCountInZone1And3 or InvLocNotInEdge. Candidates are
 * tried with the fewest locations first, and the first successful optimization ends the call.
 * Failing groups are remembered so the next query skips them, and if both passes run out of
 * candidates the collected errors are thrown together.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.Core.DTO.Enum;
using SCM.Core.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Customized.YY
{
    public partial class YYReceivingService : BaseService
    {
        IWmsWorkContext unity;
        UnitOfWork<scmwmsContext> unitOfWork;
        /// <summary>
        /// Injected by the constructor; every query and raw SQL call in this part of the class goes
        /// through baseRepository.
        /// </summary>
        CrudRepositoryBase baseRepository;

        string _receiptType;
        List<string> _statusList;
        string _lpnId;
        string _loc;
        BaseInfoService _baseinfoService;
        List<string> _receiptIds;
        decimal _receivingQty;

        public YYReceivingService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase baseRepository)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.baseRepository = baseRepository;
        }
        /// <summary>
        /// Clears only the receipt id list; the other receiving fields keep their values.
        /// </summary>
        void Reset()
        {
            _receiptIds = null;
        }

        #region putaway_detail
        /// <summary>
        /// Returns the first putaway line sourced from receipt detail history for the LPN in _lpnId
        /// whose status is New or Processing, or null if there is none, so _lpnId must be set
        /// before this is called.
        /// </summary>
        private putaway_detail GetNoPutaway()
        {
            List<int> noPutawayStatus = new List<int> { PutawayStatus.New, PutawayStatus.Processing };
            var putawayDetail = baseRepository.Get<putaway_detail>(n => n.FROM_TABLE == "RECEIPT_DETAIL_HISTORY" && n.LPN_ID == _lpnId && noPutawayStatus.Contains(n.PT_STATUS_SC), false);
            return putawayDetail;
        }
        /// <summary>
        /// True when GetNoPutaway found an open putaway line.
        /// </summary>
        private bool CheckIsProcessPutaway(putaway_detail putawayDetail)
        {
            return putawayDetail != null;
        }

        #endregion


        /// <summary>
        /// Row shape of the grouping SQL: LOC_COUNT sums distinct locations per SKU/external-lot
        /// combination, and LOC_LIST holds one comma-separated location list per combination,
        /// joined by '|', e.g. "L1,L2|L3" for two combinations.
        /// </summary>
        class LocGroupInvInfo
        {
            public string LOC_GROUP { get; set; }
            public int LOC_COUNT { get; set; }

            public string LOC_LIST { get; set; }
        }

        /// <summary>
        /// Request of the current OptimizeInvByInvMove call; it must be assigned before
        /// GetOneSkuExtLotInfoInLocGroup runs, because that method reads LocGroups from it.
        /// </summary>
        OptimizeInvInfo optimizeInvInfo;

        /// <summary>
        /// Returns candidate groups for the given location category and column, ordered by
        /// ascending LOC_COUNT. A group qualifies when it holds at most skuExtLotQty
        /// SKU/external-lot combinations, none of its stocked locations carries allocated, hold,
        /// picked or putaway quantity, LOC_COUNT is at most maxLocUsedQty, it appears in
        /// optimizeInvInfo.LocGroups when that list is non-empty, no move-pick detail with status
        /// 10 targets it, and filter accepts it.
        /// </summary>
        List<LocGroupInvInfo> GetOneSkuExtLotInfoInLocGroup(decimal maxLocUsedQty, string zone, string locCategory, decimal skuExtLotQty, Func<LocGroupInvInfo, bool> filter)
        {
            List<LocGroupInvInfo> oneSkuExtLotLocGroupInfo = null;

            //库位组完全是一个SKU一个校验批的情况
            string sql = $@"SELECT LOC_GROUP,SUM(LOC_COUNT) AS LOC_COUNT,GROUP_CONCAT(LOC_LIST SEPARATOR  '|') AS LOC_LIST
                                FROM
                                (
                                SELECT L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT,COUNT(DISTINCT L.LOC) AS LOC_COUNT,GROUP_CONCAT(DISTINCT L.LOC) AS LOC_LIST
                                FROM `inv_lot_loc_lpn_case` INV
                                INNER JOIN LOCATION  L ON INV.LOC = L.LOC 
                                INNER JOIN lot_attribute LOT ON INV.LOT = LOT.LOT
                                WHERE INV.INV_QTY > 0  AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK'  AND L.LOC_CATEGORY_SC = @locCategory AND `COLUMN` = @zone
                                GROUP BY L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT
                                ) AS LOC_GROUP_INV
                                GROUP BY LOC_GROUP
                                HAVING COUNT(1) <= {skuExtLotQty}";
            // First pass counts every stocked, active, OK location per group; e.g. group G with
            // SKU A lot X in L1,L2 and SKU B lot Y in L3 yields LOC_COUNT 3 and LOC_LIST
            // "L1,L2|L3", and it survives the HAVING clause only if skuExtLotQty is at least 2.
            oneSkuExtLotLocGroupInfo = baseRepository.SqlQuery<LocGroupInvInfo>(sql, new { locCategory, zone });

            //库位组完全是一个SKU一个校验批的情况,自由库位没有被使用
            sql = $@"SELECT LOC_GROUP,SUM(LOC_COUNT) AS LOC_COUNT,GROUP_CONCAT(LOC_LIST SEPARATOR  '|') AS LOC_LIST
                                FROM
                                (
                                SELECT L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT,COUNT(DISTINCT L.LOC) AS LOC_COUNT,GROUP_CONCAT(DISTINCT L.LOC) AS LOC_LIST
                                FROM `inv_lot_loc_lpn_case` INV
                                INNER JOIN LOCATION  L ON INV.LOC = L.LOC 
                                INNER JOIN lot_attribute LOT ON INV.LOT = LOT.LOT
                                WHERE INV.INV_QTY > 0  AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK'  AND L.LOC_CATEGORY_SC = @locCategory AND `COLUMN` = @zone
                                AND INV.`ALLOCATED_QTY` = 0 AND INV.`HOLD_QTY` = 0 AND INV.`PICKED_QTY`=0 AND INV.`PUTAWAY_QTY` = 0
                                AND NOT EXISTS (SELECT 1 FROM `inv_lot_loc_lpn_case` R WHERE R.LOC = INV.LOC AND R.INV_QTY > 0 AND (R.`ALLOCATED_QTY` <> 0 OR R.`HOLD_QTY` <> 0 OR R.`PICKED_QTY` <> 0 OR R.`PUTAWAY_QTY` <> 0))
                                GROUP BY L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT
                                ) AS LOC_GROUP_INV
                                GROUP BY LOC_GROUP
                                HAVING COUNT(1) <= {skuExtLotQty}";
            // Second pass repeats the count, but only over inventory rows at locations where no
            // stocked row has allocated, hold, picked or putaway quantity.
            var oneSkuExtLotLocGroupInfo2 = baseRepository.SqlQuery<LocGroupInvInfo>(sql, new { locCategory, zone });

            var allNotValidLocGroup = new List<LocGroupInvInfo>();
            foreach (var item in oneSkuExtLotLocGroupInfo)
            {
                var info = oneSkuExtLotLocGroupInfo2.FirstOrDefault(n => n.LOC_GROUP == item.LOC_GROUP);
                // A lower count in the second pass means some location in the group holds
                // committed stock, so the group is dropped; e.g. LOC_COUNT 3 against 2 excludes G,
                // and so does a group absent from the second pass or one whose count exceeds
                // maxLocUsedQty.
                if (info == null || item.LOC_COUNT != info.LOC_COUNT || item.LOC_COUNT > maxLocUsedQty)
                {
                    allNotValidLocGroup.Add(item);
                }
            }
            if (allNotValidLocGroup.Count > 0)
            {
                oneSkuExtLotLocGroupInfo.RemoveAll(allNotValidLocGroup);
            }

            if (oneSkuExtLotLocGroupInfo.Count > 0)
            {
                if (optimizeInvInfo.LocGroups != null && optimizeInvInfo.LocGroups.Count > 0)
                {
                    // An explicit group list in the request narrows the candidates; a null or
                    // empty list leaves all of them.
                    oneSkuExtLotLocGroupInfo = oneSkuExtLotLocGroupInfo.Where(n => optimizeInvInfo.LocGroups.Contains(n.LOC_GROUP)).ToList();
                }
                // Returns early when the request's group list removed every candidate, which skips
                // the move query.
                if (oneSkuExtLotLocGroupInfo.Count == 0)
                {
                    return new List<LocGroupInvInfo>();
                }
                var locGroups = oneSkuExtLotLocGroupInfo.Select(n => n.LOC_GROUP).ToList();
                // Finds groups that are the destination of move-pick details with MOVE_STATUS_SC
                // 10; those groups are excluded from the result.
                var movingSql = "SELECT L.LOC_GROUP\r\n" +
                                "                                    FROM INV_MOVE_PICK_DETAIL MOVE\r\n" +
                                "                                    INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC \r\n" +
                                "                                    WHERE MOVE_STATUS_SC = 10 AND L.LOC_GROUP IN ('" + locGroups.GetSqlIn() + "')";
                var locGroupsInMoving = baseRepository.SqlQuery(movingSql);
                // The filter runs after the move exclusion, so a repository-backed filter such as
                // InvLocNotInEdge queries only the remaining groups; sorting by LOC_COUNT puts the
                // groups with the fewest locations first.
                return oneSkuExtLotLocGroupInfo.Where(n => locGroupsInMoving.Contains(n.LOC_GROUP) == false).Where(n => filter(n)).OrderBy(n => n.LOC_COUNT).ToList();
            }
            return new List<LocGroupInvInfo>();
        }

        /// <summary>
        /// At most one optimization succeeds per call. Pass 1 considers groups with up to two
        /// SKU/lot combinations. Pass 2 considers single-combination groups and is reached only
        /// when pass 1 completes nothing. Each pass loops: re-query, try each candidate, and on an
        /// exception add the group to failedlocGroups so the next query leaves it out, stopping
        /// when no candidate remains.
        /// </summary>
        public void OptimizeInvByInvMove(OptimizeInvInfo optimizeInvInfo)
        {
            this.optimizeInvInfo = optimizeInvInfo;
            List<string> failedlocGroups = new List<string>();
            // Errors from both passes; they surface only if nothing succeeds, because any success
            // returns before the final check.
            List<SyncResult> allSyncResults = new List<SyncResult>();

            // 一个库位组最多占7个库位，占用个数小于7可以优化
            if (optimizeInvInfo.Optimize1MaxLocUsedQty > 0m)
            {
                while (true)
                {
                    /*
                     * 优化方式1：自由库位 & 一个校验批一个SKU
                     * 库位组要求：
                     *      1. 库位状态为OK、可用
                     *      2. 库存一致，相同校验批、相同SKU，ALLOCATED_QTY = 0 AND HOLD_QTY = 0 AND PICKED_QTY=0 AND PUTAWAY_QTY = 0
                     *      3. 占用库位个数 <= optimize1MaxLocUsedQty
                     *      4. 库位组库位个数 校验批不同SKU相同
                     */
                    var oneSkuExtLotLocGroupInfo = GetOneSkuExtLotInfoInLocGroup(optimizeInvInfo.Optimize1MaxLocUsedQty, "2", optimizeInvInfo.LocCategory, 2, n => LpnCountInZone1And3(n))
                        .Where(n => !failedlocGroups.Contains(n.LOC_GROUP))
                        .ToList();
                    if (oneSkuExtLotLocGroupInfo.Count == 0)
                    {
                        break;
                    }

                    // 取出数量最少的库位组优化
                    foreach (var oneSkuExtLotLocGroup in oneSkuExtLotLocGroupInfo)
                    {
                        List<string> otherSkuLotLocIds = null;

                        // Splits the group into its per-combination lists, keeping the shorter in
                        // firstGroupLocIds and the other in otherSkuLotLocIds; e.g. "L1,L2|L3"
                        // gives first [L3] and other [L1,L2], equal lengths keep the first list
                        // first, and a single list leaves otherSkuLotLocIds null.
                        var locIds = oneSkuExtLotLocGroup.LOC_LIST.Split('|').ToList();
                        List<string> firstGroupLocIds = null;
                        foreach (var ids in locIds)
                        {
                            var strIds = ids.Split(',').ToList();
                            if (firstGroupLocIds == null)
                            {
                                firstGroupLocIds = strIds;
                                continue;
                            }
                            if (firstGroupLocIds.Count > strIds.Count)
                            {
                                otherSkuLotLocIds = firstGroupLocIds;
                                firstGroupLocIds = strIds;
                            }
                            else
                            {
                                otherSkuLotLocIds = strIds;
                            }
                        }
                        var locs = baseRepository.GetByQuery<location>(n => firstGroupLocIds.Contains(n.LOC));
                        List<location> otherLocs = null;
                        if (otherSkuLotLocIds != null)
                        {
                            otherLocs = baseRepository.GetByQuery<location>(n => otherSkuLotLocIds.Contains(n.LOC));
                        }
                        else
                        {
                            otherLocs = new List<location>();
                        }

                        var locCount = locs.Count;
                        // This throw sits outside the try blocks, so it is not recorded against
                        // the group and ends the whole call.
                        if (locCount == 0)
                        {
                            throw new BusinessException(string.Format(C.R("Processor_Customized_yy_000005"), C.R("LOC"), string.Join(",", firstGroupLocIds)));
                        }

                        // The shorter list goes to OptimizeInv1 first, and only when it has at
                        // most 7 locations; success ends the call, while an exception marks the
                        // group failed and still lets the swapped attempt below run.
                        try
                        {
                            /*库位序列大于7的，直接跳过*/
                            if (locCount <= 7)
                            {
                                OptimizeInv1(locs, otherLocs);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            failedlocGroups.Add(oneSkuExtLotLocGroup.LOC_GROUP);
                            allSyncResults.Add(new SyncResult { DATA_ID = oneSkuExtLotLocGroup.LOC_GROUP, ERROR_MSG = ex.Message });
                        }

                        // Retries with the two lists swapped when the other combination has 1 to 7
                        // locations; the Contains check keeps the group from being listed twice in
                        // failedlocGroups.
                        if (otherLocs.Count > 0 && otherLocs.Count <= 7)
                        {
                            try
                            {
                                OptimizeInv1(otherLocs, locs);
                                return;
                            }
                            catch (Exception ex)
                            {
                                if (!failedlocGroups.Contains(oneSkuExtLotLocGroup.LOC_GROUP))
                                    failedlocGroups.Add(oneSkuExtLotLocGroup.LOC_GROUP);
                                allSyncResults.Add(new SyncResult { DATA_ID = oneSkuExtLotLocGroup.LOC_GROUP, ERROR_MSG = ex.Message });
                            }
                        }
                    }
                }
            }
            #region 第一组不可优化
            // 优化残余
            // 此方案可能会导致两个第二面的库位组合并为一个库位组，导致两个库位组不可优化
            // 一个库位组最多占7个库位，占用个数小于7可以优化
            if (optimizeInvInfo.Optimize2MaxLocUsedQty > 0)
            {
                // Pass 2 starts with a fresh exclusion list, so groups that failed in pass 1 can
                // be tried again, while allSyncResults keeps the pass-1 errors.
                failedlocGroups = new List<string>();

                while (true)
                {
                    /*
                    * 优化方式2：库位组条件1. 占用库位个数一致； 2. 不占用靠近边沿的库位 --> 找个库位数量最少的优化
                    * 主要是优化第二面的库区
                    */
                    var oneSkuExtLotLocGroupInfo2 = GetOneSkuExtLotInfoInLocGroup(optimizeInvInfo.Optimize2MaxLocUsedQty, "2", optimizeInvInfo.LocCategory, 1, n => InvLocNotInEdge(n))
                        .Where(n => !failedlocGroups.Contains(n.LOC_GROUP))
                        .ToList();
                    if (oneSkuExtLotLocGroupInfo2.Count == 0)
                    {
                        break;
                    }
                    foreach (var info in oneSkuExtLotLocGroupInfo2)
                    {
                        // Pass 2 asks for single-combination groups, so LOC_LIST contains no '|'
                        // and is a plain comma-separated list.
                        var locIds = info.LOC_LIST.Split(',').ToList();
                        var locs = baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC));
                        try
                        {
                            OptimizeInv2(locs);
                            return;
                        }
                        catch (Exception ex)
                        {
                            failedlocGroups.Add(info.LOC_GROUP);
                            allSyncResults.Add(new SyncResult { DATA_ID = info.LOC_GROUP, ERROR_MSG = ex.Message });
                        }
                    }
                }
            }
            #endregion

            if (allSyncResults.Count > 0)
            {
                // Reports every failure as a "group:message" entry, with entries joined by commas.
                throw new BusinessException(string.Join(",", allSyncResults.Select(n => $"{n.DATA_ID}:{n.ERROR_MSG}")));
            }
        }

        /// <summary>
        /// 第二面库存的库位没有边沿库位
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        bool InvLocNotInEdge(LocGroupInvInfo info)
        {
            // True when none of the group's locations has a PT_LOGICAL_LOC that, converted to
            // decimal, matches IsIn(1, 26); the list is split on commas only, which fits the
            // single-combination groups of pass 2.
            var locIds = info.LOC_LIST.Split(',');
            return baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC))
                .Any(n => Convert.ToDecimal(n.PT_LOGICAL_LOC).IsIn(1, 26)) == false;
        }
        /// <summary>
        /// Accepts a group when at least one of its combinations spans at most 7 locations, e.g.
        /// "L1,...,L8|L9" passes through its second list; a single-combination group passes when
        /// LOC_COUNT is at most 7, and a zero count never passes.
        /// </summary>
        bool LpnCountInZone1And3(LocGroupInvInfo info)
        {
            if (info.LOC_COUNT == 0)
            {
                return false;
            }
            if (info.LOC_LIST.Contains("|"))
            {
                foreach (var ids in info.LOC_LIST.Split('|'))
                {
                    if (ids.Split(',').Length <= 7)
                    {
                        return true;
                    }
                }
                return false;
            }
            return info.LOC_COUNT <= 7;
        }

        /// <summary>
        /// 组装LOC的移库信息
        /// </summary>
        /// <param name="inv"></param>
        /// <returns></returns>
        private PutawayLocInfo GetPutawayLocInfo(inv_lot_loc_lpn_case inv)
        {
            // A null inventory row yields null rather than an exception.
            if (inv == null)
            {
                return null;
            }
            var lotAttr = baseRepository.Get<lot_attribute>(n => n.LOT == inv.LOT, false);
            if (lotAttr == null)
            {
                // A missing lot attribute raises a business error that names the lot.
                throw new BusinessException(string.Format(C.R("Processor_Customized_yy_000005"), C.R("LOT"), inv.LOT));
            }
            // Combines owner and SKU from the inventory row with its lot attribute mapped to
            // LotAttributeDTO.
            return new PutawayLocInfo { OwnerId = inv.OWNER_ID, SkuId = inv.SKU_ID, Lot = WmsAutoMapper.Mapper.Map<lot_attribute, LotAttributeDTO>(lotAttr) };
        }
    }
}
