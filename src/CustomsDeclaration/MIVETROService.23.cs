/*
 * Turns the pickable wave task lines into shipping pick details inside one database transaction,
 * releases their allocated stock, and then refreshes wave status; it also resolves a task line's
 * pallet, builds carton numbers for an order and updates packing detail fields. DoOnlyPick gets
 * the stock-release SQL from BatchReturnInvSql without running it, groups tasks by order and then
 * by order line, and feeds each line to the shared _allocationProc. Each order is saved as it
 * finishes, but the collected SQL and inventory transactions run only after the last order, just
 * before the transaction commits. GetInvReadData relies on GetInvLpnId to match inventory rows,
 * and GetToPickDetails takes the next key from pickGroupKeys on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.Contract.Common;
using SCM.WMS7.Service.IService;
using SCM.Contract.WMS7.IService;

using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.RoleManage.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.IService;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.SP;
using SCM.WMS7.DTO.Oms;


namespace SCM.WMS7.Service.CustomsDeclaration {
	public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// The transaction is opened on _unitofWork.DataContext before any work. On any exception
        /// the pending SQL is dropped, the unit of work is reset, the transaction is rolled back
        /// and the exception is rethrown, so the wave update at the end is reached only after a
        /// successful commit.
        /// </summary>
        private void DoOnlyPick()
        {

            var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction();
            List<string> waveIds = new List<string>();
            List<string> uodateInvSqlList = new List<string>();
            List<string> execSqlList = new List<string>();
            var pickConfig = _unity.Resolve<Common.Cache.CacheLocationData>();
            try
            {
                // Passing false makes BatchReturnInvSql return its UPDATE statements unrun; they
                // run after every order is processed, together with each order's own SQL.
                uodateInvSqlList.AddRange(BatchReturnInvSql(CanPickTaskDetails, false));
                var inv_trans = new List<inv_trans>();
                // One opts instance, and so one inv_trans list, is given to _allocationProc for
                // every order line; whatever the list holds after the loop is added to the context
                // once.
                var opts = new Common.Processor.ShippingOrderOptions()
                {
                    IsNotReloadDetail = true,
                    InvTrans = inv_trans,
                    InvLots = invLots
                };
                // Registers each distinct PACK_ID of InvReadDatas with _skuPackService once,
                // before the per-task Init calls below.
                _skuPackService.Register(InvReadDatas.Select(s => s.PACK_ID).Distinct().ToList());
                // Reserves CanPickTaskDetails.Count ids in one call; the loops below visit each of
                // those tasks once through the grouping, so each task dequeues one id and the
                // queue ends empty. Example: 5 task lines reserve 5 ids.
                var pickDetailIds = new Queue<string>(_nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", CanPickTaskDetails.Count, wh: _whModel));
                var orders = new List<shipping_order>();
                var details = new List<shipping_order_detail>();
                var pickDetails = new List<shipping_pick_detail>();

                // This total is reset at the start of each order, so UpdateOrderInfo receives
                // that order's own allocated quantity.
                decimal totalAllocateQty = 0;
                // Tasks are grouped by order here and by order line inside, so _allocationProc
                // works on one line of one order at a time.
                var taskDetailGroup = CanPickTaskDetails.GroupBy(g => g.SHIPPING_ORDER_ID);
                _allocationProc.UsedCache = true;
                // Keeps the first task id seen for each pick location across all orders; later
                // tasks at the same location leave it unchanged.
                var groupPickLocal = new Dictionary<string, string>();
                foreach (var item in taskDetailGroup)
                {
                    totalAllocateQty = 0;
                    List<shipping_process_list> processList = null;
                    List<shipping_order_detail> prepareDetails = null;
                    List<shipping_equipment_detail> prepareEquipmentDetails = null;
                    List<shipping_pick_detail> preparePickDetails = null;
                    // dataPrepare is pointed at the current order before it is read, so the
                    // process list and pick details passed to SetProcessRelatedData belong to this
                    // order; without dataPrepare they stay null.
                    if (dataPrepare != null)
                    {
                        dataPrepare.SetCurrentOrderId(item.Key);
                        processList = dataPrepare.GetProcess();
                        prepareDetails = dataPrepare.GetDetails();
                        preparePickDetails = dataPrepare.GetPickDetails();
                        prepareEquipmentDetails = dataPrepare.GetEquipmentDetails();

                    }
                    // Clears the shared processor's detail state before this order's lines run.
                    _allocationProc.ResetDetailInfo();
                    var pick_ships = new List<shipping_pick_detail>();
                    var groups = item.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }).ToList();
                    foreach (var g in groups)
                    {
                        _allocationProc.UpdateWave = false;
                        List<ShippingPickDetailQueryDTO> manualShippingPickDetails = new List<ShippingPickDetailQueryDTO>();
                        // ORDER_LINE_ID.Value needs every task to carry a line id; a group keyed
                        // on a null line id throws InvalidOperationException here.
                        _allocationProc.SetProcessData(g.Key.SHIPPING_ORDER_ID, g.Key.ORDER_LINE_ID.Value, null, true, true, true, false, false, false);
                        _allocationProc.SetProcessRelatedData(null, null, null, null, null, null, null, null, null, processList, null, preparePickDetails, null);
                        _allocationProc.SetOptions(opts);
                        foreach (var task in g)
                        {
                            if (!groupPickLocal.ContainsKey(task.PICK_LOC))
                            {
                                groupPickLocal.Add(task.PICK_LOC, task.TASK_ID);
                            }
                            // The task's picked quantity becomes the allocated quantity of its
                            // pick detail; a null PICKED_QTY gives 0.
                            decimal allocateQty = task.PICKED_QTY.GetValueOrDefault();
                            // Each task must match a row of InvReadDatas by lot, location, case
                            // and resolved pallet; with no match this is null and the PACK_ID read
                            // below throws.
                            var invReadData = GetInvReadData(task);
                            // Init prepares _skuPackService for this pack, and EAPack is read from
                            // it below. PACK_QTY falls back to 1 when EAPack is null, and UOM_ID
                            // and EA_UOM_ID are left null in that case.
                            _skuPackService.Init(invReadData.PACK_ID);
                            // The task and its new pick detail share this PICK_ID.
                            task.PICK_ID = pickDetailIds.Dequeue();
                            ShippingPickDetailQueryDTO dto = new ShippingPickDetailQueryDTO()
                            {
                                WH_ID = _whModel.WH_GID,
                                SHIPPING_ORDER_ID = task.SHIPPING_ORDER_ID,
                                ORDER_LINE_ID = task.ORDER_LINE_ID.GetValueOrDefault(),
                                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                OWNER_ID = task.OWNER_ID,
                                SKU_ID = task.SKU_ID,
                                SKU_NAME = task.SKU_NAME,
                                ALLOCATED_QTY = allocateQty,
                                PACK_ID = invReadData.PACK_ID,
                                PACK_QTY = _skuPackService.EAPack == null ? 1 : _skuPackService.EAPack.PACK_QTY.GetValueOrDefault(),
                                UOM_ID = _skuPackService.EAPack?.UOM_ID,
                                EA_UOM_ID = _skuPackService.EAPack?.UOM_ID,
                                LOC = task.PICK_LOC,
                                LOT = task.LOT,
                                LPN_ID = invReadData.LPN_ID,
                                CASE_ID = task.CASE_ID,
                                PICK_ID = task.PICK_ID,
                                KEY_LOT = invReadData.KEY_LOT

                            };
                            manualShippingPickDetails.Add(dto);
                        }
                        _allocationProc.ManualExceute(manualShippingPickDetails);
                        // Example: if the line's PickDetails carry ALLOCATED_QTY 3 and 4, the
                        // order total grows by 7; a null sum adds 0.
                        totalAllocateQty += _allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();
                        pick_ships.AddRange(_allocationProc.PickDetails);
                        details.Add(_allocationProc.Detail);
                    }
                    // Passes the order's allocated total together with its TOTAL_ORDER_QTY, 0 when
                    // that is null.
                    _allocationProc.UpdateOrderInfo(totalAllocateQty, _allocationProc.Order.TOTAL_ORDER_QTY.GetValueOrDefault());
                    // The order's SQL is held back and run with the stock-release statements after
                    // the loop.
                    if (!string.IsNullOrEmpty(_allocationProc.ExecSqlStr))
                    {
                        execSqlList.Add(_allocationProc.ExecSqlStr);
                    }


                    if (pick_ships.Any())
                    {
                        // Added pick details are saved by the commit below; pickDetails, details
                        // and orders gather results across all orders.
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(pick_ships);
                    }
                    pickDetails.AddRange(pick_ships);
                    orders.Add(_allocationProc.Order);

                    // Each wave id is kept once, for the status refresh after the transaction.
                    if (!string.IsNullOrEmpty(_allocationProc.Order.WAVE_ID)
                        && !waveIds.Contains(_allocationProc.Order.WAVE_ID))
                    {
                        waveIds.Add(_allocationProc.Order.WAVE_ID);
                    }
                    // The order's pick details are saved before UpdateOrderStatus2 runs, and its
                    // shipping operations are saved by a second commit before SendMessageToOMS is
                    // called.
                    _unitofWork.Commit(true);
                    _allocationProc.UpdateOrderStatus2();
                    if (_allocationProc.ShppingOperations != null && _allocationProc.ShppingOperations.Any())
                    {
                        _unitofWork.DataContext.shipping_operation.AddRange(_allocationProc.ShppingOperations);
                    }

                    _unitofWork.Commit(true);

                    _allocationProc.SendMessageToOMS();

                }


                // Inventory transactions gathered through opts from every order are added once and
                // saved by the final commit.
                if (opts.InvTrans.Count > 0)
                {
                    _unitofWork.DataContext.inv_trans.AddRange(opts.InvTrans);
                }
                // Stock-release statements run first, then each order's SQL in the order the
                // orders were processed.
                if (uodateInvSqlList.Count > 0 || execSqlList.Any())
                {
                    _repo.ExecuteSqlCommand(uodateInvSqlList);
                    execSqlList.ForEach(n =>
                    {
                        _repo.ExecuteSqlCommand(n);
                    });
                }
                // Saves what was added after the loop, then commits the transaction opened at the
                // start.
                _unitofWork.Commit(true);
                dbTransaction.Commit();
            }
            catch (Exception ex)
            {
                execSqlList.Clear();
                _unitofWork.Reset();
                // A rollback error is only logged, so the exception rethrown below is the original
                // one.
                try
                {
                    dbTransaction.Rollback();
                }
                catch (Exception ex2)
                {

                    LogEx.LogDebug(ex2.Message);
                }

                throw ex;
            }
            finally
            {
                dbTransaction?.Dispose();
            }

            // Wave status is refreshed only when _serviceOptions.IsUpdateWave is set.
            if (!_serviceOptions.IsUpdateWave)
            {
                return;
            }
            // With a current task in _canPickTaskData only its wave is updated; otherwise every
            // wave collected from the processed orders is.
            if (_canPickTaskData != null && !string.IsNullOrEmpty(_canPickTaskData.TASK_ID))
            {
                UpdateWaveStatus(null, _canPickTaskData.WAVE_ID, _whModel);
            }
            else
            {
                // 更新波次状态
                if (waveIds.Any())
                {
                    UpdateWaveStatus(waveIds.ToArray());
                }
            }
        }
        /// <summary>
        /// The pallet the task line's stock sits on: its own LPN_ID, or - for a line fed by replenishment -
        /// the pallet now holding stock at the pick location (as GarbetroService reads it).
        /// </summary>
        private string GetInvLpnId(wave_pick_task_detail taskDetail)
        {
            // A line with no replenishment task keeps its own pallet.
            if (string.IsNullOrEmpty(taskDetail.REPLENISHMENT_TASK_ID))
            {
                return taskDetail.LPN_ID;
            }
            var loc = taskDetail.PICK_LOC;
            // Takes the pallet of a row at the pick location with INV_QTY above 0, or the line's
            // own LPN_ID when none exists. No order is applied, so with several such rows the
            // first one the query yields wins.
            return _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.LOC == loc && n.INV_QTY > 0).Select(n => n.LPN_ID).FirstOrDefault() ?? taskDetail.LPN_ID;
        }

        /// <summary>
        /// Returns the inventory row matching the task's lot, pick location, case and resolved
        /// pallet: the first match when several exist, null when none does.
        /// </summary>
        private vinventory GetInvReadData(wave_pick_task_detail taskDetail)
        {
            var lpnId = GetInvLpnId(taskDetail);
            return InvReadDatas.FirstOrDefault(f => f.LOT == taskDetail.LOT
                                    && f.LOC == taskDetail.PICK_LOC
                                    && f.CASE_ID == taskDetail.CASE_ID
                                    && f.LPN_ID == lpnId);
        }
        /// <summary>
        /// Doubles backslashes and single quotes so a value can sit inside the quoted literals
        /// below, for example a'b becomes a''b; null stays null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
        /// <summary>
        /// Builds one UPDATE per group of lot, location, pallet, case and replenishment status that
        /// subtracts the group's picked total from ALLOCATED_QTY. Example: two lines on the same
        /// lot, location, pallet and case picking 2 and 5 give one statement subtracting 7.
        /// </summary>
        private List<string> BatchReturnInvSql(List<wave_pick_task_detail> taskDetails, bool isExec = true)
        {
            var execSqlList = new List<string>();
            // Sum skips null PICKED_QTY values, so a group whose quantities are all null subtracts
            // 0.
            var uodateInvSqlList = taskDetails.GroupBy(g => new { g.LOT, g.PICK_LOC, g.LPN_ID, g.CASE_ID, g.REPLENISHMENT_STATUS })
                .ToDictionary(k => k.Key, v => v.Sum(s => s.PICKED_QTY).GetValueOrDefault());
            uodateInvSqlList.ForEach(f =>
            {
                var lpnId = f.Key.LPN_ID;
                // For status "40" a placeholder REPLENISHMENT_TASK_ID makes GetInvLpnId look up
                // the pallet now holding stock at the pick location instead of the group's own
                // LPN_ID.
                if (f.Key.REPLENISHMENT_STATUS == "40")
                {
                    lpnId = GetInvLpnId(new wave_pick_task_detail
                    {
                        REPLENISHMENT_TASK_ID = "N/A",
                        PICK_LOC = f.Key.PICK_LOC,
                        LPN_ID = f.Key.LPN_ID
                    });
                }
                // The ALLOCATED_QTY guard leaves a row with less allocated than the group total
                // unchanged, so that statement affects no rows.
                execSqlList.Add(string.Format($"UPDATE INV_LOT_LOC_LPN_CASE SET ALLOCATED_QTY = ALLOCATED_QTY - {f.Value} " +
                    $"WHERE LOT = '{EscapeSqlValue(f.Key.LOT)}' AND LOC = '{EscapeSqlValue(f.Key.PICK_LOC)}' " +
                    $"AND LPN_ID = '{EscapeSqlValue(lpnId)}' AND CASE_ID = '{EscapeSqlValue(f.Key.CASE_ID)}' " +
                    $"AND ALLOCATED_QTY >= {f.Value} "));
            });
            // With isExec false the statements are returned for the caller to run.
            if (!isExec)
            {
                return execSqlList;
            }

            // All statements run as one batch, and the affected row count must equal the number of
            // groups; a missing row, a row with too little allocated, or a statement matching
            // several rows makes the counts differ and raises a BusinessException.
            var sqlRst = _unitofWork.DataContext.Database.ExecuteSqlRaw(string.Join(";", execSqlList.ToArray()));
            if (sqlRst != uodateInvSqlList.Count())
            {
                throw new BusinessException("回退分配数量错误");
            }

            // After running the statements an empty list is returned, so the caller has nothing
            // left to execute.
            return new List<string>();
        }
        /// <summary>
        /// Takes the next key from pickGroupKeys, stores it in currPickGroupKey and returns that
        /// group's lines from allTaskDetails; once no keys remain it returns an empty list and
        /// leaves currPickGroupKey as it was.
        /// </summary>
        public List<wave_pick_task_detail> GetToPickDetails()
        {
            if (pickGroupKeys.Count <= 0)
            {
                return new List<wave_pick_task_detail>();
            }
            currPickGroupKey = pickGroupKeys.Pop();
            var ps = allTaskDetails[currPickGroupKey];
            return ps;
        }
        /// <summary>
        /// If the carrier has a CARRIER_INTERFACE_ID or multi_platform rows, the number comes from
        /// all the order's packing rows; if not, or that gave an empty number, only rows with
        /// SPD_UDF1 "Y" count; with none of those, the order's pick task lines supply the number.
        /// </summary>
        public string GetCartonNo(string orderId, string carrierId, string isNew = null, string pickTaskType = "")
        {
            string cartonNo = string.Empty;
            var carrierData = _repo.Get<carrier>(g => g.CARRIER_ID == carrierId);
            var sppackData = _repo.GetByQuery<shipping_packing_detail>(q => q.SHIPPING_ORDER_ID == orderId);
            if (carrierData != null)
            {
                var multiPlatformData = _repo.GetByQuery<multi_platform>(q => q.CARRIER_ID == carrierData.CARRIER_ID);
                if (!string.IsNullOrEmpty(carrierData.CARRIER_INTERFACE_ID) || multiPlatformData.Any())
                {
                    if (sppackData != null && sppackData.Any())
                    {
                        List<int> carton_status_list = new List<int> { 10, 20 };
                        var unClosePackData = sppackData.Where(a => carton_status_list.Contains(a.CARTON_STATUS)).ToList();
                        // Unless isNew is "Y", the highest CARTON_NO among rows with CARTON_STATUS
                        // 10 or 20 is reused; otherwise the next number follows the order's
                        // highest CARTON_NO.
                        if (unClosePackData.Any() && isNew != "Y")
                        {
                            cartonNo = unClosePackData.Max(m => m.CARTON_NO);
                        }
                        else
                        {
                            var maxCartonNo = sppackData.Max(m => m.CARTON_NO);
                            if (!maxCartonNo.Contains('-'))
                            {
                                throw new BusinessException("箱号格式错误");
                            }
                            // The part after the last '-' must be an integer, or Convert.ToInt32
                            // throws FormatException. Example: highest "X-009" gives 10, so
                            // orderId plus "-010"; PadLeft only widens, so 1000 stays "1000".
                            var seq = Convert.ToInt32(maxCartonNo.Split('-').Last()) + 1;
                            cartonNo = string.Format("{0}-{1}", orderId, seq.ToString().PadLeft(3, '0'));
                        }
                    }
                    else
                    {
                        // The order's first carton gets the suffix 001.
                        cartonNo = string.Format("{0}-{1}", orderId, "001");
                    }
                }
            }

            if (string.IsNullOrEmpty(cartonNo))
            {
                // This pass considers only packing rows whose SPD_UDF1 is "Y".
                sppackData = sppackData.Where(a => a.SPD_UDF1 == "Y").ToList();
                if (sppackData != null && sppackData.Any())
                {
                    List<int> carton_status_list = new List<int> { 10, 20 };
                    var unClosePackData = sppackData.Where(a => carton_status_list.Contains(a.CARTON_STATUS)).ToList();
                    if (unClosePackData.Any() && isNew != "Y")
                    {
                        cartonNo = unClosePackData.Max(m => m.CARTON_NO);
                    }
                    else
                    {
                        var maxCartonNo = sppackData.Max(m => m.CARTON_NO);
                        if (!maxCartonNo.Contains('-'))
                        {
                            throw new BusinessException("箱号格式错误");
                        }
                        var seq = Convert.ToInt32(maxCartonNo.Split('-').Last()) + 1;
                        cartonNo = string.Format("{0}-{1}", orderId, seq.ToString().PadLeft(3, '0'));
                    }
                }
                else
                {
                    // The number comes from the order's task lines whose task has a PICK_TASK_TYPE
                    // in the comma-separated pickTaskType, or the Standard mode ordinal when none
                    // is given. The smallest SEQ_NO, padded to three digits, is the suffix: SEQ_NO
                    // 7 gives orderId plus "-007"; no matching line throws a BusinessException.
                    var taskInfo = _repo.GetByQuery<wave_pick_task_detail>(q => q.SHIPPING_ORDER_ID == orderId);
                    var taskIds = taskInfo.Select(s => s.TASK_ID).Distinct().ToList();

                    string waveTypes = WavePickTaskMode.Standard.Ordinal().ToString();
                    if (!string.IsNullOrEmpty(pickTaskType))
                    {
                        waveTypes = pickTaskType;
                    }
                    List<string> types = waveTypes.Split(',').ToList();

                    var taskData = _repo.GetByQuery<wave_pick_task>(q => taskIds.Contains(q.TASK_ID) && types.Contains(q.PICK_TASK_TYPE));
                    taskIds = taskData.Select(s => s.TASK_ID).ToList();
                    taskInfo = taskInfo.Where(w => taskIds.Contains(w.TASK_ID)).ToList();
                    if (taskInfo.Any())
                    {
                        cartonNo = $"{orderId}-" + taskInfo.Min(m => m.SEQ_NO).ToString().PadLeft(3, '0');
                    }
                    else
                    {
                        throw new BusinessException("未查询到符合条件的拣货任务");
                    }
                }
            }

            return cartonNo;
        }
        /// <summary>
        /// Looks up a packing detail with the DTO's CARTON_NO and either its SHIPPING_PACKING_ID or
        /// SHIPPING_ORDER_ID, applies Extend with the ten SPD_UDF fields, WAYBILL_NO and
        /// CARTON_TYPE named, then saves; when no row matches nothing is updated or committed.
        /// </summary>
        public void UpdatePackingDetailUdf(ShippingPackingDetailEditDTO dto)
        {
            var model = _repo.Get<shipping_packing_detail>(q => (q.SHIPPING_PACKING_ID == dto.SHIPPING_PACKING_ID || q.SHIPPING_ORDER_ID == dto.SHIPPING_ORDER_ID) && q.CARTON_NO == dto.CARTON_NO);
            if (model != null)
            {
                model.Extend(dto, null, false, null, new List<string> { nameof(model.SPD_UDF1), nameof(model.SPD_UDF2), nameof(model.SPD_UDF3), nameof(model.SPD_UDF4), nameof(model.SPD_UDF5),
                    nameof(model.SPD_UDF6), nameof(model.SPD_UDF7), nameof(model.SPD_UDF8), nameof(model.SPD_UDF9), nameof(model.SPD_UDF10),
                    nameof(model.WAYBILL_NO), nameof(model.CARTON_TYPE) }.ToArray());
                _repo.Update(model);
                _unitofWork.Commit(true);
            }
        }      
    }
}
