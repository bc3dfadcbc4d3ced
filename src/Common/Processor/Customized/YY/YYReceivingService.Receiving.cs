/*
 * Carries out two warehouse jobs. The first receives one receipt line automatically:
 * SetReceivingParam stores the receipt type, statuses, LPN, location and quantity, and must run
 * before Receiving. Receiving then finds the first matching receipt that has exactly one detail
 * line and passes it to InboundInfoService.ManualReceiving. The second, OptimizeInvByInvMove,
 * tidies stock in location groups of zone "2" by moving it into another run of locations. It
 * stores its settings in a field that the query, target-calculation and move helpers all read. It
 * picks candidate groups with raw SQL, asks CalcPutawayLocByLocGroupProcessor for a target start
 * location, and creates and allocates an inventory move inside one database transaction.
 */
using Quantum.Framework;
using Quantum.Applications;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.Common;
using SCM.Contract.Cloud;
using SCM.Contract.Configration;
using SCM.Contract.Message;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebWork;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.CommonDAO;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using static Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.Common.Processor.Customized.YY;

namespace SCM.WMS7.Service.Common.Processor.Customized.YY
{
    /// <summary>
    /// 上架服务
    /// </summary>
    public class YYReceivingService : BaseService
    {
        /// <summary>
        /// Resolves every collaborating service and supplies the warehouse used by the receipt
        /// search.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Its DataContext is used only to open the transaction that wraps move creation and
        /// allocation.
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;

        /// <summary>
        /// Serves the direct entity reads and the raw SQL queries used by both jobs.
        /// </summary>
        private CrudRepositoryBase baseRepository;

        /// <summary>
        /// The receiving fields below are filled by SetReceivingParam. _receiptIds is filled later,
        /// inside Receiving.
        /// </summary>
        private string _receiptType;
        private List<string> _statusList;
        private string _lpnId;
        private string _loc;
        private BaseInfoService _baseinfoService;
        /// <summary>
        /// Stays null until Receiving has found matching receipts. SearchReceiptDetail reads it, so
        /// calling that method first fails on ToArray.
        /// </summary>
        private List<string> _receiptIds;
        private decimal _receivingQty;

        public YYReceivingService(IWmsWorkContext unity
            , UnitOfWork<scmwmsContext> unitOfWork
            , CrudRepositoryBase baseRepository)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.baseRepository = baseRepository;
        }

        /// <summary>
        /// Must be called before Receiving. It also clears the receipt IDs, so a reused instance
        /// never searches details from an earlier run.
        /// </summary>
        public void SetReceivingParam(string receiptType
            , List<string> StatusList
            , string lpnId
            , string loc
            , decimal receivingQty)
        {
            this._receiptType = receiptType;
            this._statusList = StatusList;
            this._lpnId = lpnId;
            this._loc = loc;
            this._receivingQty = receivingQty;
            _baseinfoService = unity.Resolve<BaseInfoService>();
            Reset();
        }

        private void Reset()
        {
            this._receiptIds = null;
        }

