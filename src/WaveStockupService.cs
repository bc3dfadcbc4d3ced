/*
 * Cancels the stock-up of one or more waves. It loads the waves, their orders, stock-up rows and
 * process records in bulk, and aborts the whole batch if any stock-up row has release status "20"
 * or a later step has finished. Otherwise each wave that is not closed has its pick tasks and new
 * stock-up rows removed, its order and line quantities and statuses reset, and its stock-up
 * process records rolled back. Matching new replenishments are then unlinked and the wave's
 * stock-up details deleted. Each wave is committed separately, so an exception on a later wave
 * leaves earlier waves saved.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quantum.Applications.Cloud;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Async;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.TaskAlloc;
using SCM.WMS7.Service.WorkData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// Returns one SyncResult per handled wave, or a single failure row when the batch aborts.
        /// A null or empty list returns an empty list and changes nothing.
        /// </summary>
        public List<SyncResult> WaveCancelStockup(List<string> Waveids)
        {
            // With automatic change detection off, edits to loaded entities are not found by
            // scanning. That is why every changed order, detail, process row and wave below is
            // passed to _repo.Update.
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            var WavePickTaskService = _unity.Resolve<WavePickTaskService>();
            var result = new List<SyncResult>();
            var invMoveTaskService = _unity.Resolve<InvFunction>();
            var InvInfoService = _unity.Resolve<InvInfoService>();
            var wh = _unity.Resolve<WHConfigQueryDTO>();
            var TaskControlService = _unity.Resolve<TaskControlService>();
            // Resolved from the container and used only for DeleteDetails at the end of each wave.
            var WaveStockupService = _unity.Resolve<IWaveStockupService>();
            // Its OnlyCommitToUnitOfWork call comes just before each wave's commit.
            var unitWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            try
            {
                if (Waveids != null && Waveids.Count > 0)
                {
                    // All rows for every requested wave are fetched once here and filtered in
                    // memory per wave inside the loop.
                    var waveList = _repo.GetByQuery<wave>(q => Waveids.Contains(q.WAVE_ID));
                    var waveDetailList = _repo.GetByQuery<wave_detail>(q => Waveids.Contains(q.WAVE_ID));
                    // Only the wave status rows of the stock-up step are kept, one of which is
                    // rolled back per wave.
                    var waveProcessList = _repo.GetByQuery<wave_status>(q => Waveids.Contains(q.WAVE_ID) && q.STATUS == OrderOptionStep.Stockup);

                    // The order ids cover all requested waves. For example, waves W1 and W2 that
                    // contain orders A, B and B give [A, B].
                    var shippingorderids = waveDetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    var orderList = _repo.GetByQuery<shipping_order>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID));
                    var orderDetailList = _repo.GetByQuery<shipping_order_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID));
                    var orderprocessList = _repo.GetByQuery<shipping_process>(q => shippingorderids.Contains(q.ORDER_ID));
                    var processList = _repo.GetByQuery<shipping_process_list>(q => shippingorderids.Contains(q.ORDER_ID));
                    var stockupList = _repo.GetByQuery<shipping_stockup_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID));
                    var waveStockupList = _repo.GetByQuery<wave_stockup_detail>(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID));


                    var opStepList = new List<decimal?> { OrderOptionStep.Allocate, OrderOptionStep.Pick, OrderOptionStep.Shipping };
                    var releaseStatusList = stockupList.Select(s => s.RELEASE_STATUS).Distinct().ToList();
                    // A single stock-up row with release status "20" in any requested wave aborts
                    // every wave before anything changes. The outer catch turns this into one
                    // failure row.
                    if (releaseStatusList != null && releaseStatusList.Count > 0 && releaseStatusList.Contains("20"))
                    {
                        throw new Exception(C.R("Outbound_000524"));
                    }
                    // Any wave status row whose SEQ_NO is the allocate, pick or shipping step and
                    // that has both begin and end dates blocks the cancel. The error message names
                    // that step.
                    var lastWaveStatus = _repo.GetByQuery<wave_status>(q => Waveids.Contains(q.WAVE_ID)).Where(p => (p.EXECUTE_B_DATE != null && p.EXECUTE_E_DATE != null) && opStepList.Contains(p.SEQ_NO)).FirstOrDefault();
                    if (lastWaveStatus != null)
                    {
                        throw new Exception(string.Format(C.R("Outbound_000549"), C.R(lastWaveStatus.STATUS_NAME)));
                    }
                    // New and newly allocated replenishments linked to the waves are passed to
                    // PrepareTaskData before any task is cancelled in the loop.
                    var newReplenishmenStatus = new string[] { ReplenishmentStatus.NewAllocated.ToString(), ReplenishmentStatus.New.ToString() };
                    var newRpledList = _repo.GetByQuery<replenishment>(q => Waveids.Contains(q.WAVE_ID) && newReplenishmenStatus.Contains(q.REPLENISHMENT_STATUS_SC));
                    TaskControlService.PrepareTaskData(newRpledList.ToArray());
                    foreach (var item in waveList)
                    {
                        // A closed wave gets a failure row and is skipped, and the remaining waves
                        // still run.
                        if (item != null && item.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                        {
                            result.Add(new SyncResult { WH_ID = "", DATA_ID = item.WAVE_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("Outbound_000494") });
                            continue;
                        }
                        // Collects the stock-up rows deleted for this wave, which later decide
                        // which replenishments are cancelled.
                        var delstockuplist = new List<shipping_stockup_detail>();
                        var waveprocess = waveProcessList.FirstOrDefault(f => f.WAVE_ID == item.WAVE_ID);
                        var waveDetailCurrent = waveDetailList.Where(w => w.WAVE_ID == item.WAVE_ID).ToList();
                        if (waveDetailCurrent.Count > 0)
                        {
                            var noworderids = waveDetailCurrent.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            var nowstockupList = stockupList.Where(w => noworderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                            var waveStockupListC = waveStockupList.Where(w => noworderids.Contains(w.SHIPPING_ORDER_ID)).ToList();

                            // Pick tasks and stock-up task data are cancelled only when the wave's
                            // orders have shipping or wave stock-up rows.
                            if (nowstockupList.Count > 0 || waveStockupListC.Count > 0)
                            {
                                // If either call throws, the wave gets a failure row and the rest
                                // of its work, including its commit, is skipped. A
                                // BusinessException also keeps its message code.
                                try
                                {
                                    //删除波次集合
                                    WavePickTaskService.DeleteByWaveId(item.WAVE_ID);
                                    //删除库存集合
                                    TaskControlService.CancelTaskData(nowstockupList.ToArray(), false, true);
                                }
                                catch (BusinessException err)
                                {
                                    result.Add(new SyncResult { WH_ID = "", DATA_ID = item.WAVE_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = err.Message, ERROR_MSG_CODE = err.MesssageCode });
                                    continue;
                                }
                                catch (Exception err)
                                {
                                    result.Add(new SyncResult { WH_ID = "", DATA_ID = item.WAVE_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = err.Message });
                                    continue;
                                }

                                // Walks backwards so that RemoveAt(i) shifts only rows already
                                // visited. With three rows, removing index 2 and then index 1
                                // still leaves index 0 to check.
                                for (int i = nowstockupList.Count - 1; i > -1; i--)
                                {
                                    // Only rows still in New status are deleted. Other rows stay
                                    // in nowstockupList and drive the order totals and statuses
                                    // below.
                                    if (nowstockupList[i].STOCKUP_STATUS_SC == ProcessStatus.New)
                                    {
                                        var tempid = nowstockupList[i].SHIPPING_ORDER_ID;
                                        var orderlineid = nowstockupList[i].LINE_ID;
                                        var rlineid = nowstockupList[i].ORDER_LINE_ID;
                                        // The stock-up row is deleted by order id and its own
                                        // LINE_ID, while the order detail is matched through
                                        // ORDER_LINE_ID.
                                        _repo.Delete<shipping_stockup_detail>(tempid, orderlineid);
                                        var curorderD = orderDetailList.FirstOrDefault(f => f.SHIPPING_ORDER_ID == tempid && f.LINE_ID == rlineid);
                                        if (curorderD != null)
                                        {
                                            curorderD.STOCKUP_QTY = 0;
                                            curorderD.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                                        }
                                        _repo.Update<shipping_order_detail>(curorderD);
                                        delstockuplist.Add(nowstockupList[i]);
                                        nowstockupList.RemoveAt(i);
                                    }
                                }
                            }
                            var curorderList = orderList.Where(w => noworderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                            if (curorderList.Count > 0)
                            {
                                var nowprocessList = processList.Where(w => noworderids.Contains(w.ORDER_ID)).ToList();
                                curorderList.ForEach(f =>
                                {
                                    // An order keeps Processing status if any of its stock-up rows
                                    // survived, and otherwise goes back to New.
                                    if (nowstockupList.Where(w => w.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID).ToList().Count > 0)
                                    {
                                        f.STOCKUP_STATUS_SC = ProcessStatus.Processing;
                                    }
                                    else
                                    {
                                        f.STOCKUP_STATUS_SC = ProcessStatus.New;
                                    }
                                    // The total is the sum over the surviving rows. For example,
                                    // rows of 4 and 6 give 10, and no rows gives 0.
                                    f.TOTAL_STOCKUP_QTY = nowstockupList.Where(w => w.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID).Sum(s => s.STOCKUP_QTY).Value;
                                    AutoFillModelData(f);
                                    _repo.Update<shipping_order>(f);
                                    var curorderProcess = orderprocessList.FirstOrDefault(q => q.ORDER_ID == f.SHIPPING_ORDER_ID);
                                    if (curorderProcess != null)
                                    {
                                        // The stock-up step row keeps its begin date while
                                        // Processing. It loses both dates when reset to New.
                                        var opProcess = nowprocessList.FirstOrDefault(q => q.ORDER_ID == f.SHIPPING_ORDER_ID && q.EXECUTE_OPSTEP_SC == OrderOptionStep.Stockup);
                                        if (opProcess != null)
                                        {
                                            if (f.STOCKUP_STATUS_SC == ProcessStatus.Processing)
                                            {
                                                opProcess.PROCESS_STATUS = ProcessStatus.Processing;
                                                opProcess.EXECUTE_E_DATE = null;
                                            }
                                            else
                                            {
                                                opProcess.PROCESS_STATUS = ProcessStatus.New;
                                                opProcess.EXECUTE_B_DATE = null;
                                                opProcess.EXECUTE_E_DATE = null;
                                            }
                                            AutoFillModelData(opProcess);
                                            _repo.Update<shipping_process_list>(opProcess);
                                        }
                                        // The order's operation flow is recomputed from all of its
                                        // process rows after the stock-up row has changed.
                                        curorderProcess.ORDER_OPERATION_FLOW = Common.CommonMethod.GetOperationFlowStatus(f.SHIPPING_ORDER_ID, curorderProcess.ORDER_OPERATION_FLOW, nowprocessList.Where(w => w.ORDER_ID == f.SHIPPING_ORDER_ID).ToList(), "OT", false);
                                        AutoFillModelData(curorderProcess);
                                        _repo.Update<shipping_process>(curorderProcess);
                                    }
                                });
                                // The wave becomes PartStockup only if it was in Stockup status
                                // and some process row of its orders is still Processing. In every
                                // other case it becomes New.
                                if (nowprocessList.Where(w => w.PROCESS_STATUS == ProcessStatus.Processing).ToList().Count > 0 && item.WAVE_STATUS_SC == SCM.WMS7.DTO.Enum.WaveStatus.Stockup.ToString())
                                {
                                    //部分备货
                                    item.WAVE_STATUS_SC = SCM.WMS7.DTO.Enum.WaveStatus.PartStockup.ToString();
                                }
                                else
                                {
                                    item.WAVE_STATUS_SC = SCM.WMS7.DTO.Enum.WaveStatus.New.ToString();
                                }

                                // The wave total is the sum of the order totals just set above, so
                                // no value here is null.
                                item.TOTAL_STOCKUP_QTY = curorderList.Sum(s => s.TOTAL_STOCKUP_QTY.Value);
                                _repo.Update<wave>(item);

                                // The wave's stock-up status row follows the same date rule as the
                                // order process rows, based on the new wave status.
                                if (waveprocess != null)
                                {
                                    if (item.WAVE_STATUS_SC == WaveStatus.PartStockup.ToString())
                                    {
                                        waveprocess.EXECUTE_E_DATE = null;
                                    }
                                    else
                                    {
                                        waveprocess.EXECUTE_B_DATE = null;
                                        waveprocess.EXECUTE_E_DATE = null;
                                    }
                                    AutoFillModelData(waveprocess);
                                    _repo.Update<wave_status>(waveprocess);
                                }
                            }
                        }


                        //查询关联的补货计划取消关联关系
                        var delReplenList = newRpledList.Where(w => w.WAVE_ID == item.WAVE_ID).ToList();
                        // A replenishment is cancelled only if a deleted stock-up row has the same
                        // owner and SKU and has LOC equal to its TO_LOC.
                        if (delReplenList.Count > 0)
                        {
                            delReplenList.ForEach(f =>
                            {
                                //判断当前的补货计划是不是已经被取消
                                var curdel = delstockuplist.FirstOrDefault(d => d.OWNER_ID == f.OWNER_ID && d.SKU_ID == f.SKU_ID && d.LOC == f.TO_LOC);
                                if (curdel != null)
                                {
                                    // If cancelling the task throws, this replenishment is left as
                                    // it is and the next one is tried.
                                    try
                                    {
                                        TaskControlService.CancelTaskData(f);
                                    }
                                    catch { return; }
                                    // The replenishment row is deleted first, and then its move
                                    // order if it has a MOVE_ID.
                                    _repo.Delete<replenishment>(f.REPLENISHMENT_ID);
                                    if (!string.IsNullOrEmpty(f.MOVE_ID))
                                        InvInfoService.DeleteInvMoveOrder(f.MOVE_ID, _unity, _unitofWork, wh);
                                }
                            });
                        }
                        // 删除balcode
                        _repo.BatchDelete<wave_stockup_lpn_sampled_dtl>(x => x.WAVE_ID == item.WAVE_ID);
                        //更新订单单据备货状态
                        var waveStockupEnumable = waveStockupList.Where(w => waveDetailCurrent.Any(d => d.SHIPPING_ORDER_ID == w.SHIPPING_ORDER_ID)).GroupBy(a => new { a.SHIPPING_ORDER_ID, a.ORDER_LINE_ID }).ToDictionary(k => k.Key, v => v.ToList());
                        // Only the wave stock-up rows of this wave's orders are grouped, so order
                        // details of other requested waves are left to their own pass.
                        foreach (var groupWaveStockup in waveStockupEnumable)
                        {
                            // Each group is one order line. Its detail has its stock-up quantity
                            // and status reset once, however many wave stock-up rows point at it.
                            var orderdet = orderDetailList.FirstOrDefault(f => f.SHIPPING_ORDER_ID == groupWaveStockup.Value.First().SHIPPING_ORDER_ID && f.LINE_ID == groupWaveStockup.Value.First().ORDER_LINE_ID);
                            if (orderdet != null)
                            {
                                orderdet.STOCKUP_QTY = 0;
                                orderdet.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                            }
                            _repo.Update<shipping_order_detail>(orderdet);
                        }
                        // The wave's details are deleted last, after all records that depend on
                        // them have been updated.
                        WaveStockupService.DeleteDetails(item.WAVE_ID);
                        // The wrapped unit of work is flushed into _unitofWork, and the commit
                        // then saves this wave alone.
                        unitWrap.OnlyCommitToUnitOfWork();
                        _unitofWork.Commit(true);
                        // The success row's DATA_ID lists all requested wave ids, not just this
                        // wave.
                        result.Add(new SyncResult { DATA_ID = string.Join(",", Waveids), IS_OK = "Y" });
                    }
                }
            }
            catch (Exception err)
            {
                // Catches any exception from the checks above or from a commit. Waves already
                // committed stay saved, and the one failure row carries all requested ids and a
                // prefixed message.
                result.Add(new SyncResult { WH_ID = "", DATA_ID = string.Join(",", Waveids), DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = $"{C.R("Outbound_000512")}:{err.Message}" });
            }
            return result;
        }


    }
}
