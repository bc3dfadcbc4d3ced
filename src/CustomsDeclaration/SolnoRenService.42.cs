/*
 * Turns warehouse requests into device tasks and inventory moves. A move order's open detail lines
 * become out tasks per source location and put tasks per target location. A receipt can be
 * received and moved into an empty location of an area under locks and one transaction. LPN reset
 * tasks are sent as one batch. API lines are built into one move order per source location and
 * allocated. Shipping orders get difference orders with a result per order. Resolved services are
 * filled through Set/Add calls before their create, allocate or confirm call runs.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.Framework.Extension;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.SolnoRen;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Service.CustomsDeclaration.SolnoRen.Base;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using static Dapper.SqlMapper;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        #region 出库
        /// <summary>
        /// 创建移动单任务
        /// </summary>
        /// <param name="invMoveId"></param>
        /// <param name="deviceInteractiveRequest"></param>
        /// <returns></returns>
        public List<string> InvMoveTask(string invMoveId, DeviceInteractiveTaskRequestDTO deviceInteractiveRequest,string whid)
        {
            // The unit of work comes from the container for the given warehouse id, so the reset
            // and commit below act on that warehouse's context rather than on this.unity.
            IWmsWorkContext context = UnityTool.GetUnityContainer(whid);
            UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap = context.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            string errors = string.Empty;
            // Out tasks (at the source location) are registered with priority 6 and put tasks
            // (into the target location) with 5, through a new Options object each time.
            int returnMoveOutPutPriority = 6;
            int returnMovePriority = 5;
            // The header is read by key through this.repo; a missing header ends the call before
            // any task is built.
            var invMoveMode = this.repo.GetByID<inv_move>(invMoveId);
            if (invMoveMode == null)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"移动单号：{invMoveId},未查询到移动单。");
            List<string> moveTaskIds = new List<string>();
            // Detail lines with MOVE_STATUS_SC equal to 30 are left out and get no task; if none
            // remain, nothing is sent or committed and an empty list is returned.
            var invMoveDetailModes = this.repo.GetByQuery<inv_move_detail>(i => i.MOVE_ID == invMoveMode.MOVE_ID && i.MOVE_STATUS_SC != 30, true, true);
            var allInvMoveDetailModes = new List<inv_move_detail>();
            if (invMoveDetailModes.Count > 0 && invMoveDetailModes.Any())
            {
                try
                {
                    // First pass: one out task per distinct LOC. Example: A(L1→T1), B(L1→T2),
                    // C(L2→T1) give two tasks, L1 with A and B, L2 with C.
                    foreach (var item in invMoveDetailModes.GroupBy(a => new { a.LOC }).ToDictionary(p => p.Key, p => p.ToList()))
                    {
                        var invMoveDetailMoveOuts = new List<inv_move_detail>();
                        // The id MOVE_ID + "F-" + LOC is put in UDF5 and checked by CheckTaskData,
                        // so calling this twice for the same move fails at the first group.
                        var DeviceInteractiveTaskId = invMoveMode.MOVE_ID + "F" + "-" + item.Key.LOC;
                        // A fresh builder is resolved for every group under the InvMove key and
                        // registered with the request's Operation and the options just replaced on
                        // the request.
                        var deviceInteractiveTaskBase = context.Resolve<DeviceInteractiveTaskBase>(SCM.WMS7.DTO.Enum.Module.InvMove.ToString());
                        deviceInteractiveRequest.Options = new DeviceInteractiveTaskOptions();
                        deviceInteractiveRequest.Options.Priority = returnMoveOutPutPriority;
                        deviceInteractiveRequest.Options.Udf = new UDFSettingDTO { UDF5 = DeviceInteractiveTaskId };
                        deviceInteractiveTaskBase.RegisterTaskInfo(deviceInteractiveRequest.Operation, deviceInteractiveRequest.Options);
                        CheckTaskData(DeviceInteractiveTaskId);
                        invMoveDetailMoveOuts.AddRange(item.Value);
                        // TO_LOC is set to LOC only for sending, so the out task targets the
                        // source location; the saved list restores each TO_LOC by position, which
                        // the second pass depends on since it groups by TO_LOC.
                        var originalToLocs = invMoveDetailMoveOuts.Select(f => f.TO_LOC).ToList();
                        invMoveDetailMoveOuts.ForEach(f => { f.TO_LOC = f.LOC; });
                        deviceInteractiveTaskBase.SendTask("Outaway", invMoveMode.MOVE_ID, invMoveDetailMoveOuts);
                        for (int i = 0; i < originalToLocs.Count; i++) invMoveDetailMoveOuts[i].TO_LOC = originalToLocs[i];
                        // The builder's task id is read after SendTask and before the two resets
                        // that clear it for the next group.
                        moveTaskIds.Add(deviceInteractiveTaskBase.DeviceInteractiveTaskId);
                        deviceInteractiveTaskBase.ResetToForNewTask();
                        deviceInteractiveTaskBase.Reset();
                    }

                    // Second pass groups the same detail objects by TO_LOC; with the example
                    // above, T1 gets A and C and T2 gets B, ids MOVE_ID + "TO-" + TO_LOC.
                    foreach (var a in invMoveDetailModes.GroupBy(a => new { a.TO_LOC }).ToDictionary(p => p.Key, p => p.ToList()))
                    {
                        var deviceInteractiveTaskBase = context.Resolve<DeviceInteractiveTaskBase>(SCM.WMS7.DTO.Enum.Module.InvMove.ToString());
                        deviceInteractiveRequest.Options = new DeviceInteractiveTaskOptions();
                        var DeviceInteractiveTaskId = invMoveMode.MOVE_ID + "TO" + "-" + a.Key.TO_LOC;
                        deviceInteractiveRequest.Options.Priority = returnMovePriority;
                        deviceInteractiveRequest.Options.Udf = new UDFSettingDTO { UDF5 = DeviceInteractiveTaskId };
                        deviceInteractiveTaskBase.RegisterTaskInfo(deviceInteractiveRequest.Operation, deviceInteractiveRequest.Options);
                        // LOC is overwritten with TO_LOC and not restored, so after this loop each
                        // detail object's LOC equals its TO_LOC.
                        a.Value.ForEach(f => { f.LOC = f.TO_LOC; });
                        CheckTaskData(DeviceInteractiveTaskId);
                        deviceInteractiveTaskBase.SendTask("Outaway", invMoveMode.MOVE_ID, a.Value);
                        moveTaskIds.Add(deviceInteractiveTaskBase.DeviceInteractiveTaskId);
                        deviceInteractiveTaskBase.ResetToForNewTask();
                        deviceInteractiveTaskBase.Reset();
                    }
                }
                catch (Exception err)
                {
                    // Any exception stops the remaining groups; the wrap is reset and only the
                    // message is kept, then thrown below.
                    _unitofWorkWrap.Reset();
                    errors += err.Message;
                }
                // Commit runs after the try block whether or not an error was caught.
                _unitofWorkWrap.Commit();
            }
            // The caller receives either every task id or a business exception with the collected
            // message, not both.
            if (!string.IsNullOrEmpty(errors))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(errors);
            }
            return moveTaskIds;
        }
        /// <summary>
        /// Looks up device_interactive_task rows whose DIT_UDF5 equals the given id and throws
        /// "任务已发放" on any match.
        /// </summary>
        public void CheckTaskData(string orderId)
        {
            var deviceInteractiveTaskModes = repo.GetByQuery<device_interactive_task>(d => d.DIT_UDF5 == orderId);
            if (deviceInteractiveTaskModes.Count > 0 || deviceInteractiveTaskModes.Any())
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("任务已发放");
        }
        #endregion
        #region #装车
        /// <summary>
        /// 入库并且移动分配
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="areaId"></param>
        /// <param name="invMoveDTO"></param>
        /// <param name="invMoveUdf"></param>
        /// <returns></returns>
        public string ReceivedAndInvMoveCreateAndAllocate(string receiptId, string areaId,
            InvMoveDTO invMoveDTO, UDFSettingDTO invMoveUdf)
        {
            // The processor performs the receipt; its Data then holds the receipt_detail_history
            // rows that are mapped into the inventory to move.
            ReceivingProcessor processor = this.unity.Resolve<ReceivingProcessor>();
            InvMoveServiceNew invMoveService = this.unity.Resolve<InvMoveServiceNew>();

            // IsHoldToLoc true makes the target-location lock below actually lock; the same
            // options object is given to the move service.
            InvMoveOptions options = new InvMoveOptions() { IsHoldToLoc = true};
            // A null DTO becomes a Normal move; the mode is forced to RFMove in every case.
            if (invMoveDTO == null) invMoveDTO = new InvMoveDTO() { moveTypeSc = "Normal" };
            invMoveDTO.moveModeSc = "RFMove";
            // The receipt lock, keyed by "Receiving" and the receipt id and set to this warehouse,
            // is taken before the transaction and released on dispose after it ends.
            using (var _lock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", receiptId))
            {
                _lock.SetWhId(CommonMethod.GetWhGid(this.unity)); _lock.Lock();

                // One transaction covers receiving, move generation and allocation, so a failure
                // at any step rolls all of them back.
                using (var tracans = this.unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        processor.Exceute(receiptId);
                        //获取入库明细
                        List<receipt_detail_history> receiptDetails = processor.Data;
                        //如果货主为空，是用收货单的货主
                        if (string.IsNullOrEmpty(invMoveDTO.ownerid)) invMoveDTO.ownerid = receiptDetails.First().OWNER_ID;
                        //将收货明细转换为待移动的库存
                        List<vinventory> invMoveVinvs = WmsAutoMapper.Mapper.Map<List<receipt_detail_history>, List<vinventory>>(receiptDetails);

                        //获取区域
                        String toLoc = GetAreaEmptyLoc(areaId);
                        // Every received line is sent to this one location through InvKey.LOC; the
                        // area and the chosen location are checked before any move is generated.
                        CheckAreaHasEmptyLoc(areaId, toLoc);
                        //创建移动单
                        Tuple<InvMoveEditDTO, List<InvMoveDetailEditDTO>> invMoveInfos = invMoveService.GenerateByInvs(invMoveDTO, invMoveVinvs, new InvKey() { LOC = toLoc }, invMoveUdf);
                        // Options are set before creation so the hold-location rule applies to the
                        // create-and-allocate call.
                        invMoveService.SetOptions(options);
                        string moveId = null;
                        // The location lock for LocStatusChange is taken only when IsHoldToLoc is
                        // set, which it always is here.
                        using (var locLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<LocOperationDesc>("LocStatusChange", toLoc))
                        {
                            //锁定指定货位
                            if (options != null && options.IsHoldToLoc)
                            {
                                locLock.SetWhId(CommonMethod.GetWhGid(this.unity)); locLock.Lock();
                            }
                            // The location is checked again while its lock is held, just before
                            // allocation.
                            CheckToLocIsEmpty(toLoc);
                            // The mapped inventory is handed over before
                            // CreateAndOneClickAllocate, which gets the header and details built
                            // by GenerateByInvs.
                            invMoveService.SetInvMoveInvs(invMoveVinvs);
                            moveId = invMoveService.CreateAndOneClickAllocate(invMoveInfos.Item1, invMoveInfos.Item2);
                        }
                        // Commit happens after the location lock is released but while the receipt
                        // lock is still held.
                        tracans.Commit();
                        return moveId;
                    }
                    catch (Exception ex)
                    {
                        // A failing rollback is logged at debug level only; the original exception
                        // is logged and rethrown unchanged.
                        try
                        {
                            tracans.Rollback();
                        }
                        catch (Exception re)
                        {
                            LogEx.LogDebug(re.Message);
                        }
                        LogEx.LogError(ex);
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// 集并任务
        /// </summary>
        /// <param name="apiLpnResets"></param>
        /// <param name="request"></param>
        public void LpnResetTask(List<ApiLpnResetTaskDTO> apiLpnResets, DeviceInteractiveTaskRequestDTO request)
        {
            //设备任务
            UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap = this.unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // The transaction is on the wrapped unit of work's context; the wrap is committed
            // first and the database transaction second.
            using (var tracans = _unitofWorkWrap.UnitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The builder is resolved under the LpnReset key; the request's Operation
                    // serves as both registration and task type, with an empty order id and the
                    // whole list sent as one task.
                    var deviceInteractiveTaskBase = this.unity.Resolve<DeviceInteractiveTaskBase>(SCM.WMS7.DTO.Enum.Module.LpnReset.ToString());
                    deviceInteractiveTaskBase.RegisterTaskInfo(request.Operation, request.Options);
                    deviceInteractiveTaskBase.SendTask(request.Operation, "", apiLpnResets);
                    deviceInteractiveTaskBase.ResetToForNewTask();
                    _unitofWorkWrap.Commit();
                    tracans.Commit();
                }
                catch (Exception err)
                {
                    // Reset and rollback failures are only logged; the caller gets a business
                    // exception carrying the original message and stack trace.
                    try
                    {
                        _unitofWorkWrap.Reset();
                        tracans.Rollback();
                    }
                    catch (Exception re)
                    {
                        LogEx.LogDebug(re.Message);
                    }
                    throw new BusinessException($"任务下发时出现错误:{err.Message} {err.StackTrace}");
                }
            }
        }
        #endregion
        #region#全货位移动单
        /// <summary>
        /// 按照货位生成移动单
        /// </summary>
        /// <param name="moveFullLocDTOs"></param>
        /// <param name="invMoveType"></param>
        /// <param name="isSendWcs"></param>
        /// <param name="endZoneId"></param>
        /// <param name="IsConfirm"></param>
        public void CraeteInvMoveByFullLoc(List<ApiCreateInvMoveFullLocDTONew> moveFullLocDTOs, string invMoveType, string isSendWcs, string endZoneId, bool IsConfirm)
        {
            // One unit of work and one InvMoveService serve all groups, but each group has its own
            // transaction, so a failing group does not undo groups already committed.
            UnitOfWork<scmwmsContext> _unitofWorkWrap = unity.Resolve<UnitOfWork<scmwmsContext>>();
            InvMoveService invMoveService = this.unity.Resolve<InvMoveService>();
            // Input lines are grouped by source LOC; each group becomes one move order.
            var moveFullLocGroups = moveFullLocDTOs.GroupBy(g => g.LOC);
            List<string> moveIds = new List<string>();
            foreach (var moveFullLocGroup in moveFullLocGroups)
            {
                using (var tracans = _unitofWorkWrap.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Every line of the group is validated before anything is built; the first
                        // invalid one throws and skips the group.
                        foreach (var x in moveFullLocGroup)
                        {
                            CheckDataParamters(x);
                        }
                        // The owner of the group's first line becomes the header owner for all its
                        // lines.
                        var ownerId = moveFullLocGroup.First().OWNER_ID;
                        var skuIds = moveFullLocGroup.Select(s => s.SKU_ID).ToArray();
                        var invMoveEditDTO = OrganizeDataInvMove(ownerId, invMoveType, isSendWcs);
                        // The service is filled in order (header, location-status flag, details,
                        // SKU rules), then advised locations are calculated and target zones
                        // checked before AllocateMain runs.
                        invMoveService.SetData(invMoveEditDTO, true);
                        invMoveService.SetModifyLocStatus(true);
                        var invMoveDetailDataEdits = OrganizeDataInvMoveDetail(moveFullLocGroup.ToList(), invMoveEditDTO.MOVE_ID);
                        invMoveService.AddDetails(invMoveDetailDataEdits);
                        invMoveService.CacheAddSkuRules(ownerId, skuIds);
                        //启用建议货位
                        invMoveService.CalculationAdviseLoc();
                        // endZoneId is split on commas into the list of allowed zones; a null
                        // value throws NullReferenceException here, which the catch below does not
                        // take.
                        invMoveService.CheckToLocIsZone(endZoneId.Split(',').ToList());
                        //开始分配
                        invMoveService.AllocateMain();
                        // Confirmation runs only when IsConfirm is true, and its result goes
                        // through CheckProcessReuslt.
                        if (IsConfirm == true)
                            invMoveService.CheckProcessReuslt(invMoveService.ConfirmMain());
                        //发送任务
                        unity.Resolve<DeviceTaskAppService>().LaunchInvMoveAllocateDeviceTask(new DeviceInteractiveTaskRequestDTO());
                        tracans.Commit();
                        moveIds.Add(invMoveEditDTO.MOVE_ID);
                    }
                    catch (BusinessException ex)
                    {
                        // Only BusinessException is caught: the group's changes are reset and
                        // rolled back, the error is logged, and the loop moves to the next
                        // location; other exceptions leave the method.
                        try
                        {
                            _unitofWorkWrap.Reset();
                            tracans.Rollback();
                        }
                        catch (Exception re)
                        {
                            LogEx.LogDebug(re.Message);
                        }
                        LogEx.LogError("错误:" + ex.Message + ex.StackTrace);
                    }
                }
            }
        }
        private InvMoveEditDTO OrganizeDataInvMove(string ownerId, string moveType, string isSendWcs)
        {
            return new InvMoveEditDTO
            {
                OWNER_ID = ownerId,
                MOVE_TYPE_SC = moveType,
                IS_GENERATE_DEVICE_TASK = isSendWcs
            };
        }
        /// <summary>
        /// Each input line must match inventory by owner, SKU and location through CheckLocInv; a
        /// miss throws with those three values.
        /// </summary>
        private List<InvMoveDetailEditDTO> OrganizeDataInvMoveDetail(List<ApiCreateInvMoveFullLocDTONew> moveFullLocDTOs, string moveId)
        {
            InboundFunction inboundFunction = unity.Resolve<InboundFunction>();
            List<vinventory> vinventories = new List<vinventory>();
            moveFullLocDTOs.ForEach(g =>
            {
                var inventory = inboundFunction.CheckLocInv(g.OWNER_ID, g.SKU_ID, g.LOC);
                if (inventory != null) vinventories.Add(inventory);
                else throw new BusinessException("库存不存在请检查货主编码:" + g.OWNER_ID + ",SKU:" + g.SKU_ID + ",来源货位:" + g.LOC + "参数信息是否有误！");
            });
            List<InvQueryDTO> readyVinvs = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvQueryDTO>>(vinventories);
            List<InvMoveDetailEditDTO> invMoveDetailEdits = new List<InvMoveDetailEditDTO>();
            int i = 1;
            // qty starts as the total USABLE_QTY of the found inventory and each line's INV_QTY is
            // taken from it in turn. Example: usable 10 and 5 give 15; requests 8 then 9 leave 7,
            // then 7 - 9 < 0 throws.
            var qty = readyVinvs.Sum(s => s.USABLE_QTY);
            readyVinvs.ForEach(x =>
            {
                // Inventory is matched back to the input by LOC, OWNER_ID and SKU_ID; with
                // duplicate keys the first input line's INV_QTY is used each time.
                var moveFullLocDTO = moveFullLocDTOs.Where(f => f.LOC == x.LOC && f.OWNER_ID == x.OWNER_ID && f.SKU_ID == x.SKU_ID).FirstOrDefault();
                var moveQty = moveFullLocDTO.INV_QTY;
                if (qty - moveQty < 0) throw new BusinessException("货位数量超过操作数量,指定的SKU：" + x.SKU_ID + "有推荐" + qty + "操作数量：" + moveQty + ",请检查参数是否正确！");
                if (moveFullLocDTO != null && moveQty > 0 && qty - moveQty >= 0)
                {
                    qty -= (decimal)moveQty;
                    invMoveDetailEdits.Add(new InvMoveDetailEditDTO()
                    {
                        MOVE_ID = moveId,
                        LOC = x.LOC,
                        PLTNO = x.PLTNO,
                        LPNNO = x.LPNNO,
                        OWNER_ID = x.OWNER_ID,
                        SKU_ID = x.SKU_ID,
                        SKU_NAME = x.SKU_NAME,
                        MOVE_QTY = moveQty == 0 ? x.USABLE_QTY : moveQty,
                        BATCH_NO = x.BATCH_NO,
                        GRADE = x.GRADE,
                        XLINE_NO = i.ToString()
                    });
                    // XLINE_NO counts from 1 and rises only for lines added.
                    i++;
                }
            });
            return invMoveDetailEdits;
        }
        /// <summary>
        /// Checks run in order: positive quantity, then non-empty LOC, OWNER_ID and SKU_ID; the
        /// first failure throws.
        /// </summary>
        private void CheckDataParamters(ApiCreateInvMoveFullLocDTONew moveFullLocDTO)
        {
            if (moveFullLocDTO.INV_QTY <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("移动数量不能为0");
            }
            if (string.IsNullOrEmpty(moveFullLocDTO.LOC))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("移动货位不能为空");
            }
            if (string.IsNullOrEmpty(moveFullLocDTO.OWNER_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货主不能为空");
            }
            if (string.IsNullOrEmpty(moveFullLocDTO.SKU_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货品不能为空");
            }
        }
        #endregion
        #region 差异单入库出库
        /// <summary>
        /// 差异单创建
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        public List<SyncResult> CreateDiffOrder(List<string> orderIds)
        {
            // One result per shipping order found; ids with no v_shipping_list row get no entry.
            List<SyncResult> syncResults = new List<SyncResult>();
            SolnoRenDiffOrderService diffOrderService = this.unity.Resolve<SolnoRenDiffOrderService>();
            //查询订单头
            List<v_shipping_list> v_Shipping_Lists = this.repo.GetByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            //获取订单拣货信息
            List<v_shipping_pick_list> v_Shipping_Pick_Lists = this.repo.GetByQuery<v_shipping_pick_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            //获取货主
            List<string> ownerIds = v_Shipping_Lists.Select(a => a.OWNER_ID).Distinct().ToList();
            // Owners are loaded once for all orders; an order whose owner is missing fails at
            // First and is reported as N.
            List<owner> owners = this.repo.GetByQuery<owner>(n => ownerIds.Contains(n.OWNER_ID));
            //循环出库单
            foreach (var item in v_Shipping_Lists)
            {
                try
                {
                    // The same diff service is reused for every order: order id, owner and pick
                    // lines are set, then Create runs and DiffOrderID and DiffReceiptID are read
                    // from it.
                    diffOrderService.SetDiffOrderData(item.SHIPPING_ORDER_ID);
                    diffOrderService.SetOwner(owners.Where(a => a.OWNER_ID == item.OWNER_ID).First());
                    diffOrderService.ShippingPick(v_Shipping_Pick_Lists.Where(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList());
                    //触发器
                    diffOrderService.Create();
                    // The success text joins the three ids with <br/> and is stored in ERROR_MSG
                    // even though IS_OK is Y.
                    var values = $"单据号:{item.SHIPPING_ORDER_ID}<br/>出库单号:{diffOrderService.DiffOrderID}<br/>入库单号:{diffOrderService.DiffReceiptID}";
                    syncResults.Add(new SyncResult() { IS_OK = "Y", DATA_ID = item.SHIPPING_ORDER_ID, ERROR_MSG = values });
                }
                catch (Exception err)
                {
                    // A failing order is recorded with its message and the loop goes on with the
                    // next one.
                    syncResults.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.SHIPPING_ORDER_ID, ERROR_MSG = err.Message });
                }
            }
            return syncResults;
        }
        #endregion
    }
}