        /// <summary>
        /// 收货
        /// </summary>   
        public string Receiving()
        {
            // Returns a GUID identifying the received line, or the pending putaway's source GUID
            // when the LPN was already received.
            string receiptId = string.Empty;
            #region 检查是否已经上架

            // A putaway detail from RECEIPT_DETAIL_HISTORY for this LPN in New or Processing
            // status means the LPN was already received. Returning its FROM_GUID makes repeated
            // calls for the same LPN idempotent while that putaway is pending.
            putaway_detail pa = GetNoPutaway();
            if (CheckIsProcessPutaway(pa))
            {
                return pa.FROM_GUID;      
            }
            #endregion
            // Finds receipts of the configured type in any of the configured statuses. Finding
            // none is a business error naming the type and the statuses.
            List<VReceiptListQueryDTO> receipts = SearchReceipt();
            if (receipts.Count == 0)
            {
                throw new BusinessException(string.Format(R("Processor_Customized_yy_000006")
                    , this._receiptType, string.Join(",", this._statusList)));
            }

            // Must be stored before SearchReceiptDetail, which filters the detail search by these
            // IDs.
            this._receiptIds = receipts.Select(n => n.RECEIPT_ID).ToList();

            List<ReceiptDetailQueryDTO> blocks = SearchReceiptDetail();
            if (blocks.Count == 0)
            {
                throw new BusinessException(string.Format(R("Processor_Customized_yy_000007")
                    , this._receiptType, string.Join(",", this._statusList)));
            }

            // Only receipts with exactly one detail line qualify. For example, if receipt A has 1
            // line and receipt B has 3, only A remains. When several qualify, the first in the
            // order of the detail results is used.
            var filterBlocks = blocks.GroupBy(n => n.RECEIPT_ID).Select(g => new { RECEIPT_ID = g.Key, Count = g.Count() }).Where(n => n.Count == 1).ToList();
            if (filterBlocks.Count() == 0)
            {
                throw new BusinessException(string.Format(R("Processor_Customized_yy_000008")
                    , this._receiptType, string.Join(",", this._statusList)));
            }

            receiptId = filterBlocks.First().RECEIPT_ID;
            // This is the single detail line of the chosen receipt.
            var detail = blocks.First(n => n.RECEIPT_ID == receiptId);

            // Reloads the full line from the v_receipt_detail_list view by receipt and line,
            // because the search DTO may not carry every field needed for editing.
            v_receipt_detail_list oldDetail = this.baseRepository.Get<v_receipt_detail_list>(n => n.RECEIPT_ID == detail.RECEIPT_ID && n.LINE_ID == detail.LINE_ID);

            var editDetail = new ReceiptDetailHistoryEditDTO();
            // The view row is mapped into an edit DTO and then into the history DTO. The same edit
            // DTO is also mapped through receipt_detail_lot into a LotAttributeDTO, which passes
            // the line's lot attributes.
            ReceiptDetailEditDTO oldEditDetailDTO = new ReceiptDetailEditDTO();
            AutoMapperTool.Map(oldDetail, oldEditDetailDTO);
            editDetail = AutoMapperTool.Map<ReceiptDetailEditDTO, ReceiptDetailHistoryEditDTO>(oldEditDetailDTO, editDetail);
            // Only LPN, location and received quantity come from the caller. Every other field is
            // copied from the existing line.
            editDetail.LPN_ID = _lpnId;
            editDetail.LOC = _loc;
            editDetail.RECEIVED_QTY = _receivingQty;

            // ManualReceiving returns a message, and an empty or whitespace message is treated as
            // success.
            string msg = unity.Resolve<InboundInfoService>().ManualReceiving(unity,
                            editDetail,
                            AutoMapperTool.Map<receipt_detail_lot, LotAttributeDTO>(AutoMapperTool.Map<ReceiptDetailEditDTO, receipt_detail_lot>(oldEditDetailDTO, new receipt_detail_lot()), new LotAttributeDTO()),
                            detail.RECEIPT_ID,
                            detail.LINE_ID, null);

            if (!string.IsNullOrWhiteSpace(msg))
            {
                // A message containing either of these two resource keys is logged as information
                // and still counts as success. Any other message aborts with the receipt ID and
                // the message.
                if (msg.IndexOf("Processor_Customized_yy_000009") > -1
                    || msg.IndexOf("Processor_Customized_yy_000010") > -1)
                {
                    LogEx.LogInfo(string.Format(R("Processor_Customized_yy_000011")
                        , receiptId, msg));
                }
                else
                {
                    throw new BusinessException(string.Format(R("Processor_Customized_yy_000012")
                        , receiptId,msg));
                }
            }

            // This normal path returns the history DTO's GUID. The early path above returns the
            // pending putaway's FROM_GUID instead.
            return editDetail.GUID;

        }

        /// <summary>
        /// Builds two conditions, type equal to _receiptType and status in _statusList, and runs
        /// them for the current warehouse. A null status list throws on ToArray.
        /// </summary>
        public List<VReceiptListQueryDTO> SearchReceipt()
        {
            #region 交接单Search
            List<ConditionItem> receiptCons = new List<ConditionItem>();
            receiptCons.Add(new ConditionItem("RECEIPT_TYPE_SC", QueryMethod.EqualTo, this._receiptType));
            receiptCons.Add(new ConditionItem("RECEIPT_STATUS_SC", QueryMethod.In, this._statusList.ToArray()));
            return this.unity.Resolve<BaseInfoService>().GetReceiptListByQuery(CommonMethod.BuildSearchParameters(9999, receiptCons.ToArray()), CommonMethod.GetWh(this.unity));
            #endregion
        }

        /// <summary>
        /// Builds one condition, RECEIPT_ID in the IDs stored by Receiving, and runs the
        /// BaseInfoService detail search.
        /// </summary>
        public List<ReceiptDetailQueryDTO> SearchReceiptDetail()
        {
            #region 交接单明细
            List<ConditionItem> detailCons = new List<ConditionItem>();
            detailCons.Add(new ConditionItem("RECEIPT_ID", QueryMethod.In, this._receiptIds.ToArray()));
            return this.unity.Resolve<BaseInfoService>().SearchReceiptDetail(CommonMethod.BuildSearchParameters(9999, detailCons.ToArray()), false, true);
            #endregion
        }

        /// <summary>
        /// Returns the first putaway detail from receipt history for the current LPN whose status
        /// is New or Processing, or null when there is none.
        /// </summary>
        private putaway_detail GetNoPutaway()
        {
            var noPutawayStatus = new List<int>() { PutawayStatus.New, PutawayStatus.Processing };
            return this.baseRepository.Get<putaway_detail>(n => n.FROM_TABLE == "RECEIPT_DETAIL_HISTORY"
                && n.LPN_ID == this._lpnId
                && noPutawayStatus.Contains(n.PT_STATUS_SC));
        }

