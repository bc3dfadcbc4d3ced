/*
 * Confirms picking for a batch of pick task details in one database transaction, doing allocation
 * and picking in one pass for each shipping order. Task details are grouped by order and then by
 * order line; each line is turned into allocation queries, run through the allocation processor,
 * and its results are passed to the pick processor. Both processors are shared fields whose state
 * is reset for each order and read back after each line. SQL strings, inventory transactions and
 * touched locations are gathered across all orders and applied after the loop. Wave status is
 * refreshed only after the transaction has committed.
 */
using Autofac;
using Quantum.Framework;
using Quantum.Framework.Auth.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DapperEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile.PieceWork;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Data;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore.Internal;
using FluentFTP;
using SCM.WMS7.DTO.Help;
using System.ComponentModel.DataAnnotations;
using SCM.WMS7.Service.Common.DataPrepare;
using Newtonsoft.Json;
using MySqlConnector;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 按箱直接出库服务
    /// </summary>
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {

        #region 订单拣货确认

        /// <summary>
        /// 只执行拣货
        /// </summary>
        void DoOnlyPick()
        {

            // Every commit and raw SQL statement below runs inside this transaction, so nothing is
            // final until the commit at the end of the try block.
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            var waveIds = new List<string>();
            var sqlList = new List<string>();
            var execSqlList = new List<string>();

            var locationCacheData = _unity.Resolve<CacheLocationData>();
            try
            {

                // Inventory-return SQL for all task details is built up front but runs only after
                // every order has been processed.
                sqlList.AddRange(BatchReturnInvSql(CanPickTaskDetails, false));

                // One options object is shared by both processors for every order, so inventory
                // transactions from all orders pile up in options.InvTrans.
                var options = new ShippingOrderOptions();
                options.IsNotReloadDetail = true;
                options.InvTrans = new List<inv_trans>();
                options.InvLots = invLots;
                _skuPackService.Register(InvReadDatas.Select(s => s.PACK_ID).Distinct().ToList());
                // Exactly one pick ID is generated for each task detail, and each detail dequeues
                // one below, so the queue is drained when the loop ends.
                var codeGen = new Queue<string>(_nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", CanPickTaskDetails.Count, wh: _whModel));
                var ossList = new List<shipping_order>();
                var ssdList = new List<shipping_order_detail>();
                var sspList = new List<shipping_pick_detail>();
                var allocatedQty = 0M;
                var pickedQty = 0M;

                var wavePickTaskGroup = CanPickTaskDetails.GroupBy(g => g.SHIPPING_ORDER_ID);

                _allocationProc.UsedCache = true;
                _pickProc.UsedCache = true;

                // Maps each pick location to the first task that used it; later tasks at the same
                // location do not replace it.
                var updateLocMap = new Dictionary<string, string>();

                foreach (var order in wavePickTaskGroup)
                {

                    List<shipping_process_list> processList = null;
                    List<shipping_pick_detail> pickDetails = null;
                    List<shipping_equipment_detail> equipmentDetails = null;
                    List<shipping_order_detail> detailList = null;

                    // Without dataPrepare, the process, detail, pick and equipment lists stay null
                    // and are passed to the processors as null.
                    if (dataPrepare != null)
                    {

                        dataPrepare.SetCurrentOrderId(order.Key);
                        processList = dataPrepare.GetProcess();
                        detailList = dataPrepare.GetDetails();
                        pickDetails = dataPrepare.GetPickDetails();
                        equipmentDetails = dataPrepare.GetEquipmentDetails();
                    }

                    // Clears the processors' per-order state so detail data from the previous
                    // order does not carry over.
                    _allocationProc.ResetDetailInfo();
                    _pickProc.ResetDetailInfo();
                    var pickDtlList = new List<shipping_pick_detail>();
                    allocatedQty = 0M;
                    pickedQty = 0M;

                    foreach (var wt in order.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                    {
                        _allocationProc.UpdateWave = false;
                        // ORDER_LINE_ID.Value throws if a task detail has no order line.
                        _allocationProc.SetProcessData(wt.Key.SHIPPING_ORDER_ID, wt.Key.ORDER_LINE_ID.Value, null, true, true, true, false, false, false);
                        _allocationProc.SetProcessRelatedData(null, null, null, null, null, null, null, null, null, processList, null, pickDetails, null);
                        _allocationProc.SetOptions(options);


                        var query = new List<ShippingPickDetailQueryDTO>();
                        foreach (var w in wt)
                        {

                            if (!updateLocMap.ContainsKey(w.PICK_LOC))
                            {
                                updateLocMap.Add(w.PICK_LOC, w.TASK_ID);
                            }
                            // The task's picked quantity becomes the quantity to allocate, and a
                            // null counts as 0.
                            var currentPickedQty = w.PICKED_QTY ?? 0;

                            var read = GetInvReadData(w);

                            _skuPackService.Init(read.PACK_ID);

                            // A pack without a case level throws, which aborts and rolls back the
                            // whole batch, including orders already handled.
                            if (_skuPackService.CasePack == null)
                            {
                                throw new BusinessException(string.Format(C.R("包装：{0},箱级包装数量必须大于0"), read.PACK_ID));
                            }

                            w.PICK_ID = codeGen.Dequeue();

                            // The task is marked Picked before allocation runs; its order status
                            // is copied on after the order has finished.
                            w.PICK_STATUS = (Convert.ToDecimal(DTO.Enum.OrderStatus.Picked));
                            var q = new ShippingPickDetailQueryDTO
                            {
                                WH_ID = _whModel.WH_GID,
                                SHIPPING_ORDER_ID = w.SHIPPING_ORDER_ID,
                                ORDER_LINE_ID = w.ORDER_LINE_ID ?? 0,
                                ORDER_STATUS_SC = DTO.Enum.OrderStatus.New.ToString(),//默认新建

                                OWNER_ID = w.OWNER_ID,
                                SKU_ID = w.SKU_ID,
                                SKU_NAME = w.SKU_NAME,
                                ALLOCATED_QTY = currentPickedQty,
                                PACK_ID = read.PACK_ID,
                                PACK_QTY = _skuPackService.CasePack.PACK_QTY ?? 0,
                                UOM_ID = _skuPackService.CasePack.UOM_ID,
                                EA_UOM_ID = _skuPackService.EAPack.UOM_ID,
                                LOC = w.PICK_LOC,
                                LOT = w.LOT,
                                LPN_ID = read.LPN_ID,
                                CASE_ID = w.CASE_ID,
                                PICK_ID = w.PICK_ID,
                                KEY_LOT = read.KEY_LOT,
                            };

                            // For piece-work task types the line is allocated in each units. For
                            // example, with a case pack of 12, PACK_QTY changes from 12 to 1 and
                            // the UOM becomes the each UOM.
                            if (allTaskMap != null && allTaskMap.ContainsKey(w.TASK_ID) && IsPiecePickType(allTaskMap[w.TASK_ID].PICK_TASK_TYPE))
                            {

                                q.PACK_QTY = 1M;
                                q.UOM_ID = _skuPackService.EAPack.UOM_ID;

                            }

                            query.Add(q);

                        }

                        // Allocation creates pick details from the queries; the pick processor
                        // then consumes them.
                        _allocationProc.ManualExceute(query);

                        // allocatedQty and pickedQty are reset at the start of each order, so the
                        // totals passed to UpdateOrderInfo cover only the current order.
                        allocatedQty += _allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0;

                        // The pick processor is handed the order and detail that allocation has
                        // just loaded.
                        _pickProc.SetProcessData(_allocationProc.Order, _allocationProc.Detail, null, true, false, true, false, true, false);
                        _pickProc.SetProcessRelatedData(null, null, null, null, null, null, null, detailList, null, processList, equipmentDetails, pickDetails, null);



                        if (dataPrepare != null)
                        {
                            // Lot attributes are fetched only for the lots that allocation chose
                            // for this line.
                            _pickProc.SetLotAttributes(dataPrepare.GetLots(_allocationProc.PickDetails.Select(n => n.LOT).ToList()));
                        }

                        _pickProc.UpdateWave = false;

                        _pickProc.HasStockup = false;

                        _pickProc.SetOptions(options);
                        _pickProc.IgnoreStatus();
                        _pickProc.ManualExceute(_allocationProc.PickDetails);


                        // Sums the quantities that were actually picked, which can differ from the
                        // allocated sum above.
                        pickedQty += _pickProc.PickDetails.Sum(s => s.PICKED_QTY) ?? 0;

                        pickDtlList.AddRange(_pickProc.PickDetails);

                        ssdList.Add(_pickProc.Detail);


                    }


                    // The order-level totals use the sums gathered over all lines of this order.
                    _allocationProc.UpdateOrderInfo(allocatedQty, _allocationProc.Order.TOTAL_ORDER_QTY ?? 0);
                    _pickProc.UpdateOrderInfo(pickedQty);

                    // SQL produced by the processors is deferred and run after the loop together
                    // with the inventory-return SQL.
                    if (!string.IsNullOrEmpty(_allocationProc.ExecSqlStr))
                    {
                        execSqlList.Add(_allocationProc.ExecSqlStr);
                    }

                    if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr))
                    {
                        execSqlList.Add(_pickProc.ExecSqlStr);
                    }

                    if (pickDtlList.Any())
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(pickDtlList);



                    sspList.AddRange(pickDtlList);

                    ossList.Add(_pickProc.Order);

                    // Each wave ID is recorded once, even when several orders share a wave.
                    if (!string.IsNullOrEmpty(_pickProc.Order.WAVE_ID) && !waveIds.Contains(_pickProc.Order.WAVE_ID))
                    {
                        waveIds.Add(_pickProc.Order.WAVE_ID);
                    }



                    // This commit saves the order's pick rows within the open transaction before
                    // the status updates below.
                    _unitofWork.Commit();

                    // Pick is skipped while allocation recomputes the order status, then cleared
                    // so that later calls are not affected.
                    _allocationProc.SkipStep = DTO.Enum.OrderOptionStep.Pick;

                    _allocationProc.UpdateOrderStatus2();

                    _allocationProc.SkipStep = null;

                    // The pick processor reuses the detail statuses that allocation computed
                    // instead of working them out again.
                    _pickProc.AllDetailStatus = _allocationProc.AllDetailStatus;
                    _pickProc.UpdateOrderStatus2();

                    if (_pickProc.ShppingOperations != null && _pickProc.ShppingOperations.Any())
                        _unitofWork.DataContext.shipping_operation.AddRange(_pickProc.ShppingOperations);

                    _unitofWork.Commit();

                    // Copies the order's final status onto every task detail of that order.
                    foreach (var or in order)
                    {
                        or.ORDER_STATUS_SC = _pickProc.Order.ORDER_STATUS_SC;
                    }

                    _unitofWork.Commit();

                    // Runs once for each order, after its status has been saved in the
                    // transaction.
                    _pickProc.SendMessageToOMS();

                }

                // Inventory transactions from all orders are added in one step, because they were
                // gathered in the shared options.
                if (options.InvTrans.Count > 0)
                    _unitofWork.DataContext.inv_trans.AddRange(options.InvTrans);

                if (sqlList.Count > 0 || execSqlList.Any())
                {

                    // The inventory-return statements run first, then each processor statement in
                    // the order it was collected.
                    this._repo.ExecuteSqlCommand(sqlList);
                    execSqlList.ForEach(n => this._repo.ExecuteSqlCommand(n));
                }

                // Single and double locations that were picked from and are still available are
                // set to Unavaliable, and the task ID that first used them is stored in
                // LOCATION_UDF10.
                foreach (var map in updateLocMap)
                {

                    locationCacheData.Register(map.Key);

                    var location = locationCacheData.GetLocation();

                    if (location.STATUS != LocationStatus.Unavaliable.ToString() &&
                        location.LOC_CATEGORY_SC.IsIn(LocationCategory.Single.ToString(), LocationCategory.Double.ToString()))
                    {

                        location.STATUS = LocationStatus.Unavaliable.ToString();
                        location.LOCATION_UDF10 = map.Value;
                        AutoFillModelData(location);
                    }

                }

                _unitofWork.Commit();

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Clears pending tracked changes so that nothing from the failed attempt stays in
                // the unit of work.
                execSqlList.Clear();
                //如果缓存中有残留的控件回退一下
                _unitofWork.Reset();
                // A failed rollback is only logged, so the original exception is still the one
                // thrown.
                try
                {
                    transaction.Rollback();
                }
                catch (Exception rex)
                {
                    LogEx.LogDebug(rex.Message);
                }
                throw ex;
            }
            finally
            {

                if (transaction != null)
                    transaction.Dispose();

            }

            // Wave status is updated only after a successful commit, and only when isUpdateWave is
            // set.
            if (!isUpdateWave)
            {
                return;
            }

            // For a single task, its own wave is updated asynchronously. Otherwise every wave
            // collected from the processed orders is updated.
            if (_canPickTaskData != null && !string.IsNullOrEmpty(_canPickTaskData.TASK_ID))
            {
                _outboundCommonMethod.AsyncUpdateWaveStatus(_canPickTaskData.WAVE_ID, _whModel);
            }
            else
            {

                if (waveIds.Any())
                    UpdateWaveStatus(waveIds.ToArray());

            }


        }

        /// <summary>
        /// 计件的作业类型
        /// </summary>
        bool IsPiecePickType(string pickTaskType)
        {
            // Task types are stored as the ordinal of WavePickTaskMode written as a string. Only
            // the first-floor, multi-floor and all-floor piece-work modes count as piece picking.
            return pickTaskType.IsIn(WavePickTaskMode.FirstFloorPieceWork.Ordinal().ToString(),
                WavePickTaskMode.MulFloorPieceWork.Ordinal().ToString(), WavePickTaskMode.AllFloorPieceWork.Ordinal().ToString());
        }

        #endregion

    }
}
