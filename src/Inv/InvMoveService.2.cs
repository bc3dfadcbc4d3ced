/*
 * Confirms stock-move picks against a move order and keeps the order's status and process steps in
 * line with the statuses of its details. A confirm request enters through DetailsConfirmMain,
 * which turns a scanned SKU barcode and lot attributes into IDs, takes a lock on the move order,
 * checks the order and locations, and selects New pick rows whose quantities cover the requested
 * amount, splitting one row when needed. Inside a database transaction the selected rows are
 * handed to ConfirmMain through SetPickDetails. A failure there is rolled back and returned as a
 * failed SyncResult instead of thrown. UpdateOrderStatus derives the order status from the detail
 * statuses, then stamps or clears the execution fields of each process step.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService : IInvMoveService
    {
        /// <summary>
        /// Throws Inv_000143 unless every Confirmed pick row still has a matching inventory row at
        /// its target whose available quantity is at least the row's move quantity. Rows in any
        /// other status are not checked.
        /// </summary>
        private void CheckInventoryNoChange()
        {
            // Loads all target locations in one query, so the loop does not query once per row for
            // its location flag.
            var locids = PickDetails.Select(s => s.TO_LOC).Distinct().ToList();
            var locDtos = _repo.GetByQuery<location>(q => locids.Contains(q.LOC));
            foreach (var pick  in PickDetails)
            {
                if (InvMoveStatus.Confirmed == pick.MOVE_STATUS_SC)
                {
                    string lpnid = pick.TO_LPN_ID;
                    var locDto = locDtos.FirstOrDefault(f => f.LOC == pick.TO_LOC);
                    // A target location with IS_LOSE_ID "Y" keeps no LPN, so the lookup searches
                    // for stock under "N/A" rather than the row's TO_LPN_ID.
                    if (locDto != null && locDto.IS_LOSE_ID == "Y")
                    {
                        lpnid = "N/A";
                    }
                    var inv = _repo.Get<vinventory>(n => n.LOT == pick.LOT && n.LOC == pick.TO_LOC && n.LPN_ID == lpnid && n.CASE_ID == pick.TO_CASE_ID);
                    if (inv != null && !(inv.AVAILABLE_QTY < pick.MOVE_QTY))
                    {
                        continue;
                    }
                    throw new BusinessException(C.R("Inv_000143"));
                }
            }

        }
        /// <summary>
        /// When step is Closed, the order takes that status directly. Otherwise the status comes
        /// from the distinct detail statuses. A status greater than zero overrides the derived one
        /// only for ResetProcess.
        /// </summary>
        public virtual void UpdateOrderStatus(int step, bool isCancel = false, bool isReloadDetail = false, int status = 0)
        {
            bool isPartStatus = false;
            if (step == InvMoveStatus.Closed)
            {
                _order.MOVE_STATUS_SC = step;
            }
            else
            {
                if (isReloadDetail)
                {
                    // Reloads details and processes from the database so that status changes made
                    // elsewhere are counted.
                    Details.ForEach(f => _repo.Reload(f));
                    Processes.ForEach(f => _repo.Reload(f));
                }

                List<int> detailStatus = Details.Select(n => n.MOVE_STATUS_SC).Distinct().ToList();
                if (!detailStatus.Any())
                {
                    // An order with no details is treated as New.
                    detailStatus.Add(InvMoveStatus.New);
                }
                // The state is partial when details disagree, or when they agree on a status that
                // no process step carries.
                isPartStatus = detailStatus.Count > 1 || !Processes.Any(n => n.STATUS == detailStatus[0]);
                if (isPartStatus)
                {
                    var sys = new SysCodeSetting(SysCodeSetting.MOVE_STATUS, _unity);
                    var sysMaxStatus = detailStatus.Max();
                    if (Processes.Any(n => n.STATUS == sysMaxStatus))
                    {
                        var detail = sys.GetDetail(sysMaxStatus.ToString());
                        // Takes the code with the highest SEQ_NO below the highest detail status,
                        // which is the step before it. For example, details at two statuses, with
                        // a process for the higher one, leave the order one step before that. Last
                        // throws if no code ranks lower.
                        _order.MOVE_STATUS_SC = Convert.ToInt32(sys.Details.OrderBy(n=>n.SEQ_NO).Last(n => n.SEQ_NO < detail.SEQ_NO).SYS_CODE);
                    }
                    else
                    {
                        _order.MOVE_STATUS_SC = sysMaxStatus;
                    }
                }
                else
                {
                    // When all details agree, a cancel falls back to the previous process status,
                    // or New if there is none; otherwise the order takes the requested step.
                    _order.MOVE_STATUS_SC = isCancel ? (PrevProcess == null ? InvMoveStatus.New : PrevProcess.STATUS) : step;
                }
            }
            ResetProcess(status>0?status:_order.MOVE_STATUS_SC);
            UpdateOrderProcess(isCancel, isPartStatus);
        }

        /// <summary>
        /// Stamps the process steps relative to Process.SEQ_NO: later steps are cleared, the
        /// current step is stamped, and earlier steps are left alone. Only Closed orders use the
        /// other branch.
        /// </summary>
        private void UpdateOrderProcess(bool isCancel, bool isPartStatus)
        {
            foreach (var item in Processes)
            {
                if (_order.MOVE_STATUS_SC.Equals(InvMoveStatus.Closed))
                {
                    // For a Closed order, only the step whose STATUS is Closed gets begin and end
                    // times and the user.
                    if (item.STATUS != _order.MOVE_STATUS_SC) continue;
                    item.EXECUTE_E_DATE = DateTime.Now;
                    item.EXECUTE_B_DATE = item.EXECUTE_E_DATE;
                    item.EXECUTE_BY = loginUser.UserID;
                }
                else
                {
                    if (item.SEQ_NO > Process.SEQ_NO)
                    {
                        // Later steps are cleared so that a rollback does not leave stale times
                        // behind. Steps that are already empty are skipped without
                        // AutoFillModelData.
                        if (item.EXECUTE_E_DATE != null || item.EXECUTE_B_DATE != null ||
                            !string.IsNullOrEmpty(item.EXECUTE_BY))
                        {
                            item.EXECUTE_E_DATE = null;
                            item.EXECUTE_B_DATE = null;
                            item.EXECUTE_BY = null;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else if (item.SEQ_NO == Process.SEQ_NO)
                    {
                        if (isPartStatus)
                        {
                            // A partial step keeps its first begin time and loses any end time,
                            // because it is still running.
                            if (item.EXECUTE_B_DATE == null)
                            {
                                item.EXECUTE_B_DATE = DateTime.Now;
                            }

                            if (item.EXECUTE_E_DATE != null)
                            {
                                item.EXECUTE_E_DATE = null;
                            }
                            //更新状态人
                            item.EXECUTE_BY = loginUser.UserID;
                        }
                        else
                        {
                            // On a cancel, the current step keeps its times but still passes
                            // through AutoFillModelData.
                            if (!isCancel)
                            {
                                item.EXECUTE_E_DATE = DateTime.Now;
                                item.EXECUTE_B_DATE = item.EXECUTE_E_DATE;
                                item.EXECUTE_BY = loginUser.UserID;
                            }
                        }
                    }
                    else
                    {
                        continue;
                    }
                }


                CommonMethod.AutoFillModelData(item, _unity);
            }
        }
        public void SetPickDetails(List<inv_move_pick_detail> pickDetails)
        {
            // Stores the rows that ConfirmMain works on. It must be called before ConfirmMain.
            _pickConfirmDetails = pickDetails;
        }

        /// <summary>
        /// Checks that the given source and target locations exist, and rewrites them with the
        /// stored spelling.
        /// </summary>
        private void CheckLocAndSetValue(InvMovePickDetailQueryDTO pickDto)
        {
            var locs = new List<string>() { pickDto.LOC, pickDto.TO_LOC }.RemoveNull().ToList();
            var locData = _repo.GetByQuery<location>(q => locs.Contains(q.LOC)).ToList();
            // Throws only when none of the given codes is found. If one of two codes is found, the
            // other passes unchanged.
            if (locs.Any() && !locData.Any())
            {
                throw new BusinessException(string.Format(C.R("Inv_000145"), string.Join(",", locs.ToArray())));
            }
            if (!string.IsNullOrEmpty(pickDto.LOC))
            {
                // The upper-case comparison lets a code in other letter case be replaced by the
                // database's form, when the query returned it.
                var loc = locData.FirstOrDefault(f => f.LOC.ToUpper() == pickDto.LOC.ToUpper());
                if (loc != null)
                {
                    pickDto.LOC = loc.LOC;
                }
            }
            if (!string.IsNullOrEmpty(pickDto.TO_LOC))
            {
                var loc = locData.FirstOrDefault(f => f.LOC.ToUpper() == pickDto.TO_LOC.ToUpper());
                if (loc != null)
                {
                    pickDto.TO_LOC = loc.LOC;
                }

            }

        }
        public List<SyncResult> DetailsConfirmMain(InvMovePickDetailQueryDTO pickDto, LotAttributeDTO lotInfo)
        {
            List<string> lotList = new List<string>();
            List<string> skuList = new List<string>();

            // Lot attributes are only resolved when a SKU barcode is given, because the lot lookup
            // needs the resolved SKU IDs.
            if (!string.IsNullOrEmpty(pickDto.SKU_ID))
            {
                skuList = CommonMethod.GetSkuIDBySkuBarcode(pickDto.OWNER_ID, pickDto.SKU_ID, _unity);

                if (lotInfo != null)
                {
                    var lotInfoDTO = lotInfo.ToConvertValue<LotAttributeDTO>();
                    // Lots are searched only when CheckModelIsNull returns true for the converted
                    // attributes. An empty lot result then throws InvMoveService_00003, so no row
                    // can match.
                    if (lotInfoDTO != null && CommonMethod.CheckModelIsNull<LotAttributeDTO>(lotInfoDTO, null))
                    {
                        lotList = CommonMethod.GetLotListByLotAttribute<LotAttributeDTO>(skuList, lotInfoDTO, _unity);
                        if (lotList.Count == 0)
                            throw new BusinessException(C.R("InvMoveService_00003"));
                    }
                }
            }

            // A barcode that resolves to more than one SKU is rejected. If nothing resolves,
            // SKU_ID is left as given.
            if (skuList.Any() && skuList.Count > 1)
                throw new BusinessException(C.R("InvMoveService_00004"));

            // Exactly one resolved SKU replaces the barcode in SKU_ID, so the detail query filters
            // on the SKU ID.
            if (skuList.Any())
                pickDto.SKU_ID = skuList.First();

            return DetailsConfirmMain(pickDto, lotList);
        }

        /// <summary>
        /// Validation errors before the transaction are thrown to the caller. Errors inside it are
        /// returned as a SyncResult with IS_OK "N".
        /// </summary>
        public List<SyncResult> DetailsConfirmMain(InvMovePickDetailQueryDTO pickDto, List<string> lotList)
        {
            var keyModule = "InvMoveConfirm";
            var keyValue = _order.MOVE_ID;
            // The lock is keyed on module and MOVE_ID, so two confirms of the same order cannot
            // run at once. It is held until the using block ends.
            using (var lockProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(keyModule, keyValue))
            {
                lockProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                lockProxy.Lock();
                List<SyncResult> result = new List<SyncResult>();
                if (string.IsNullOrEmpty(pickDto.MOVE_ID))
                {
                    pickDto.MOVE_ID = _order.MOVE_ID;
                }

                if (pickDto.MOVE_QTY <= 0)
                {
                    throw new BusinessException(C.R("Processor_Inv_000007"));
                }
                CheckLocAndSetValue(pickDto);
                CheckExist();
                CheckOrderStatus(InvMoveStatus.PartAllocated, InvMoveStatus.Allocated, InvMoveStatus.PartConfirmed);
                SearchParameters parameters = new SearchParameters();
                // Overrides any status the caller sent, so that only New pick rows are matched by
                // the DTO-built filter.
                pickDto.MOVE_STATUS_SC = InvMoveStatus.New.ToString();
                CommonMethod.GetSqlWhereByModel<InvMovePickDetailQueryDTO, inv_move_pick_detail>(parameters, pickDto, string.Empty);
                if (lotList.Any())
                {
                    parameters.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "LOT",
                        Method = QueryMethod.In,
                        Value = lotList.ToArray()
                    });
                }
                var pickList = _unitofWork.DataContext.inv_move_pick_detail.Where(parameters.QueryModel).ToList();
                if (!pickList.Any())
                {
                    throw new BusinessException(C.R("Inv_000146"));
                }

                var totalMoveQty = pickDto.MOVE_QTY;
                // The request may not exceed the combined quantity of the matching New rows, or
                // GeneralPickInfo could not cover it.
                if (totalMoveQty > pickList.Sum(s => s.MOVE_QTY))
                {
                    throw new BusinessException(C.R("Inv_000147"));
                }

                // Marks the chosen rows Confirmed in memory and may shorten one of them. It
                // returns the split-off remainder row, or null.
                var pickDetail = GeneralPickInfo(pickDto, pickList);

                // The Confirmed mark only identifies the rows GeneralPickInfo chose. The loop
                // below sets them back to Allocated before ConfirmMain runs.
                var pickConfirmDetails = pickList.Where(n => n.MOVE_STATUS_SC.Equals(InvMoveStatus.Confirmed)).ToList();

                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        pickConfirmDetails.ForEach(n =>
                        {
                            n.MOVE_STATUS_SC = InvMoveStatus.Allocated;
                            // Non-empty target values from the request replace the row's own
                            // target, and empty ones keep it.
                            n.TO_LOC = !string.IsNullOrEmpty(pickDto.TO_LOC) ? pickDto.TO_LOC : n.TO_LOC;
                            n.TO_LPN_ID = !string.IsNullOrEmpty(pickDto.TO_LPN_ID) ? pickDto.TO_LPN_ID : n.TO_LPN_ID;
                            n.TO_CASE_ID = !string.IsNullOrEmpty(pickDto.TO_CASE_ID) ? pickDto.TO_CASE_ID : n.TO_CASE_ID;
                        });
                        SetPickDetails(pickConfirmDetails);

                        List<SyncResult> processResult = ConfirmMain();
                        CheckProcessReuslt(processResult);
                        if (pickDetail != null)
                        {
                            // The split row is added only after ConfirmMain succeeds. The row it
                            // was split from already holds the reduced quantity.
                            _unitofWork.DataContext.inv_move_pick_detail.Add(pickDetail);
                            _unitofWork.Commit();
                        }
                        transaction.Commit();
                        result.AddRange(processResult);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Resets the unit of work before rollback so that tracked changes are
                            // not saved by a later commit. A failing rollback is only logged, and
                            // the original error is still reported.
                            _unitofWork.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception exc)
                        {
                            LogEx.LogDebug(exc.Message);
                        }

                        LogEx.LogInfo(C.R("Inv_000144") + ex.Message);
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = _order.MOVE_ID,
                            ERROR_MSG = ex.Message
                        });
                        return result;
                    }
                }



                return result;

            }
        }

        /// <summary>
        /// Chooses which New rows cover pickDto.MOVE_QTY in three ways: a single row with exactly
        /// that quantity, then a combination of whole rows, then a greedy pass in list order that
        /// may split a row. The return value is non-null only when a row was split.
        /// </summary>
        public inv_move_pick_detail GeneralPickInfo(InvMovePickDetailQueryDTO pickDto, List<inv_move_pick_detail> pickDetails)
        {
            inv_move_pick_detail pickDetail = null;
            var pickData = pickDetails.FirstOrDefault(n => n.MOVE_QTY == pickDto.MOVE_QTY);
            if (pickData != null)
            {
                pickData.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                // An exact match needs no split, so null is returned.
                return pickDetail;
            }

            // Null quantities count as 0 in the combination search.
            var result = CommonMethod.CombinationSumMinLength(pickDetails.Select(n => n.MOVE_QTY ?? 0).ToArray(), pickDto.MOVE_QTY);

            if (result.Any())
            {
                foreach (var item in result)
                {
                    // Requiring New stops a row from being chosen twice when two rows have the
                    // same quantity.
                    var detail = pickDetails.First(n => n.MOVE_QTY == item && n.MOVE_STATUS_SC == InvMoveStatus.New);
                    detail.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                }
            }
            else
            {
                decimal newQty = pickDto.MOVE_QTY;
                for (int i = 0; i < pickDetails.Count; i++)
                {
                    // The row that exceeds what remains is cut to the remainder, and the excess
                    // goes to a new row. For example, with rows 5 and 8, a request of 10, and no
                    // combination found, the first row is confirmed whole with 5 left. The second
                    // row is then cut to 5, and a New row of 3 is built.
                    if (pickDetails[i].MOVE_QTY > newQty)
                    {
                        var reduceQty = CommonMethod.GetDecReduce(new decimal?[] { pickDetails[i].MOVE_QTY - newQty });
                        pickDetails[i].MOVE_QTY = newQty;
                        newQty = 0;
                        pickDetail = BuildNewPickDetails(pickDetails[i], reduceQty);

                    }
                    else
                    {
                        newQty = CommonMethod.GetDecReduce(new decimal?[] { newQty, pickDetails[i].MOVE_QTY });
                    }
                    pickDetails[i].MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                    //修改当前单据拣货数量，并进行拆单
                    if (newQty == 0)
                    {
                        break;
                    }
                }


            }
            return pickDetail;
        }
        /// <summary>
        /// Builds the split-off row as a copy of the original with its own GUID, audit fields and
        /// the remaining quantity. Its New status leaves it open for a later confirm.
        /// </summary>
        private inv_move_pick_detail BuildNewPickDetails(inv_move_pick_detail pickData, decimal newMoveQty)
        {
            inv_move_pick_detail detail = new inv_move_pick_detail();

            detail.Extend(pickData);
            detail.GUID = CommonMethod.GenerateGUID();
            detail.CREATED_BY = loginUser.UserID;
            detail.CREATED_DATE = DateTime.Now;
            detail.UPDATED_BY = loginUser.UserID;
            detail.UPDATED_DATE = DateTime.Now;
            detail.MOVE_QTY = newMoveQty;
            // Reads LINE_ID through the inv_move_detail navigation, which must be loaded on
            // pickData.
            detail.LINE_ID = pickData.inv_move_detail.LINE_ID;
            detail.MOVE_STATUS_SC = InvMoveStatus.New;
            detail.IS_SYNC_UPD = "N";
            detail.OPERATION_DEVICE_TYPE = "PC";
            return detail;
        }
    }
}