        /// <summary>
        /// Reports whether a pending putaway was found, which is true exactly when the argument is
        /// non-null.
        /// </summary>
        private bool CheckIsProcessPutaway(putaway_detail putawayDetail)
        {
            if (putawayDetail != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 移位优化库存
        /// </summary>
        /// <param name="optimizeInvInfo"></param>
        public void OptimizeInvByInvMove(OptimizeInvInfo optimizeInvInfo)
        {
            // Must be stored first. GetOneSkuExtLotInfoInLocGroup, OptimizeInv1, OptimizeInv2 and
            // InvMoveToAllocateStep all read this field.
            this.optimizeInvInfo = optimizeInvInfo;
            // Groups that threw are kept here so the re-query loop does not return them again.
            // Their messages collect in syncResults for the final error.
            List<string> failedlocGroups = new List<string>();
            List<SyncResult> syncResults = new List<SyncResult>();
            // Pass one runs only when its maximum is above zero. It considers zone "2" groups
            // holding at most two SKU and external-lot combinations that pass LpnCountInZone1And3.
            if (optimizeInvInfo.Optimize1MaxLocUsedQty > 0)
            {
                while (true)
                {
                    List<LocGroupInvInfo> locGroupInfos = GetOneSkuExtLotInfoInLocGroup(optimizeInvInfo.Optimize1MaxLocUsedQty, "2", optimizeInvInfo.LocCategory, 2m, LpnCountInZone1And3)
                        .Where(n => !failedlocGroups.Contains(n.LOC_GROUP)).ToList();
                    if (locGroupInfos.Count==0)
                    {
                        break;
                    }

                    foreach (LocGroupInvInfo locGroupInvInfo in locGroupInfos)
                    {
                        // LOC_LIST separates each SKU and lot combination with '|' and lists its
                        // locations with commas. The loop keeps the shorter list as locIds and the
                        // longer as otherSkuLotLocIds, with ties keeping the first. For
                        // "A1,A2|B1,B2,B3", locIds is [A1,A2] and the other list is [B1,B2,B3].
                        // With a single combination, the other list stays null.
                        List<string> LocGroupLocs = locGroupInvInfo.LOC_LIST.Split('|').ToList();
                        List<string> locIds = null;
                        List<string> otherSkuLotLocIds = null;
                        foreach (string locIdStr in LocGroupLocs)
                        {
                            List<string> locIdArr = locIdStr.Split(',').ToList();
                            if (locIds == null)
                            {
                                locIds = locIdArr;
                            }
                            else
                            {
                                if (locIds.Count>locIdArr.Count)
                                {
                                    otherSkuLotLocIds = locIds;
                                    locIds = locIdArr;
                                }
                                else
                                {
                                    otherSkuLotLocIds = locIdArr;
                                }   
                            }
                        }

                        List<location> locations = this.baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC), true, false);
                        List<location> otherLocations = null;
                        if (otherSkuLotLocIds != null)
                        {
                            otherLocations = baseRepository.GetByQuery<location>(n => otherSkuLotLocIds.Contains(n.LOC), true, false);
                        }
                        else
                        {
                            otherLocations = new List<location>();
                        }

                        // This check sits outside the try blocks, so it ends the whole call at
                        // once instead of marking the group as failed.
                        if (locations.Count == 0)
                        {
                            throw new BusinessException(string.Format(R("Processor_Customized_yy_000005"),R("LOC"), string.Join(",", locIds)));
                        }
                        // The smaller set is tried first when it has at most seven locations. A
                        // success returns immediately, so one call moves at most one group. An
                        // exception marks the group failed and records the message before the
                        // larger set is considered.
                        try
                        {
                            //库位数量<=7时，整库可作为一个下架单下架
                            if (locations.Count <= 7)
                            {
                                OptimizeInv1(locations, otherLocations);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            failedlocGroups.Add(locGroupInvInfo.LOC_GROUP);
                            syncResults.Add(new SyncResult() { DATA_ID = locGroupInvInfo.LOC_GROUP, ERROR_MSG = ex.Message });
                        }

                        // The larger set is tried next if it has between one and seven locations.
                        // The roles are swapped, so the smaller set becomes the "other" side that
                        // decides the zone restriction.
                        if (otherLocations.Count>0 &&otherLocations.Count <= 7)
                        {
                            try
                            {
                                OptimizeInv1(otherLocations, locations);
                                return;
                            }
                            catch (Exception ex)
                            {
                                // Avoids listing the group twice when both attempts fail. Every
                                // failure message is still recorded.
                                if (!failedlocGroups.Contains(locGroupInvInfo.LOC_GROUP))
                                {
                                    failedlocGroups.Add(locGroupInvInfo.LOC_GROUP);
                                }
                                syncResults.Add(new SyncResult() { DATA_ID = locGroupInvInfo.LOC_GROUP, ERROR_MSG = ex.Message });
                            }
                        }
                    }
                }
            }

            // Pass two resets the failed list. It considers groups with a single SKU and
            // external-lot combination that pass InvLocNotInEdge.
            if (optimizeInvInfo.Optimize2MaxLocUsedQty > 0)
            {
                failedlocGroups = new List<string>();
                while (true)
                {
                    List<LocGroupInvInfo> locGroupInfos = GetOneSkuExtLotInfoInLocGroup(optimizeInvInfo.Optimize2MaxLocUsedQty, "2", optimizeInvInfo.LocCategory, 1m, InvLocNotInEdge)
                        .Where(n => !failedlocGroups.Contains(n.LOC_GROUP)).ToList();
                    if (locGroupInfos.Count == 0)
                    {
                        break;
                    }

                    foreach (LocGroupInvInfo locGroupInvInfo in locGroupInfos)
                    {
                        // With only one combination, LOC_LIST holds a single comma-separated list
                        // and no '|' separator.
                        List<string> locIds = locGroupInvInfo.LOC_LIST.Split(',').ToList();
                        List<location> locations = this.baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC), true, false);

                        try
                        {
                            // Success returns at once. A failure excludes this group from later
                            // re-queries.
                            OptimizeInv2(locations);
                            return;
                        }
                        catch (Exception ex)
                        {
                            failedlocGroups.Add(locGroupInvInfo.LOC_GROUP);
                            syncResults.Add(new SyncResult() { DATA_ID = locGroupInvInfo.LOC_GROUP, ERROR_MSG = ex.Message });
                        }
                    }
                }
            }

