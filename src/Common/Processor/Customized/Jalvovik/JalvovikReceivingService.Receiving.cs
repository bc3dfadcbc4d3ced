/*
 * Handles two jobs: receiving a pallet against a single-line receipt, and consolidating inventory
 * by moving stock between location groups. For receiving, SetReceivingParam stores the receipt
 * type, statuses, LPN, location and quantity, and Receiving then uses them to pick a receipt line
 * and post it through InboundInfoService. For consolidation, OptimizeInvByInvMove stores its
 * settings in optimizeInvInfo, finds candidate location groups with raw SQL, asks a
 * putaway-location processor for a target slot, and creates and allocates an inventory move order
 * inside a transaction. The private helpers read that shared field, so they only work after
 * OptimizeInvByInvMove has set it.
 */
using AutoMapper.Internal;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Customized.Jalvovik
{
    public class JalvovikReceivingService : BaseService
    {
        #region  属性

        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private CrudRepositoryBase baseRepository;

        /// <summary>
        /// Receiving filters, set by SetReceivingParam; Receiving and both search methods read them
        /// without checking, so SetReceivingParam must be called first.
        /// </summary>
        private string _receiptType;
        private List<string> _statusList;
        private string _lpnId;
        private string _loc;
        private BaseInfoService _baseinfoService;
        /// <summary>
        /// Receipt ids found by Receiving; SearchReceiptDetail builds its IN filter from this list,
        /// so it stays null until Receiving has found receipts.
        /// </summary>
        private List<string> _receiptIds;
        private decimal _receivingQty;
        /// <summary>
        /// Consolidation settings, assigned at the start of OptimizeInvByInvMove and read by the
        /// group query, OptimizeInv1, OptimizeInv2 and the move-order builder.
        /// </summary>
        private OptimizeInvInfo optimizeInvInfo;
        #endregion

        #region 构造函数

        public JalvovikReceivingService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase baseRepository) : base()
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.baseRepository = baseRepository;
        }
        #endregion

        #region 对外函数
        public void SetReceivingParam(string receiptType, List<string> StatusList, string lpnId, string loc, decimal receivingQty)
        {
            _receiptType = receiptType;
            _statusList = StatusList;
            _lpnId = lpnId;
            _loc = loc;
            _receivingQty = receivingQty;

            // BaseInfoService is resolved here and kept in a field, but the search methods resolve
            // their own instance when they run.
            _baseinfoService = unity.Resolve<BaseInfoService>();
            // Clears the receipt ids left over from an earlier call, so each run finds receipts
            // again with the new filters.
            Reset();
        }

        private void Reset()
        {
            _receiptIds = null;
        }

        /// <summary>
        /// Receives one LPN and returns a GUID. If the LPN already has an open putaway, it returns
        /// that putaway's source GUID and posts nothing, so a repeated call does not receive the
        /// pallet twice.
        /// </summary>
        public string Receiving()
        {
            //判断容器是否已上架中或已上架
            var putaway = GetNoPutaway();
            if (CheckIsProcessPutaway(putaway))
            {
                return putaway.FROM_GUID;
            }

            var receipts = SearchReceipt();
            if (receipts.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000006"), _receiptType, string.Join(",", _statusList)));
            }

            // Kept in the field because SearchReceiptDetail takes its RECEIPT_ID filter from it.
            _receiptIds = receipts.Select(n => n.RECEIPT_ID).ToList();
            var receiptDetails = SearchReceiptDetail();
            if (receiptDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000007"), _receiptType, string.Join(",", _statusList)));
            }

            var cntList = receiptDetails.GroupBy(n => n.RECEIPT_ID).Select(g => new { RECEIPT_ID = g.Key, Count = g.Count() }).Where(n => n.Count == 1).ToList();
            if (cntList.Count() == 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000008"), _receiptType, string.Join(",", _statusList)));
            }
            // Several single-line receipts can qualify; the first one in the order the search
            // returned is used.
            var receiptId = cntList.First().RECEIPT_ID;
            var detail = receiptDetails.First(n => n.RECEIPT_ID == receiptId);

            // Reads the full view row for the chosen line, so the DTOs built from it carry every
            // column the view has.
            var receiptDetailDTO = baseRepository.Get<v_receipt_detail_list>(n => n.RECEIPT_ID == detail.RECEIPT_ID && n.LINE_ID == detail.LINE_ID);
            var receiptDetailHistoryEditDTO = new ReceiptDetailHistoryEditDTO();
            var receiptDetailEditDTO = new ReceiptDetailEditDTO();
            //返给前端供打印标签用
            AutoMapperTool.Map(receiptDetailDTO, receiptDetailEditDTO);
            // Map returns the filled destination, and that object is kept. The history DTO then
            // gets the LPN, location and quantity from SetReceivingParam in place of the line's
            // own values.
            receiptDetailHistoryEditDTO = AutoMapperTool.Map(receiptDetailEditDTO, receiptDetailHistoryEditDTO);
            receiptDetailHistoryEditDTO.LPN_ID = _lpnId;
            receiptDetailHistoryEditDTO.LOC = _loc;
            receiptDetailHistoryEditDTO.RECEIVED_QTY = _receivingQty;

            // The lot attributes are built in two steps: the edit DTO is mapped onto a new
            // receipt_detail_lot, and that is mapped onto a LotAttributeDTO. ManualReceiving
            // returns a string, and an empty string means no problem.
            var orderId = unity.Resolve<InboundInfoService>().ManualReceiving(unity, receiptDetailHistoryEditDTO,
                AutoMapperTool.Map<receipt_detail_lot, LotAttributeDTO>(AutoMapperTool.Map(receiptDetailEditDTO, new receipt_detail_lot()), new LotAttributeDTO()),
                detail.RECEIPT_ID, detail.LINE_ID);

            //收货验证有问题
            if (!string.IsNullOrWhiteSpace(orderId))
            {
                // A non-empty result that contains either of these two resource keys is only
                // logged and receiving counts as done. Any other text throws, which aborts the
                // call.
                if (orderId.IndexOf("Processor_Customized_Jalvovik_000009") > -1 || orderId.IndexOf("Processor_Customized_Jalvovik_000010") > -1)
                {
                    LogEx.LogInfo(string.Format(C.R("Processor_Customized_Jalvovik_000011"), receiptId, orderId));
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000012"), receiptId, orderId));
                }
            }
            // The same GUID is returned on success; a later call for this LPN takes the
            // early-return path once an open putaway exists.
            return receiptDetailHistoryEditDTO.GUID;
        }

        /// <summary>
        /// 查询单据
        /// </summary>
        /// <returns></returns>
        public List<VReceiptListQueryDTO> SearchReceipt()
        {
            // Fetches up to 9999 receipts for the current warehouse whose type equals _receiptType
            // and whose status is in _statusList.
            var conditions = new List<ConditionItem>();
            //单据类型
            conditions.Add(new ConditionItem("RECEIPT_TYPE_SC", QueryMethod.Equal, _receiptType));
            //单据状态
            conditions.Add(new ConditionItem("RECEIPT_STATUS_SC", QueryMethod.IN, _statusList.ToArray()));

            //获取单据信息
            var parameters = CommonMethod.BuildSearchParameters(9999, conditions.ToArray());
            // A new BaseInfoService is resolved on each call; the _baseinfoService field is not
            // used here.
            return unity.Resolve<BaseInfoService>().GetReceiptListByQuery(parameters, CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// 查询单据明细
        /// </summary>
        /// <returns></returns>
        public List<ReceiptDetailQueryDTO> SearchReceiptDetail()
        {
            // Fetches up to 9999 detail lines across every receipt id in _receiptIds. The list
            // must be filled first; after Reset it is null.
            var conditions = new List<ConditionItem>();
            //单单ID
            conditions.Add(new ConditionItem("RECEIPT_ID", QueryMethod.IN, _receiptIds.ToArray()));

            //获取单据明细数据
            var parameters = CommonMethod.BuildSearchParameters(9999, conditions.ToArray());
            return unity.Resolve<BaseInfoService>().SearchReceiptDetail(parameters, false, true);
        }

        #endregion

        #region 内部函数
        /// <summary>
        /// Looks for a putaway detail created from receipt history for the current LPN whose status
        /// is New or Processing. Completed putaways are ignored, so a fully put-away LPN can be
        /// received again.
        /// </summary>
        private putaway_detail GetNoPutaway()
        {
            //未上架的状态：新增、上架中
            var noPutawayStatus = new List<int>() { PutawayStatus.New, PutawayStatus.Processing };

            /*默认查询单据入库的单 */
            var putaway = baseRepository.Get<putaway_detail>(n => n.FROM_TABLE == "RECEIPT_DETAIL_HISTORY" && n.LPN_ID == _lpnId && noPutawayStatus.Contains(n.PT_STATUS_SC));

            // Get returns one match or null, and null means no open putaway.
            return putaway;
        }

        private bool CheckIsProcessPutaway(putaway_detail putawayDetail)
        {
            return putawayDetail != null;
        }

        #endregion

        /// <summary>
        /// Row shape for the group query. LOC_COUNT adds up the distinct locations of each SKU and
        /// external-lot pair in the group, and LOC_LIST holds one comma-separated list per pair,
        /// joined by '|'.
        /// </summary>
        private class LocGroupInvInfo
        {
            public string LOC_GROUP { get; set; }

            public int LOC_COUNT { get; set; }

            public string LOC_LIST { get; set; }
        }
        /// <summary>
        /// Finds location groups in one COLUMN (zone) and location category that hold at most
        /// skuExtLotQty SKU and external-lot pairs. A group survives only if none of its stocked
        /// locations has allocated, held, picked or putaway quantity, and its location count is
        /// within maxLocUsedQty. Results are ordered by fewest locations.
        /// </summary>
        private List<LocGroupInvInfo> GetOneSkuExtLotInfoInLocGroup(decimal maxLocUsedQty, string zone,string locCategory, decimal skuExtLotQty,Func<LocGroupInvInfo,bool> filter)
        {
            List<LocGroupInvInfo> locGroups1 = null;

            // Counts every stocked location in active, OK locations. The inner query gives one row
            // per group, SKU and external lot; the outer query sums them per group, and HAVING
            // limits how many such pairs the group has.
            var sql = @"SELECT LOC_GROUP,SUM(LOC_COUNT) AS LOC_COUNT,GROUP_CONCAT(LOC_LIST SEPARATOR  '|') AS LOC_LIST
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
            locGroups1 = baseRepository.SqlQuery<LocGroupInvInfo>(sql, new { locCategory, zone, skuExtLotQty });


            // Same query with one extra rule: only stock with no allocated, held, picked or
            // putaway quantity counts.
            sql = @"SELECT LOC_GROUP,SUM(LOC_COUNT) AS LOC_COUNT,GROUP_CONCAT(LOC_LIST SEPARATOR  '|') AS LOC_LIST
                                FROM
                                (
                                SELECT L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT,COUNT(DISTINCT L.LOC) AS LOC_COUNT,GROUP_CONCAT(DISTINCT L.LOC) AS LOC_LIST
                                FROM `inv_lot_loc_lpn_case` INV
                                INNER JOIN LOCATION  L ON INV.LOC = L.LOC 
                                INNER JOIN lot_attribute LOT ON INV.LOT = LOT.LOT
                                WHERE INV.INV_QTY > 0  AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK'  AND L.LOC_CATEGORY_SC = @locCategory AND `COLUMN` = @zone
                                AND INV.`ALLOCATED_QTY` = 0 AND INV.`HOLD_QTY` = 0 AND INV.`PICKED_QTY`=0 AND INV.`PUTAWAY_QTY` = 0
                                GROUP BY L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT
                                ) AS LOC_GROUP_INV
                                GROUP BY LOC_GROUP
                                HAVING COUNT(1) <= @skuExtLotQty";

            var locGroups2 = baseRepository.SqlQuery<LocGroupInvInfo>(sql, new { locCategory, zone, skuExtLotQty });

            // A group is dropped when it is missing from the strict query or its count differs,
            // since that means some of its stock is busy. Example: 10 locations in the first query
            // and 9 in the second means one is busy, so the group is dropped. It is also dropped
            // above maxLocUsedQty.
            var deleted = new List<LocGroupInvInfo>();
            //侧同一巷道的库存数太多则忽略
            foreach (var info in locGroups1)
            {
                var matched = locGroups2.FirstOrDefault(n => n.LOC_GROUP == info.LOC_GROUP);
                if (matched == null || info.LOC_COUNT != matched.LOC_COUNT || info.LOC_COUNT > maxLocUsedQty)
                {
                    deleted.Add(info);
                }
            }
            if (deleted.Count > 0)
            {
                locGroups1.RemoveAll(deleted);
            }

            if (locGroups1.Count > 0)
            {
                // An empty or null LocGroups setting means no group whitelist.
                if (optimizeInvInfo.LocGroups != null && optimizeInvInfo.LocGroups.Count > 0)
                {
                    locGroups1 = locGroups1.Where(n => optimizeInvInfo.LocGroups.Contains(n.LOC_GROUP)).ToList();
                }
                if (locGroups1.Count == 0)
                {
                    return new List<LocGroupInvInfo>();
                }
                var locGroups = locGroups1.Select(n => n.LOC_GROUP).ToList();
                // Finds the groups that are already the target of a move pick detail with
                // MOVE_STATUS_SC 10. The group names are placed straight into the SQL text through
                // GetSqlIn, not passed as parameters.
                string sql2 = $@"SELECT L.LOC_GROUP
                                    FROM INV_MOVE_PICK_DETAIL MOVE
                                    INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC 
                                    WHERE MOVE_STATUS_SC = 10 AND L.LOC_GROUP IN ('{CommonMethod.GetSqlIn(locGroups)}')";
                var locGroupsInMoving = baseRepository.SqlQuery(sql2);
                // Drops groups that are move targets, then applies the caller's filter, then sorts
                // by LOC_COUNT ascending so the smallest groups are tried first.
                return locGroups1.Where(n => !locGroupsInMoving.Contains(n.LOC_GROUP)).Where(n => filter.Invoke(n)).OrderBy(n => n.LOC_COUNT).ToList();
            }
            else
            {
                return new List<LocGroupInvInfo>();
            }
        }

        /// <summary>
        /// Filter for single-pair groups. LOC_LIST is split on ',' only, which fits because the
        /// caller asks for at most one pair, so no '|' occurs. A group is rejected if any of its
        /// locations has PT_LOGICAL_LOC 1 or 28.
        /// </summary>
        private bool InvLocNotInEdge(LocGroupInvInfo info)
        {
            string[] locIds = info.LOC_LIST.Split(',');
            var locations = baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC));
            return !locations.Any(n => Convert.ToDecimal(n.PT_LOGICAL_LOC).IsIn(new decimal[] { 1, 28 }));
        }

        /// <summary>
        /// Accepts a group when at least one SKU and external-lot pair occupies 15 locations or
        /// fewer. Example: "A1,A2|B1,...,B20" passes because the first pair has 2. A group with no
        /// '|' is judged on LOC_COUNT alone.
        /// </summary>
        private bool LpnCountInZone1And3(LocGroupInvInfo info)
        {
            if (info.LOC_COUNT == 0)
            {
                return false;
            }
            if (info.LOC_LIST.Contains("|"))
            {
                var locIdList = info.LOC_LIST.Split('|');
                foreach (var item in locIdList)
                {
                    var comboLocIds = item.Split(',').ToList();
                    if (comboLocIds.Count <= 15)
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
        /// Runs up to two consolidation passes, each enabled by a positive max-location setting.
        /// Each pass loops: find candidates, try them in order, and return after the first move
        /// order that succeeds, so one call creates at most one order. Groups that fail go into a
        /// skip list until no candidates remain.
        /// </summary>
        public void OptimizeInvByInvMove(OptimizeInvInfo optimizeInvInfo)
        {
            this.optimizeInvInfo = optimizeInvInfo;
            List<string> failedlocGroups = new List<string>();
            List<SyncResult> errors = new List<SyncResult>();
            if (optimizeInvInfo.Optimize1MaxLocUsedQty > 0)
            {
                while (true)
                {
                    //1优先把少于15货位的移到2个货位的紧挨着的巷道
                    //2剩余的，再移到少于15货位的巷道
                    var locGroups = GetOneSkuExtLotInfoInLocGroup(optimizeInvInfo.Optimize1MaxLocUsedQty, "2", optimizeInvInfo.LocCategory, 2, LpnCountInZone1And3).Where(n => !failedlocGroups.Contains(n.LOC_GROUP)).ToList();
                    if (locGroups.Count == 0)
                    {
                        break;
                    }
                    foreach (var info in locGroups)
                    {
                        // Splits the group into its per-pair location lists. locIds ends up with
                        // the smaller list and otherSkuLotLocIds with the other one. Example:
                        // lists of 12 and 4 locations make locIds the 4 and the other the 12.
                        var locIdList = info.LOC_LIST.Split('|').ToList();
                        List<string> locIds = null;
                        List<string> otherSkuLotLocIds = null;
                        foreach (var item in locIdList)
                        {
                            var comboLocIds = item.Split(',').ToList();
                            if (locIds == null)
                            {
                                locIds = comboLocIds;
                            }
                            else if (locIds.Count > comboLocIds.Count)
                            {
                                otherSkuLotLocIds = locIds;
                                locIds = comboLocIds;
                            }
                            else
                            {
                                otherSkuLotLocIds = comboLocIds;
                            }
                        }

                        var locations = baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC));
                        var otherLocations = (List<location>)null;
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
                            // A group whose listed locations cannot be loaded throws right away.
                            // This happens outside the try, so the error is not collected and the
                            // whole call stops.
                            throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("LOC"), string.Join(",", locIds)));
                        }
                        try
                        {
                            // First tries to move the smaller set, with the other set as its
                            // neighbour. Success ends the call; a failure marks the group as
                            // failed and falls through.
                            if (locations.Count <= 15)
                            {
                                OptimizeInv1(locations, otherLocations);
                                return;
                            }
                        }
                        catch (Exception ed)
                        {
                            failedlocGroups.Add(info.LOC_GROUP);
                            errors.Add(new SyncResult() { DATA_ID = info.LOC_GROUP, ERROR_MSG = ed.Message });
                        }

                        // Then tries to move the other set the other way round, if it has 1 to 15
                        // locations. The failed list is checked first so the group is not added
                        // twice.
                        if (otherLocations.Count > 0 && otherLocations.Count <= 15)
                        {
                            try
                            {
                                OptimizeInv1(otherLocations, locations);
                                return;
                            }
                            catch (Exception ed)
                            {
                                if (!failedlocGroups.Contains(info.LOC_GROUP))
                                {
                                    failedlocGroups.Add(info.LOC_GROUP);
                                }
                                errors.Add(new SyncResult() { DATA_ID = info.LOC_GROUP, ERROR_MSG = ed.Message });
                            }
                        }
                    }
                }
            }
            // Pass 2 uses a fresh skip list and picks zone "2" groups with one pair whose
            // locations avoid PT_LOGICAL_LOC 1 and 28. It then moves each group's whole location
            // list into a different group.
            if (optimizeInvInfo.Optimize2MaxLocUsedQty > 0)
            {
                failedlocGroups = new List<string>();
                while (true)
                {
                    var locGroups = GetOneSkuExtLotInfoInLocGroup(optimizeInvInfo.Optimize2MaxLocUsedQty, "2", optimizeInvInfo.LocCategory, 1, InvLocNotInEdge).Where(n => !failedlocGroups.Contains(n.LOC_GROUP)).ToList();
                    if (locGroups.Count == 0)
                    {
                        break;
                    }
                    foreach (var info in locGroups)
                    {
                        var locIds = info.LOC_LIST.Split(',').ToList();
                        var locations = baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC));
                        try
                        {
                            OptimizeInv2(locations);
                            return;
                        }
                        catch (Exception ed)
                        {
                            failedlocGroups.Add(info.LOC_GROUP);
                            errors.Add(new SyncResult() { DATA_ID = info.LOC_GROUP, ERROR_MSG = ed.Message });
                        }
                    }
                }
            }
            // Reached only when no move succeeded. The collected failures are thrown as
            // "group:message" entries joined by commas.
            if (errors.Count > 0)
            {
                throw new BusinessException(string.Join(",", errors.Select(n => $"{n.DATA_ID}:{n.ERROR_MSG}")));
            }
        }

        /// <summary>
        /// Moves one pair's stocked locations into a run of slots in another group. Each location
        /// must hold exactly one stocked inventory row; otherwise it throws, listing the locations
        /// without stock.
        /// </summary>
        private void OptimizeInv1(List<location> locations, List<location> otherLocations)
        {
            if (locations.Count == 0)
            {
                return;
            }

            locations = locations.OrderBy(n => n.PT_LOGICAL_LOC).ToList();
            var first = locations.First();
            var last = locations.Last();
            var locIds = locations.Select(n => n.LOC).ToList();
            var invs = baseRepository.GetByQuery<inv_lot_loc_lpn_case>(n => locIds.Contains(n.LOC) && n.INV_QTY > 0);
            if (invs.Count != locIds.Count)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000013"), C.R("LOC"), String.Join(",", locIds.Except(invs.Select(n => n.LOC)))));
            }

            var putawayLocInfo = GetPutawayLocInfo(invs.First());
            // Target zones default to "1" and "3". If the neighbouring pair starts at a higher
            // PT_LOGICAL_LOC, only ZoneWithZone2MinPTLogical is allowed; otherwise that zone is
            // taken out of the default pair.
            List<string> restrictZoneIds = new List<string>() { "1", "3" };
            if (otherLocations.Count > 0)
            {
                if (Convert.ToDecimal(otherLocations.First().PT_LOGICAL_LOC) > Convert.ToDecimal(first.PT_LOGICAL_LOC))
                {
                    restrictZoneIds.Clear();
                    restrictZoneIds.Add(optimizeInvInfo.ZoneWithZone2MinPTLogical);
                }
                else
                {
                    restrictZoneIds.Remove(optimizeInvInfo.ZoneWithZone2MinPTLogical);
                }
            }

            // The floor is fixed to the first location's LOC_LEVEL, and the source group is not
            // excluded here. The span passed is from the lowest to the highest PT_LOGICAL_LOC of
            // the sorted sources.
            var locInfo = CalcPutawayLocByLocGroup(putawayLocInfo, first.LOC_GROUP, Convert.ToDecimal(first.PT_LOGICAL_LOC), Convert.ToDecimal(last.PT_LOGICAL_LOC), optimizeInvInfo.ZoneWithZone2MinPTLogical, first.LOC_LEVEL, restrictZoneIds, false);
            var loc = locInfo.Item1;
            if (string.IsNullOrEmpty(loc))
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000014"), C.R("LOC_GROUP"), locations.First().LOC_GROUP, C.R("LOC"), string.Join(",", locIds)));
            }

            var locObj = baseRepository.GetByID<location>(loc);
            // The target group's locations sorted by PT_LOGICAL_LOC. The returned slot marks where
            // the run of targets starts.
            var lct_pt_logical_locs = baseRepository.GetQueryableByQuery<location>(n => n.LOC_GROUP == locObj.LOC_GROUP).OrderBy(n => n.PT_LOGICAL_LOC).ToList();
            List<Tuple<string, string>> locMoves = new List<Tuple<string, string>>();
            // Outside ZoneWithZone2MinPTLogical the sources are paired from the highest
            // PT_LOGICAL_LOC down, so the order is mirrored.
            if (locObj.COLUMN != optimizeInvInfo.ZoneWithZone2MinPTLogical)
            {
                locations = locations.OrderByDescending(n => n.PT_LOGICAL_LOC).ToList();
            }
            // Pairs the sources with consecutive target slots. Example: sources at PT 3,4,5 with
            // the start at index 7 map 3→[7], 4→[8] and 5→[9]; when reversed, 5→[7], 4→[8] and
            // 3→[9].
            var j = lct_pt_logical_locs.FindIndex(n => n.LOC == loc);
            foreach (var n in locations)
            {
                locMoves.Add(new Tuple<string, string>(n.LOC, lct_pt_logical_locs[j++].LOC));
            }

            InvMoveToAllocateStep(invs, locMoves);
        }
        /// <summary>
        /// Builds one move order of type InvMoveType. Each pair moves all of the first stocked row
        /// found at its source location, with USABLE_QTY set to INV_QTY. Init must run first
        /// because it fills OrderDTO and DetailDTOs.
        /// </summary>
        private void InvMoveToAllocateStep(List<inv_lot_loc_lpn_case> invs, List<Tuple<string, string>> locMoves)
        {
            var invMoveProcessor = unity.Resolve<InvMoveProcessor>();
            var invMoveService = unity.Resolve<InvMoveService>();
            invMoveProcessor.Init(
                new InvMoveDTO()
                {
                    moveTypeSc = optimizeInvInfo.InvMoveType,
                },
                locMoves.Select(n =>
                {
                    var inv = invs.First(m=>m.LOC==n.Item1);
                    var moveInvs = new List<InvQueryDTO>() { WmsAutoMapper.Mapper.Map<inv_lot_loc_lpn_case, InvQueryDTO>(inv) };
                    moveInvs[0].USABLE_QTY = moveInvs[0].INV_QTY;
                    return new InvMoveDetailDTO()
                    {
                        ownerid = inv.OWNER_ID,
                        skuid = inv.SKU_ID,
                        fromloc = inv.LOC,
                        fromcaseid = inv.CASE_ID,
                        fromlpnid = inv.LPN_ID,
                        toloc = n.Item2,
                        moveAll = true,
                        invList = moveInvs
                    };
                }).ToList());

            // Adding the details and allocating them share one ReadCommitted transaction, so if
            // either step reports a failure nothing is saved.
            using (var trans = unitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    invMoveService.SetData(invMoveProcessor.OrderDTO, true);
                    // The first result with IS_OK "N" is turned into a BusinessException carrying
                    // its message and code, which sends control to the rollback below.
                    var error = invMoveService.AddDetails(invMoveProcessor.DetailDTOs).FirstOrDefault(n => n.IS_OK == "N");
                    if (error != null)
                    {
                        throw new BusinessException(error.ERROR_MSG, error.ERROR_MSG_CODE);
                    }
                    error = invMoveService.AllocateMain().FirstOrDefault(n => n.IS_OK == "N");
                    if (error != null)
                    {
                        throw new BusinessException(error.ERROR_MSG, error.ERROR_MSG_CODE);
                    }
                    trans.Commit();
                }
                catch (Exception e)
                {
                    // A failed rollback is only logged at debug level, so the caller still gets
                    // the original error.
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception e2)
                    {
                        LogEx.LogDebug(e2.Message);
                    }

                    throw e;
                }
            }
        }

        /// <summary>
        /// Moves a single-pair group's locations into a different group in zone "2". The source
        /// group is excluded by name, and the stock check matches OptimizeInv1.
        /// </summary>
        private void OptimizeInv2(List<location> locations)
        {
            if (locations.Count == 0)
            {
                return;
            }

            locations = locations.OrderBy(n => n.PT_LOGICAL_LOC).ToList();
            var first = locations.First();
            var last = locations.Last();
            var locIds = locations.Select(n => n.LOC).ToList();
            var invs = baseRepository.GetByQuery<inv_lot_loc_lpn_case>(n => locIds.Contains(n.LOC) && n.INV_QTY > 0);
            if (invs.Count != locIds.Count)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000013"), C.R("LOC"), String.Join(",", locIds.Except(invs.Select(n => n.LOC)))));
            }

            var putawayLocInfo = GetPutawayLocInfo(invs.First());
            List<string> restrictZoneIds = new List<string>() { "2" };

            var locInfo = CalcPutawayLocByLocGroup(putawayLocInfo, first.LOC_GROUP, Convert.ToDecimal(first.PT_LOGICAL_LOC), Convert.ToDecimal(last.PT_LOGICAL_LOC), optimizeInvInfo.ZoneWithZone2MinPTLogical, first.LOC_LEVEL, restrictZoneIds, true);
            var loc = locInfo.Item1;
            // HalfFlag comes from the putaway processor; any non-null value reverses the target
            // order below.
            var halfFlag = locInfo.Item2;
            if (string.IsNullOrEmpty(loc))
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000014"), C.R("LOC_GROUP"), locations.First().LOC_GROUP, C.R("LOC"), string.Join(",", locIds)));
            }

            var locObj = baseRepository.GetByID<location>(loc);
            var lct_pt_logical_locs = baseRepository.GetQueryableByQuery<location>(n => n.LOC_GROUP == locObj.LOC_GROUP).OrderBy(n => n.PT_LOGICAL_LOC).ToList();
            List<Tuple<string, string>> locMoves = new List<Tuple<string, string>>();
            // The target slots are walked from the highest PT_LOGICAL_LOC down when the start slot
            // is in the left half or HalfFlag is set. Unlike OptimizeInv1, the target list is
            // reversed here while the sources stay in ascending order.
            if (CalcPutawayLocProcessor.CalcPutawayLocTwowayZone.IsLeftHalf(Convert.ToDecimal(locObj.PT_LOGICAL_LOC)) || halfFlag.HasValue)
            {
                lct_pt_logical_locs = lct_pt_logical_locs.OrderByDescending(n => n.PT_LOGICAL_LOC).ToList();
            }
            var j = lct_pt_logical_locs.FindIndex(n => n.LOC == loc);
            foreach (var n in locations)
            {
                locMoves.Add(new Tuple<string, string>(n.LOC, lct_pt_logical_locs[j++].LOC));
            }

            InvMoveToAllocateStep(invs, locMoves);
        }
        /// <summary>
        /// Builds the putaway request from one inventory row: owner, SKU and the mapped lot
        /// attributes. Null input returns null, and a lot id with no lot_attribute row throws.
        /// </summary>
        private PutawayLocInfo GetPutawayLocInfo(inv_lot_loc_lpn_case inv)
        {
            if (inv == null)
            {
                return null;
            }
            var lot = baseRepository.Get<lot_attribute>(n => n.LOT == inv.LOT);
            if (lot == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("LOT"), inv.LOT));
            }
            return new PutawayLocInfo()
            {
                OwnerId = inv.OWNER_ID,
                SkuId = inv.SKU_ID,
                Lot = WmsAutoMapper.Mapper.Map<lot_attribute, LotAttributeDTO>(lot)
            };
        }

        /// <summary>
        /// Configures a new location-group putaway processor and returns its chosen Loc and
        /// HalfFlag. putawayQty is the span of PT_LOGICAL_LOC, not the number of locations: 5 to 9
        /// gives 5 even if only 3 locations are stocked. Same SKU and lot checking is always turned
        /// on, and the source group is excluded only when isExceptLocGroup is true.
        /// </summary>
        public Tuple<string, decimal?> CalcPutawayLocByLocGroup(PutawayLocInfo request, string locGroup, decimal minPTLogicalLoc, decimal maxPTLogicalLoc, string zoneWithZone2MinPTLogical, decimal? restrictFloorId, List<string> restrictZoneIds, bool isExceptLocGroup)
        {
            var calcPutawayLocByLocGroupProcessor = unity.Resolve<CalcPutawayLocByLocGroupProcessor>();
            var putawayQty = maxPTLogicalLoc - minPTLogicalLoc + 1;
            calcPutawayLocByLocGroupProcessor.SetRestrictFloorId(restrictFloorId);
            calcPutawayLocByLocGroupProcessor.SetRestrictZoneIds(restrictZoneIds);
            if (isExceptLocGroup)
            {
                calcPutawayLocByLocGroupProcessor.SetInvalidLocGroups(new List<string>() { locGroup });
            }
            calcPutawayLocByLocGroupProcessor.SetPutawayQty(putawayQty);
            calcPutawayLocByLocGroupProcessor.IsValidSameSkuLot = true;
            calcPutawayLocByLocGroupProcessor.Exceute(request);
            return new Tuple<string, decimal?>(calcPutawayLocByLocGroupProcessor.Loc, calcPutawayLocByLocGroupProcessor.HalfFlag);
        }

    }
}
