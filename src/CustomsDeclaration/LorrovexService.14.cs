/*
 * Reverses the picking of serial-numbered items. For each serial it finds the picked pick detail
 * it came from, counts how many units are cancelled against each pick detail, unlinks the serial
 * from its order, and adds a one-unit move line from the pick location to the location returned by
 * CancelCheck. All of this runs in one read-committed transaction. In order, the transaction
 * deletes the serial history, cancels pick and then allocation per order and order line, adjusts
 * stockup details for process orders flagged IS_ORDER_STOCKUP "Y", and finally creates and
 * confirms the moves. Any exception resets the unit of work and rolls back before rethrowing.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.ThirdPlatform;
using SCM.WMS7.DTO.Wrap;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Formulas;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.PublicResultServer;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore;
using Newtonsoft.Json;
using static Quantum.FrameWorkCore.WebUI.C;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 长江保税总机构
    /// </summary>
    public partial class LorrovexService : BaseService,ILorrovexService
    {
        public void CancelPick(List<SerialCancelPickDTO> SerialCancelPicks)
        {
            // Each serial counts as exactly one unit, used both in the over-cancel check and as
            // every move line's quantity.
            var QTY = 1;
            // The value returned here becomes TO_LOC of every move line and serial detail built
            // below.
            var LOCBC_CODE = this.CancelCheck();
            var serial_repo = Resolve<CrudRepository<inv_serial>>();
            var history_repo = Resolve<CrudRepository<shipping_serial_detail_history>>();
            var pickdetail_repo = Resolve<CrudRepository<shipping_pick_detail>>();
            var stockdetailrep = Resolve<CrudRepository<shipping_stockup_detail>>();
            var processRep = Resolve<CrudRepository<shipping_process>>();
            var allocationProcessor = Resolve<AllocationProcessor>();
            var pickProcessor = Resolve<PickProcessor>();
            // The same options object is handed to both the pick and the allocation processor.
            var options = new ShippingOrderOptions
            {
                IsNotReloadDetail = true
            };
            // GUIDs locate the inv_serial rows, while serial numbers locate the history rows,
            // which are later deleted with this same list.
            var serialnoslist = SerialCancelPicks.Select(x => x.SERIAL_GUID).ToList();
            var Serials = SerialCancelPicks.Select(x => x.SERIAL_NO).ToList();

            var inv_serials = serial_repo.GetByIDs(x=>x.SERIAL_GUID, serialnoslist);
            var shipping_serial_history = history_repo.GetByQuery(x=> Serials.Contains(x.SERIAL_NO), isNoTracking: true);

            // Order IDs come from the history rows, not the serial rows, and bound which process,
            // stockup and pick detail rows are considered.
            var orderids = shipping_serial_history.Select(x=>x.SHIPPING_ORDER_ID).ToList();
            var processlist = processRep.GetByIDs(x=>x.ORDER_ID, orderids);

            // Only pick details in the Pick step with a positive picked quantity can be matched to
            // a serial.
            var status = new List<int> { OrderOptionStep.Pick };
            // The stockup and pick detail sources are narrowed further with per-serial or
            // per-detail conditions before being read.
            var stockdetaildata = stockdetailrep.GetQueryableByQuery(x => orderids.Contains(x.SHIPPING_ORDER_ID));
            var pickdetaildata = pickdetail_repo.GetQueryableByQuery(x => orderids.Contains(x.SHIPPING_ORDER_ID)
            && x.PICKED_QTY > 0 && status.Contains(x.ORDER_STATUS_SC));
            // One move header per owner ID, filled with one detail line per cancelled serial.
            var movinvList = new Dictionary<string, InvMoveEditDTO>();
            // The intermediate Commit(true) calls below run inside this transaction, so only
            // trans.Commit at the end makes the work final.
            using (var trans = ((DbContext)_unitofWork.DataContext).Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Keyed by pick detail instance, with the number of serials cancelled against
                    // it. Example: three serials matching one pick detail with PICKED_QTY 2 pass
                    // as 1+0≤2 and 1+1≤2, but the third fails with 1+2>2 and throws the repeat
                    // error.
                    var pickdetailDic = new Dictionary<shipping_pick_detail, decimal>();
                    // Groups by owner and order. The first group seen for an owner seeds that
                    // owner's move header with its warehouse and its order as EXTERNAL_MOVE_ID;
                    // later groups of the same owner only add lines.
                    foreach (var serial in inv_serials.GroupBy(g => new { STOREROOM_NO =  g.OWNER_ID, g.SHIPPING_ORDER_ID }))
                    {
                        var firstSerial = serial.First();
                        if (!movinvList.ContainsKey(firstSerial.OWNER_ID))
                        {
                            movinvList.Add(firstSerial.OWNER_ID, new InvMoveEditDTO
                            {
                                WH_ID = firstSerial.WH_ID,
                                OWNER_ID = firstSerial.OWNER_ID,
                                SKU_OWNER_ID = firstSerial.OWNER_ID,
                                MOVE_MODE_SC = "OrderMove",
                                MOVE_TYPE_SC = "CancelPicked",
                                EXTERNAL_MOVE_ID = firstSerial.SHIPPING_ORDER_ID,
                                DETAILS = new List<InvMoveDetailEditDTO>()
                            });
                        }
                        #region 序列号状态更改
                        foreach (var item in serial)
                        {
                            // Starts from all candidate pick details, narrowed to the serial's
                            // order when it has one and to its order line when that is positive.
                            var itemPickDetails = pickdetaildata;
                            if (!string.IsNullOrEmpty(item.SHIPPING_ORDER_ID))
                            {
                                itemPickDetails = itemPickDetails
                              .Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && (x.PICKED_QTY > 0));
                            }
                            if (item.ORDER_LINE_ID != null && item.ORDER_LINE_ID > 0)
                            {
                                itemPickDetails = itemPickDetails
                                .Where(x => x.ORDER_LINE_ID == item.ORDER_LINE_ID);
                            }
                            // Prefers an exact SKU, LPN and case match, and falls back to any pick
                            // detail of the same SKU.
                            var pickdetail = itemPickDetails.FirstOrDefault(x=> x.SKU_ID == item.SKU_ID && x.LPN_ID == item.LPN_ID && x.CASE_ID == item.CASE_ID );
                            if (pickdetail == null)
                            {
                                pickdetail = itemPickDetails.FirstOrDefault(x => x.SKU_ID == item.SKU_ID);
                            }
                            if (pickdetail == null)
                            {
                                throw new BusinessException(string.Format(R("S01-2020921-error8"), item.SERIAL_NO));
                            }
                            // Rejects the serial when the units already counted against this pick
                            // detail plus this one would exceed its picked quantity.
                            if (pickdetail.PICKED_QTY < QTY + (pickdetailDic.ContainsKey(pickdetail) ? pickdetailDic[pickdetail] : 0))
                            {
                                throw new BusinessException(string.Format(R("S01-2020921-repeat"), pickdetail.PICK_ID));
                            }
                            #region 取消序列号后，该取消分配的明细加到dic中，后面取消分配时候，把明细传过去
                            if (pickdetailDic.ContainsKey(pickdetail))
                            {
                                pickdetailDic[pickdetail] += 1;
                            }
                            else
                            {
                                pickdetailDic.Add(pickdetail, 1);
                            }
                            #endregion
                            // The order fields are cleared only after the lookup above, which
                            // filters on them.
                            item.SERIAL_STATUS = 10;
                            item.SHIPPING_ORDER_ID = null;
                            item.ORDER_LINE_ID = null;
                            serial_repo.Update(item);
                            // Adds a line to the move of the pick detail's owner; the LPN is kept,
                            // and the target case comes from the pick detail's TO_CASE_ID.
                            movinvList[pickdetail.OWNER_ID].DETAILS.Add(new InvMoveDetailEditDTO
                            {
                                MOVE_QTY = QTY,
                                LOC = pickdetail.LOC,
                                TO_LOC = LOCBC_CODE,
                                LOT = pickdetail.LOT,
                                LPN_ID = pickdetail.LPN_ID,
                                TO_LPN_ID = pickdetail.LPN_ID,
                                CASE_ID = pickdetail.CASE_ID,
                                TO_CASE_ID = pickdetail.TO_CASE_ID,
                                SKU_ID = pickdetail.SKU_ID,
                                SKU_NAME = pickdetail.SKU_NAME,
                                OWNER_ID = pickdetail.OWNER_ID,
                                SKU_OWNER_ID = pickdetail.OWNER_ID,
                                IS_SERIAL = "Y",
                                SERIAL_DETAILS = new List<InvMoveSerialDetailEditDTO>
                                {
                                     new InvMoveSerialDetailEditDTO
                                     {
                                        SERIAL_NO = item.SERIAL_NO,
                                        LOC = pickdetail.LOC,
                                        TO_LOC = LOCBC_CODE,
                                        LOT = pickdetail.LOT,
                                        LPN_ID = pickdetail.LPN_ID,
                                        TO_LPN_ID = pickdetail.LPN_ID,
                                        CASE_ID = pickdetail.CASE_ID,
                                        TO_CASE_ID = pickdetail.TO_CASE_ID,
                                        SKU_ID = pickdetail.SKU_ID,
                                        SKU_NAME = pickdetail.SKU_NAME,
                                        OWNER_ID = pickdetail.OWNER_ID,
                                    }
                                }
                            });
                        }
                        #endregion
                    }
                    // The history delete and the serial updates are persisted together by the
                    // following commit, before any processor runs.
                    history_repo.Delete(x=> Serials.Contains(x.SERIAL_NO));
                    _unitofWork.Commit(true);
                    // Groups the distinct affected pick details by order and order line, with a
                    // null line treated as 0. Each group is cancelled in pick and then allocation,
                    // with a commit after each group.
                    foreach (var pickDetails in pickdetailDic.Keys.ToList().GroupBy(g => new { g.SHIPPING_ORDER_ID, ORDER_LINE_ID = g.ORDER_LINE_ID ?? 0 }))
                    {
                        var itemPickDetail = pickDetails.ToList();
                        #region 取消分配
                        // The processors are reused across groups, so status checking, data,
                        // options and details are set again on every iteration.
                        pickProcessor.IgnoreStatus();
                        pickProcessor.SetProcessData(pickDetails.Key.SHIPPING_ORDER_ID, pickDetails.Key.ORDER_LINE_ID, true, true);
                        pickProcessor.SetOptions(options);
                        // The whole dictionary is supplied, while Cancel receives only this
                        // group's pick details.
                        pickProcessor.SetPickDetails(pickdetailDic);
                        pickProcessor.Cancel(itemPickDetail);
                        // Allocation is fed pickProcessor.Detail, so it must run after the pick
                        // processor has been set up for the same order and line.
                        allocationProcessor.SetProcessData(pickProcessor.Detail, null, true, false, false, true, true, true);
                        allocationProcessor.SetOptions(options);
                        allocationProcessor.SetPickDetailDic(pickdetailDic);
                        allocationProcessor.Cancel(itemPickDetail);
                        _unitofWork.Commit(true);
                        #endregion

                    }
                    #region 处理加工单的一些业务
                    // Every cancelled pick detail whose order has a process row flagged
                    // IS_ORDER_STOCKUP "Y" gets its stockup details adjusted by the number of
                    // units cancelled.
                    foreach (var item in pickdetailDic)
                    {
                        var process = processlist.FirstOrDefault(x => x.ORDER_ID == item.Key.SHIPPING_ORDER_ID);
                        if (process != null && process.IS_ORDER_STOCKUP == "Y")
                        {
                            // Stockup rows of the same order and line with a positive picked
                            // quantity are narrowed to the pick detail's stockup line when that is
                            // positive.
                            var stockupdetails = stockdetaildata.Where(x => x.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID
                          && x.ORDER_LINE_ID == item.Key.ORDER_LINE_ID && x.PICKED_QTY > 0);
                            if (item.Key.STOCKUP_LINE_ID > 0)
                            {
                                stockupdetails = stockupdetails.Where(n => n.LINE_ID == item.Key.STOCKUP_LINE_ID);
                            }
                            var stockeups = stockupdetails.ToList();
                            // A new StockupProcessor is resolved for each qualifying pick detail.
                            var StockupProcessor = Resolve<StockupProcessor>();
                            StockupProcessor.SetProcessData(item.Key.SHIPPING_ORDER_ID, item.Key.ORDER_LINE_ID.GetValueOrDefault(), true, true);
                            StockupProcessor.SetStockuped(stockeups);
                            StockupProcessor.SetIsAutoCommit(true);
                            StockupProcessor.CancelPickProcessStockupDetail(item.Key, item.Value);
                        }
                    }
                    _unitofWork.Commit(true);
                    #endregion
                    // Moves are confirmed last. The first error result aborts with its message,
                    // which leads to the rollback below.
                    foreach (var data in movinvList)
                    {
                        var result = CreatMoveUnionConfirm(data.Value, true);
                        if (result.Any())
                        {
                            throw new BusinessException(result.First().ERROR_MSG);
                        }
                    }
                    trans.Commit();
                }
                catch (Exception e)
                {
                    // Reset discards pending unit-of-work changes before the rollback. A failure
                    // during rollback is only logged, so the original exception is what
                    // propagates.
                    LogEx.LogInfo(e.Message);
                    try
                    {
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }
                    throw;
                }
            }
        }
    }
}