            // Reached only when the loops run out of candidates without a success. Recorded
            // failures are joined as "group:message" pairs, for example "G01:msg1,G02:msg2". With
            // no failures, the method simply returns.
            if (syncResults.Count > 0)
            {
                throw new BusinessException(string.Join(",", syncResults.Select(n => string.Format("{0}:{1}", n.DATA_ID, n.ERROR_MSG))));
            }

        }
        /// <summary>
        /// Set at the start of OptimizeInvByInvMove and read by every helper that follows.
        /// </summary>
        private OptimizeInvInfo optimizeInvInfo;
        /// <summary>
        /// Returns true when none of the group's locations has a PT_LOGICAL_LOC equal to 1 or 26.
        /// It loads the location rows for every candidate group.
        /// </summary>
        private bool InvLocNotInEdge(LocGroupInvInfo info)
        {
            string[] locIds = info.LOC_LIST.Split(',');
            List<location> locations = this.baseRepository.GetByQuery<location>(n => locIds.Contains(n.LOC), true, false);
            return !locations.Any(n =>Convert.ToDecimal(n.PT_LOGICAL_LOC).IsIn(new decimal[] { 1m, 26 }));
        }

        /// <summary>
        /// A group with zero locations is rejected. With several combinations, the group passes if
        /// any one of them has at most seven locations; for example, "A1,…,A9|B1,B2" passes because
        /// of B. With one combination, the total count must be seven or fewer.
        /// </summary>
        private bool LpnCountInZone1And3(LocGroupInvInfo info)
        {
            if (info.LOC_COUNT == 0)
            {
                return false;
            }
            if (info.LOC_LIST.Contains("|"))
            {
                string[] arr = info.LOC_LIST.Split('|');
                foreach (string str in arr)
                {
                    if (str.Split(',').Length <= 7)
                    {
                        return true;
                    }
                }
                                
                return false;
            }
           
            return info.LOC_COUNT <= 7;
            
        }

        /// <summary>
        /// 执行第一种优化库存
        /// </summary>
        /// <param name="locations"></param>
        /// <param name="otherLocations"></param>
        private void OptimizeInv1(
            List<location> locations,
            List<location> otherLocations)
        {
            // An empty set returns without moving anything, and OptimizeInvByInvMove still treats
            // that as success.
            if (locations.Count == 0)
            {
                return;
            }
            // Sorting by logical location fixes the lowest and highest positions used to size the
            // target run.
            locations = locations.OrderBy(n => n.PT_LOGICAL_LOC).ToList();

            location minLocation = locations.First();
            location maxLocation = locations.Last();

            List<string> locIds = locations.Select(n => n.LOC).ToList();

            // Requires as many positive-quantity inventory rows as locations, one row per
            // location. A count mismatch throws and names the locations that have no such row.
            List<inv_lot_loc_lpn_case> invs = this.baseRepository.GetByQuery<inv_lot_loc_lpn_case>(n => locIds.Contains(n.LOC) && n.INV_QTY > 0, true, false);
            if (invs.Count != locIds.Count)
            {
                throw new BusinessException(string.Format(R("Processor_Customized_yy_000013")
                    , R("LOC"), string.Join(",", locIds.Except(invs.Select(n => n.LOC)))));
            }
            // Owner, SKU and lot of the first inventory row describe the whole move to the putaway
            // calculation.
            PutawayLocInfo putawayLocInfo = GetPutawayLocInfo(invs.First());
            // Zones "1" and "3" are the default candidate zones for the target.
            List<string> restrictZoneIds = new List<string>() { "1", "3" };

            //判断是否跨库
            if (otherLocations.Count > 0)
            {
                // The first "other" location comes in query order, not sorted order. If its
                // logical location is above this set's lowest, the target is restricted to
                // ZoneWithZone2MinPTLogical; otherwise that zone is removed from the defaults.
                // With that zone set to "1", a higher "other" start gives ["1"], and a lower one
                // gives ["3"].
                if (Convert.ToDecimal(otherLocations.First().PT_LOGICAL_LOC) > Convert.ToDecimal(minLocation.PT_LOGICAL_LOC))
                {
                    restrictZoneIds.Clear();
                    restrictZoneIds.Add(optimizeInvInfo.ZoneWithZone2MinPTLogical);
                }
                else
                {
                    restrictZoneIds.Remove(optimizeInvInfo.ZoneWithZone2MinPTLogical);
                }
            }

            // isExceptLocGroup is false here, so the source group itself may be chosen as the
            // target.
            Tuple<string, decimal?> putawayLocTuple = CalcPutawayLocByLocGroup(putawayLocInfo
               , minLocation.LOC_GROUP
               , Convert.ToDecimal(minLocation.PT_LOGICAL_LOC)
               , Convert.ToDecimal(maxLocation.PT_LOGICAL_LOC)
               , optimizeInvInfo.ZoneWithZone2MinPTLogical
               , minLocation.LOC_LEVEL
               , restrictZoneIds
               , false);
            string loc = putawayLocTuple.Item1;

            // An empty result means no target run of the needed size was found. The error names
            // the source group and its locations.
            if (string.IsNullOrEmpty(loc))
            {
                throw new BusinessException(string.Format(R("Processor_Customized_yy_000014")
                    , R("LOC_GROUP"), locations.First().LOC_GROUP
                    , R("LOC"), string.Join(",", locIds)));
            }
            // The target group's locations are ordered by logical location so that consecutive
            // indices are neighbouring slots.
            location newLocation = this.baseRepository.GetByID<location>(loc);
            List<location> newLocStartLocations = this.baseRepository.GetQueryableByQuery<location>(n => n.LOC_GROUP == newLocation.LOC_GROUP, false).OrderBy(n => n.PT_LOGICAL_LOC).ToList();
            List<Tuple<string, string>> locMoves = new List<Tuple<string, string>>();
            // When the target's COLUMN is not ZoneWithZone2MinPTLogical, the source order is
            // reversed, so the highest source maps to the target start.
            if (newLocation.COLUMN != optimizeInvInfo.ZoneWithZone2MinPTLogical)
            {
                locations = locations.OrderByDescending(n => n.PT_LOGICAL_LOC).ToList();
            }
            // Sources map onto consecutive locations from the target's index onward. For example,
            // with the target at index 2 and three sources, the targets are indices 2, 3 and 4.
            // Running past the end of the group throws.
            int index = newLocStartLocations.FindIndex(n => n.LOC == newLocation.LOC);
            foreach (location loc1 in locations)
            {
                locMoves.Add(new Tuple<string, string>(loc1.LOC, newLocStartLocations[index++].LOC));
            }

            InvMoveToAllocateStep(invs, locMoves);
        }

        /// <summary>
        /// Builds one move detail per location pair, each moving the whole quantity. USABLE_QTY is
        /// set to INV_QTY so the full row counts as available.
        /// </summary>
        private void InvMoveToAllocateStep(List<inv_lot_loc_lpn_case> invs, List<Tuple<string,string>> locMoves)
        {
            InvMoveProcessor invMoveProcessor = this.unity.Resolve<InvMoveProcessor>();
            InvMoveService invMoveService = this.unity.Resolve<InvMoveService>();
            invMoveProcessor.Init(
                new InvMoveDTO()
                {
                    moveTypeSc = optimizeInvInfo.InvMoveType
                }
                , locMoves.Select(n =>
                {
                    // Each source location in the pairs came from the same location list as invs,
                    // so a matching row exists.
                    inv_lot_loc_lpn_case inv = invs.First(m => m.LOC == n.Item1);
                    List<InvQueryDTO> invList = new List<InvQueryDTO>() { WmsAutoMapper.Mapper.Map<inv_lot_loc_lpn_case, InvQueryDTO>(inv) };
                    invList[0].USABLE_QTY = invList[0].INV_QTY;
                    return new InvMoveDetailDTO()
                    {
                        ownerid = inv.OWNER_ID,
                        skuid = inv.SKU_ID,
                        fromloc = inv.LOC,
                        fromcaseid = inv.CASE_ID,
                        fromlpnid = inv.LPN_ID,
                        toloc = n.Item2,
                        moveAll = true,
                        invList = invList
                    };
                }).ToList());

            CalcPutawayLocByLocGroupProcessor calcPutawayLocByLocGroupProcessor = unity.Resolve<CalcPutawayLocByLocGroupProcessor>();

            // Detail creation and allocation share one ReadCommitted transaction. The first detail
            // with IS_OK "N" in either step throws its message and code, and commit happens only
            // if both steps pass.
            using (IDbContextTransaction scope = this.unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    invMoveService.SetData(invMoveProcessor.OrderDTO, true);
                    SyncResult syncResult = invMoveService.AddDetails(invMoveProcessor.DetailDTOs).FirstOrDefault(n => n.IS_OK == "N");

                    if (syncResult != null)
                    {
                        throw new BusinessException(syncResult.ERROR_MSG, syncResult.ERROR_MSG_CODE);
                    }

                    syncResult = invMoveService.AllocateMain().FirstOrDefault(n => n.IS_OK == "N");

                    if (syncResult != null)
                    {
                        throw new BusinessException(syncResult.ERROR_MSG, syncResult.ERROR_MSG_CODE);
                    }

                    scope.Commit();
                }
                catch (Exception ex)
                {
                    // A rollback failure is only logged at debug level. The original exception is
                    // rethrown so OptimizeInvByInvMove can record it for the group.
                    try
                    {
                        scope.Rollback();
                    }
                    catch (Exception innerEx)
                    {
                        LogEx.LogDebug(innerEx.Message);
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        ///  执行第二种优化库存
        /// </summary>
        /// <param name="locations"></param>
        private void OptimizeInv2(
            List<location> locations)
        {
            // An empty set returns without moving anything. The steps follow OptimizeInv1, with
            // different zone rules and ordering.
            if (locations.Count == 0)
            {
                return;
            }

            locations = locations.OrderBy(n => n.PT_LOGICAL_LOC).ToList();

            location minLocation = locations.First();
            location maxLocation = locations.Last();

            List<string> locIds = locations.Select(n => n.LOC).ToList();
            List<inv_lot_loc_lpn_case> invs = this.baseRepository.GetByQuery<inv_lot_loc_lpn_case>(n => locIds.Contains(n.LOC) && n.INV_QTY > 0, true, false);
            if (invs.Count != locIds.Count)
            {
                throw new BusinessException(string.Format(R("Processor_Customized_yy_000013")
                    , R("LOC"), string.Join(",", locIds.Except(invs.Select(n => n.LOC)))));
            }
            PutawayLocInfo putawayLocInfo = GetPutawayLocInfo(invs.First());
            // Targets are restricted to zone "2". isExceptLocGroup is true, so the run must be in
            // a different group from the source.
            List<string> restrictZoneIds = new List<string>() { "2" };

          
            Tuple<string, decimal?> putawayLocTuple = CalcPutawayLocByLocGroup(putawayLocInfo
               , minLocation.LOC_GROUP
               , Convert.ToDecimal(minLocation.PT_LOGICAL_LOC)
               , Convert.ToDecimal(maxLocation.PT_LOGICAL_LOC)
               , optimizeInvInfo.ZoneWithZone2MinPTLogical
               , minLocation.LOC_LEVEL
               , restrictZoneIds
               , true);
            string loc = putawayLocTuple.Item1;
            // HalfFlag from the processor affects how the target group is ordered below.
            decimal? halfFlag = putawayLocTuple.Item2;

            if (string.IsNullOrEmpty(loc))
            {
                throw new BusinessException(string.Format(R("Processor_Customized_yy_000014")
                    , R("LOC_GROUP"), locations.First().LOC_GROUP
                    , R("LOC"), string.Join(",",locIds)));
            }

            location newLocation = this.baseRepository.GetByID<location>(loc);
            List<location> newLocStartLocations = this.baseRepository.GetQueryableByQuery<location>(n => n.LOC_GROUP == newLocation.LOC_GROUP, false).OrderBy(n => n.PT_LOGICAL_LOC).ToList();
            List<Tuple<string, string>> locMoves = new List<Tuple<string, string>>();

            // When the target lies in the left half, or any HalfFlag was returned, the target
            // group is ordered descending. Moves then step downward from the target. OptimizeInv1
            // reverses the sources instead.
            if (CalcPutawayLocProcessor.CalcPutawayLocTwowayZone.IsLeftHalf(Convert.ToDecimal(newLocation.PT_LOGICAL_LOC)) || halfFlag.HasValue)
            {
                newLocStartLocations = newLocStartLocations.OrderByDescending(n => n.PT_LOGICAL_LOC).ToList();
            }
            int index = newLocStartLocations.FindIndex(n => n.LOC == newLocation.LOC);
            foreach (location loc1 in locations)
            {
                locMoves.Add(new Tuple<string, string>(loc1.LOC, newLocStartLocations[index++].LOC));
            }

            InvMoveToAllocateStep(invs, locMoves);
        }

        /// <summary>
        /// A null row yields null. A lot missing from lot_attribute is a business error naming the
        /// lot.
        /// </summary>
        private PutawayLocInfo GetPutawayLocInfo(inv_lot_loc_lpn_case inv)
        {
            if (inv == null)
            {
                return null;
            }
            var lot = this.baseRepository.Get<lot_attribute>(n => n.LOT == inv.LOT);
            if (lot == null)
            {
                throw new BusinessException(string.Format(R("Processor_Customized_yy_000005"),R("LOT"),inv.LOT));
            }

            return new PutawayLocInfo()
            {
                OwnerId = inv.OWNER_ID,
                SkuId = inv.SKU_ID,
                Lot = WmsAutoMapper.Mapper.Map<lot_attribute, LotAttributeDTO>(lot)
            };
        }

        /// <summary>
        /// One row of the candidate SQL. LOC_COUNT adds up distinct locations for each combination,
        /// so a location holding two combinations is counted twice.
        /// </summary>
        private class LocGroupInvInfo
        {
            public string LOC_GROUP { get; set; }

            /// <summary>
            /// 库位数量
            /// </summary>
            public int LOC_COUNT { get; set; }

            /// <summary>
            /// 库位列表，多个分组相加
            /// </summary>
            public string LOC_LIST { get; set; }
        }
    
        /// <summary>
        /// Configures a freshly resolved processor and runs it. The result pairs the chosen start
        /// location, empty when none fits, with the processor's HalfFlag.
        /// </summary>
        public Tuple<string, decimal?> CalcPutawayLocByLocGroup(PutawayLocInfo request
            , string locGroup
            , decimal minPTLogicalLoc
            , decimal maxPTLogicalLoc
            , string zoneWithZone2MinPTLogical
            , decimal? restrictFloorId
            , List<string> restrictZoneIds
            , bool isExceptLocGroup)
        {
            CalcPutawayLocByLocGroupProcessor calcPutawayLocByLocGroupProcessor = unity.Resolve<CalcPutawayLocByLocGroupProcessor>();

            // Required run length, inclusive of both ends. Logical locations 5 to 9 give 5.
            decimal putawayLocRuleQty = (maxPTLogicalLoc - minPTLogicalLoc + 1);//库位数

            calcPutawayLocByLocGroupProcessor.SetRestrictFloorId(restrictFloorId);
            calcPutawayLocByLocGroupProcessor.SetRestrictZoneIds(restrictZoneIds);
            if (isExceptLocGroup)
            {
                // Excluding the source group forces the target run into another group.
                calcPutawayLocByLocGroupProcessor.SetInvalidLocGroups(new List<string>() { locGroup});
            }

            calcPutawayLocByLocGroupProcessor.SetPutawayQty(putawayLocRuleQty);

            calcPutawayLocByLocGroupProcessor.IsValidSameSkuLot = true;

            calcPutawayLocByLocGroupProcessor.Exceute(request);

            return new Tuple<string, decimal?>(calcPutawayLocByLocGroupProcessor.Loc, calcPutawayLocByLocGroupProcessor.HalfFlag);
        }


        /// <summary>
        /// Returns candidate groups ordered by ascending LOC_COUNT, so the smallest groups are
        /// tried first.
        /// </summary>
        private List<LocGroupInvInfo> GetOneSkuExtLotInfoInLocGroup(decimal maxLocUsedQty, string zone,string locCategory,
            decimal skuExtLotQty,
            Func<LocGroupInvInfo, bool> filter)
        {
            List<LocGroupInvInfo> locGroupInfos = null;

            // The inner query counts distinct locations per group, SKU and external lot among
            // active, OK locations with positive stock in the given category and zone. The outer
            // query keeps groups with at most skuExtLotQty combinations. That count is formatted
            // into the SQL text, while category and zone are bound as parameters.
            string sql = string.Format(@"SELECT LOC_GROUP,SUM(LOC_COUNT) AS LOC_COUNT,GROUP_CONCAT(LOC_LIST SEPARATOR  '|') AS LOC_LIST
                                FROM
                                (
                                SELECT L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT,COUNT(DISTINCT L.LOC) AS LOC_COUNT,GROUP_CONCAT(DISTINCT L.LOC) AS LOC_LIST
                                FROM `inv_lot_loc_lpn_case` INV
                                INNER JOIN LOCATION  L ON INV.LOC = L.LOC 
                                INNER JOIN lot_attribute LOT ON INV.LOT = LOT.LOT
                                WHERE INV.INV_QTY > 0  AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK'  AND L.LOC_CATEGORY_SC = @LocCategory AND `COLUMN` = @Zone
                                GROUP BY L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT
                                ) AS LOC_GROUP_INV
                                GROUP BY LOC_GROUP
                                HAVING COUNT(1) <= {0}", skuExtLotQty);

            locGroupInfos = this.baseRepository.SqlQuery<LocGroupInvInfo>(sql, new { LocCategory = locCategory, Zone = zone });

            // Same query, but it counts only rows with no allocated, held, picked or putaway
            // quantity.
            sql = string.Format(@"SELECT LOC_GROUP,SUM(LOC_COUNT) AS LOC_COUNT,GROUP_CONCAT(LOC_LIST SEPARATOR  '|') AS LOC_LIST
                                FROM
                                (
                                SELECT L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT,COUNT(DISTINCT L.LOC) AS LOC_COUNT,GROUP_CONCAT(DISTINCT L.LOC) AS LOC_LIST
                                FROM `inv_lot_loc_lpn_case` INV
                                INNER JOIN LOCATION  L ON INV.LOC = L.LOC 
                                INNER JOIN lot_attribute LOT ON INV.LOT = LOT.LOT
                                WHERE INV.INV_QTY > 0  AND L.IS_ACTIVE = 'Y' AND L.`STATUS` = 'OK'  AND L.LOC_CATEGORY_SC = @LocCategory AND `COLUMN` = @Zone
                                AND INV.`ALLOCATED_QTY` = 0 AND INV.`HOLD_QTY` = 0 AND INV.`PICKED_QTY`=0 AND INV.`PUTAWAY_QTY` = 0
                                GROUP BY L.LOC_GROUP,INV.SKU_ID,LOT.EXTERNAL_LOT
                                ) AS LOC_GROUP_INV
                                GROUP BY LOC_GROUP
                                HAVING COUNT(1) <= {0}", skuExtLotQty);
            List<LocGroupInvInfo> locGroupNoMovingInfos = this.baseRepository.SqlQuery<LocGroupInvInfo>(sql, new { LocCategory = locCategory, Zone = zone });
            List<LocGroupInvInfo> invalidLocGroupInfos = new List<LocGroupInvInfo>();
            // A group is kept only if both queries report the same location count, meaning none of
            // its stock is busy, and that count is within maxLocUsedQty. For example, 6 locations
            // overall but 5 idle drops the group.
            foreach (LocGroupInvInfo locGroupAll in locGroupInfos)
            {
                LocGroupInvInfo locGroupNoMoving = locGroupNoMovingInfos.FirstOrDefault(n => n.LOC_GROUP == locGroupAll.LOC_GROUP);
                if (locGroupNoMoving == null || locGroupAll.LOC_COUNT != locGroupNoMoving.LOC_COUNT || locGroupAll.LOC_COUNT > maxLocUsedQty)
                {
                    invalidLocGroupInfos.Add(locGroupAll);
                }
            }
            if (invalidLocGroupInfos.Count > 0)
            {
                locGroupInfos.RemoveAll(invalidLocGroupInfos);
            }

            if (locGroupInfos.Count > 0)
            {
                // An optional list of groups narrows the candidates. A null or empty list means no
                // narrowing.
                if (optimizeInvInfo.LocGroups != null && optimizeInvInfo.LocGroups.Count>0)
                {
                    locGroupInfos = locGroupInfos.Where(n => optimizeInvInfo.LocGroups.Contains(n.LOC_GROUP)).ToList();
                }
                
                if (locGroupInfos.Count == 0)
                {
                    return new List<LocGroupInvInfo>();
                }

                List<string> locGroups = locGroupInfos.Select(n => n.LOC_GROUP).ToList();

                // Groups that are the destination of move pick details with status 10 are left
                // out. Group names are inlined into the IN clause through GetSqlIn.
                sql = @"SELECT L.LOC_GROUP
                                    FROM INV_MOVE_PICK_DETAIL MOVE
                                    INNER JOIN LOCATION  L ON MOVE.TO_LOC = L.LOC 
                                    WHERE MOVE_STATUS_SC = 10 AND L.LOC_GROUP IN ('" + CommonMethod.GetSqlIn(locGroups) + "')";
                List<string> locGroupsInMoving = baseRepository.SqlQuery(sql);

                // The caller's filter is applied after the moving-group exclusion, and the results
                // are then sorted by location count.
                return locGroupInfos.Where(n => !locGroupsInMoving.Contains(n.LOC_GROUP)).Where(n => filter(n)).OrderBy(n => n.LOC_COUNT).ToList();
            }

            return new List<LocGroupInvInfo>();
        }
    }
}
