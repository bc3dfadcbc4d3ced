/*
 * Helpers for receiving and inventory consolidation in a warehouse service, working through the
 * repository and unit of work given to the constructor. OptimizeInvByInvMove stores its settings
 * in a field. It then repeatedly asks GetOneSkuExtLotInfoInLocGroup for location groups in column
 * "2" that hold few SKU/external-lot combinations, have no pending quantities and no open moves
 * into them. It passes their locations to OptimizeInv1 or OptimizeInv2, with LpnCountInZone1And3
 * and InvLocNotInEdge narrowing the candidates. A call ends after the first successful
 * optimisation, and failures are collected per group and thrown together. Other members find an
 * open putaway for an LPN and build putaway lookup data from an inventory row's lot.
 */
using SCM.Contract.Cloud.Report;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Receiving;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EXTOOL;
using Quantum.FrameWorkCore.Tool.Filter;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.Common.Processor.Customized.Jalvovik
{
    public partial class JalvovikReceivingService : BaseService
    {
        Quantum.Framework.IWmsWorkContext unity;
        Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase  baseRepository;
        public JalvovikReceivingService(
            Quantum.Framework.IWmsWorkContext unity,
            Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork,
            Quantum.FrameWorkCore.EFEx.CrudRepositoryBase baseRepository
        )
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.baseRepository = baseRepository;

        }

        string _receiptType;

        List<string> _statusList;
        /// <summary>
        /// Clears only the cached receipt id list; the other receiving fields keep their values.
        /// </summary>
        void Reset()
        {
            _receiptIds = null;
        }
        string _lpnId;

        string _loc;



        BaseInfoService _baseinfoService;


        List<string> _receiptIds = null;

        decimal _receivingQty;


        /// <summary>
        /// Looks up a putaway detail sourced from RECEIPT_DETAIL_HISTORY for the LPN in _lpnId with
        /// status New or Processing, so _lpnId must be assigned before calling;
        /// CheckIsProcessPutaway treats a null result as no open putaway.
        /// </summary>
        SCM.WMS7.Model.Models.putaway_detail GetNoPutaway()
        {
            List<int> noPutawayStatus = new List<int>() { PutawayStatus.New, PutawayStatus.Processing };
            var putawayDetail = baseRepository.Get<SCM.WMS7.Model.Models.putaway_detail>(n => n.FROM_TABLE == "RECEIPT_DETAIL_HISTORY" && n.LPN_ID == _lpnId && noPutawayStatus.Contains(n.PT_STATUS_SC), false);
            return putawayDetail;
        }


        bool CheckIsProcessPutaway(SCM.WMS7.Model.Models.putaway_detail putawayDetail)
        {
            return putawayDetail != null;
        }

        /// <summary>
        /// Returns location groups in the given category and column that hold at most skuExtLotQty
        /// SKU/external-lot combinations, use at most maxLocUsedQty locations, carry no allocated,
        /// held, picked or putaway quantity and are not the target of an open move. The list is
        /// sorted by location count, fewest first. It reads the optimizeInvInfo field, so
        /// OptimizeInvByInvMove must set it first.
        /// </summary>
        List<LocGroupInvInfo> GetOneSkuExtLotInfoInLocGroup(decimal maxLocUsedQty, string zone, string locCategory, decimal skuExtLotQty, Func<LocGroupInvInfo, bool> filter)
        {
            var sqlParams = new { locCategory, zone, skuExtLotQty };
            // The inner query counts distinct locations per group, SKU and external lot. The outer
            // query sums those counts per group and joins each combination's comma list with '|',
            // so a location holding two combinations is counted twice.
            var allInvSqlFormat = @"SELECT LOC_GROUP,SUM(LOC_COUNT) AS LOC_COUNT,GROUP_CONCAT(LOC_LIST SEPARATOR  '|') AS LOC_LIST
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
                                HAVING COUNT(1) <= @skuExtLotQty";

            var allInv = baseRepository.SqlQuery<LocGroupInvInfo>(allInvSqlFormat, sqlParams);

            // Same shape as the first query, but it drops stocked rows with any pending quantity
            // and every location that has such a row anywhere, so a group's count shrinks when any
            // of its locations is busy.
            var noPendingInvSqlFormat = @"SELECT LOC_GROUP,SUM(LOC_COUNT) AS LOC_COUNT,GROUP_CONCAT(LOC_LIST SEPARATOR  '|') AS LOC_LIST
                                FROM
                                (
                                SELECT L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT,COUNT(DISTINCT L.LOC) AS LOC_COUNT,GROUP_CONCAT(DISTINCT L.LOC) AS LOC_LIST
                                FROM `inv_lot_loc_lpn_case` INV
                                INNER JOIN LOCATION  L ON INV.LOC = L.LOC 
                                INNER JOIN lot_attribute LOT ON INV.LOT = LOT.LOT
                                WHERE INV.INV_QTY > 0  AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK'  AND L.LOC_CATEGORY_SC = @locCategory AND `COLUMN` = @zone
                                AND INV.`ALLOCATED_QTY` = 0 AND INV.`HOLD_QTY` = 0 AND INV.`PICKED_QTY`=0 AND INV.`PUTAWAY_QTY` = 0
                                AND NOT EXISTS (SELECT 1 FROM `inv_lot_loc_lpn_case` P WHERE P.LOC = L.LOC AND P.INV_QTY > 0 AND (P.`ALLOCATED_QTY` <> 0 OR P.`HOLD_QTY` <> 0 OR P.`PICKED_QTY` <> 0 OR P.`PUTAWAY_QTY` <> 0))
                                GROUP BY L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT
                                ) AS LOC_GROUP_INV
                                GROUP BY LOC_GROUP
                                HAVING COUNT(1) <= @skuExtLotQty";

            var noPendingInv = baseRepository.SqlQuery<LocGroupInvInfo>(noPendingInvSqlFormat, sqlParams);
            List<LocGroupInvInfo> extraInfo = new List<LocGroupInvInfo>();
            foreach (var info in allInv)
            {
                var noPendingInfo = noPendingInv.FirstOrDefault(n => n.LOC_GROUP == info.LOC_GROUP);
                // A group is discarded if it vanished from the clean query or its count changed.
                // For example, 3 locations in total but only 2 clean means one location is busy.
                // It is also discarded when it exceeds the allowed number of locations; with
                // maxLocUsedQty 10, a group using 12 is dropped.
                if (noPendingInfo == null || info.LOC_COUNT != noPendingInfo.LOC_COUNT || info.LOC_COUNT > maxLocUsedQty)
                {
                    extraInfo.Add(info);
                }
            }
            if (extraInfo.Count > 0)
            {
                allInv.RemoveAll(extraInfo);
            }
            if (allInv.Count > 0)
            {

                // An optional list of groups in the settings limits the search to those groups; an
                // empty or null list means no limit.
                if (optimizeInvInfo.LocGroups != null && optimizeInvInfo.LocGroups.Count > 0)
                {
                    allInv = allInv.Where(n => optimizeInvInfo.LocGroups.Contains(n.LOC_GROUP)).ToList();
                }
                if (allInv.Count == 0)
                {
                    return new List<LocGroupInvInfo>();
                }
                var locGroups = allInv.Select(n =>  n.LOC_GROUP).ToList();
                // Group names are placed into the IN clause through GetSqlIn; move lines with
                // status 10 whose target location lies in a candidate group exclude that group.
                var movingPendingFormat = $@"SELECT L.LOC_GROUP
                                    FROM INV_MOVE_PICK_DETAIL MOVE
                                    INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC 
                                    WHERE MOVE_STATUS_SC = 10 AND L.LOC_GROUP IN ('{locGroups.GetSqlIn()}')";
                var locGroupsInMoving = baseRepository.SqlQuery(movingPendingFormat, new object[] { });
                // The caller's filter runs last, so it only sees groups that passed every query
                // check.
                return allInv.Where(n => !locGroupsInMoving.Contains(n.LOC_GROUP)).Where(n=> filter(n)).OrderBy(n => n.LOC_COUNT).ToList();
            }
            return new List<LocGroupInvInfo>();
        }

        /// <summary>
        /// Settings of the current OptimizeInvByInvMove call, read later by
        /// GetOneSkuExtLotInfoInLocGroup.
        /// </summary>
        OptimizeInvInfo  optimizeInvInfo;

        /// <summary>
        /// Runs two optional passes and returns as soon as one group is optimised. Groups that fail
        /// are remembered so the repeated search skips them, and each pass ends when no candidates
        /// remain. If the passes finish with recorded failures, all of them are thrown in one
        /// BusinessException.
        /// </summary>
        public void OptimizeInvByInvMove(OptimizeInvInfo optimizeInvInfo)
        {
            this.optimizeInvInfo = optimizeInvInfo;
            List<string> failedlocGroups = new List<string>();
            List<SyncResult> results = new List<SyncResult>();
            if (optimizeInvInfo.Optimize1MaxLocUsedQty > 0)
            {
                while (true)
                {
                    // Pass one looks at groups with up to two SKU/lot combinations in which at
                    // least one combination spans no more than 15 locations.
                    List<LocGroupInvInfo> skuInfos = GetOneSkuExtLotInfoInLocGroup(optimizeInvInfo.Optimize1MaxLocUsedQty, "2", optimizeInvInfo.LocCategory, 2, LpnCountInZone1And3).Where(n => !failedlocGroups.Contains(n.LOC_GROUP)).ToList();
                    if (skuInfos.Count == 0)
                    {
                        break;
                    }
                    foreach (var info in skuInfos)
                    {
                        // Splits LOC_LIST into one comma list per combination and keeps the
                        // shorter list in locIds and the other in otherSkuLotLocIds. For example,
                        // "A1,A2,A3|B1" ends with locIds [B1] and otherSkuLotLocIds [A1,A2,A3].
                        // With a single combination otherSkuLotLocIds stays null.
                        var grListTemp = info.LOC_LIST.Split('|').ToList();
                        List<string> locIds = null;
                        List<string> otherSkuLotLocIds = null;

                        foreach (var gb in grListTemp)
                        {
                            var gbArrTemp = gb.Split(',').ToList();
                            if (locIds == null)
                            {
                                locIds = gbArrTemp;
                            }
                            else
                            {
                                if (locIds.Count > gbArrTemp.Count)
                                {
                                    otherSkuLotLocIds = locIds;
                                    locIds = gbArrTemp;
                                }
                                else
                                {
                                    otherSkuLotLocIds = gbArrTemp;
                                }
                            }
                        }
                        var locations = baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC));
                        List<location> otherLocations = null;

                        if (otherSkuLotLocIds != null)
                        {
                            otherLocations = baseRepository.GetByQuery<location>(n => otherSkuLotLocIds.Contains(n.LOC));
                        }
                        else
                        {
                            otherLocations = new List<location>();
                        }
                        if (locations.Count == 0)
                        {
                            // This throw is outside the try blocks, so it stops the whole call
                            // rather than marking the group as failed.
                            throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("LOC"), string.Join(",", locIds)));
                        }
                        try
                        {
                            // The first attempt moves the smaller set only when it spans 15
                            // locations or fewer, matching the limit used by LpnCountInZone1And3.
                            if (locations.Count <= 15)
                            {
                                OptimizeInv1(locations, otherLocations);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            failedlocGroups.Add(info.LOC_GROUP);
                            results.Add(new SyncResult() { DATA_ID = info.LOC_GROUP, ERROR_MSG = ex.Message });
                        }
                        // If the first attempt failed or was skipped, the other combination is
                        // tried in the opposite direction when it spans between 1 and 15
                        // locations; the group is added to the failed list only once.
                        if (otherLocations.Count > 0 && otherLocations.Count <= 15)
                        {
                            try
                            {
                                OptimizeInv1(otherLocations, locations);
                                return;
                            }
                            catch (Exception ex)
                            {
                                if (!failedlocGroups.Contains(info.LOC_GROUP))
                                {
                                    failedlocGroups.Add(info.LOC_GROUP);
                                }
                                results.Add(new SyncResult() { DATA_ID = info.LOC_GROUP, ERROR_MSG = ex.Message });
                            }
                        }

                    }
                }
            }

            if (optimizeInvInfo.Optimize2MaxLocUsedQty > 0)
            {
                // Failures from pass one are forgotten, so pass two may retry those groups.
                failedlocGroups = new List<string>();
                while (true)
                {
                    // Pass two looks at groups holding a single SKU/lot combination whose
                    // locations all pass InvLocNotInEdge.
                    List<LocGroupInvInfo> skuInfos = GetOneSkuExtLotInfoInLocGroup(optimizeInvInfo.Optimize2MaxLocUsedQty, "2", optimizeInvInfo.LocCategory, 1, InvLocNotInEdge).Where(n => !failedlocGroups.Contains(n.LOC_GROUP)).ToList();
                    if (skuInfos.Count == 0)
                    {
                        break;
                    }
                    foreach (var info in skuInfos)
                    {
                        // With one combination LOC_LIST has no '|', so splitting on commas gives
                        // the group's locations directly.
                        var locIds = info.LOC_LIST.Split(',').ToList();
                        var locations = baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC));
                        try
                        {
                            OptimizeInv2(locations);
                            return;
                        }
                        catch (Exception ex)
                        {
                            failedlocGroups.Add(info.LOC_GROUP);
                            results.Add(new SyncResult() { DATA_ID = info.LOC_GROUP, ERROR_MSG = ex.Message });
                        }
                    }
                }
            }
            if (results.Count > 0)
            {
                // Each failure is reported as "group:message", joined with commas; a successful
                // optimisation returns earlier and skips this.
                throw new BusinessException(string.Join(",", results.Select(n => $"{n.DATA_ID}:{n.ERROR_MSG}")));
            }
        }

        /// <summary>
        /// Loads the group's locations and rejects the group if any of them has a PT_LOGICAL_LOC
        /// value for which IsIn(1, 28) holds.
        /// </summary>
        bool InvLocNotInEdge(LocGroupInvInfo info)
        {
            string[] locIds = info.LOC_LIST.Split(',');
            var locations = baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC));
            return !locations.Any(n => Convert.ToDecimal(n.PT_LOGICAL_LOC).IsIn(1, 28));
        }

        /// <summary>
        /// Accepts a group when it has locations and at least one SKU/lot combination spans 15
        /// locations or fewer. For example, "A1,...,A20|B1,B2" passes because of the B list, while
        /// a single list of 16 locations fails.
        /// </summary>
        bool LpnCountInZone1And3(LocGroupInvInfo info)
        {
            if (info.LOC_COUNT == 0)
            {
                return false;
            }
            if (info.LOC_LIST.Contains("|"))
            {
                var arrs = info.LOC_LIST.Split('|');
                foreach (var arr in arrs)
                {
                    if (arr.Split(',').Length <= 15)
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                return info.LOC_COUNT <= 15;
            }
        }

        /// <summary>
        /// Builds the owner, SKU and mapped lot attributes for a putaway lookup from an inventory
        /// row; it returns null for a null row and throws a BusinessException when the row's lot
        /// has no lot_attribute record.
        /// </summary>
        SCM.WMS7.DTO.Api.PutawayLocInfo GetPutawayLocInfo(SCM.WMS7.Model.Models.inv_lot_loc_lpn_case inv)
        {
            if (inv == null)
            {
                return null;
            }
            var lot = baseRepository.Get<SCM.WMS7.Model.Models.lot_attribute>(n => n.LOT == inv.LOT, false);
            if (lot == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("LOT"), inv.LOT));
            }
            return new SCM.WMS7.DTO.Api.PutawayLocInfo()
            {
                OwnerId = inv.OWNER_ID,
                SkuId = inv.SKU_ID,
                Lot = WmsAutoMapper.Mapper.Map<lot_attribute, LotAttributeDTO>(lot),
            };
        }



       

        /// <summary>
        /// Row shape for the location-group queries: LOC_COUNT is the summed per-combination
        /// location count, and LOC_LIST holds the comma-separated locations of each combination
        /// joined by '|'.
        /// </summary>
        class LocGroupInvInfo
        {
            public string LOC_GROUP { get; set; }
            public int LOC_COUNT { get; set; }
            public string LOC_LIST { get; set; }
        }
    }
}
