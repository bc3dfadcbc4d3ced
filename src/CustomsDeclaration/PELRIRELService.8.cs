/*
 * Handles pallet (LPN) operations in a warehouse: confirming picks from a pallet, cancelling and
 * redoing allocation or putaway for a pallet, calling pallets out for counting or replenishment,
 * sending AGV carry tasks, and finishing count-linked receipts and shipments. The pick,
 * re-allocation and re-putaway flows each run inside a database transaction wrapped around the
 * unit of work. On failure they log, reset the unit of work, roll back and rethrow. Validation
 * helpers throw BusinessException before those transactions open. Event records are written only
 * after a successful commit, through SendMessage, which runs on a background scoped task and only
 * logs its own failures.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;

using Quantum.Framework;
using Quantum.Framework.Infrastructure.Security.Jwt;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EventSource;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtensionMethods;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.UserSession.CommonServices;
using Quantum.FrameWorkCore.WebUI;

using SCM.Contract.Common.DTO;
using SCM.Contract.Common.IService;
using SCM.Contract.Common.Model;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Log.IService;
using SCM.Contract.Mobile.IService;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WebApi.IService;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.DTO.Query;
using SCM.Contract.WMS7.DTO.WCS;
using SCM.Contract.WMS7.IService;
using SCM.MessageService.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Query;
using SCM.WCS.Service.OperatorCommand;
using SCM.WebApi.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Quantum.FrameWorkCore.BaseClass;
using SCM.WMS7.Proxy;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        /// <summary>
        /// Confirms a pick from one pallet. It validates the details, groups requested quantities
        /// by order, and runs PickProcessor per order while holding a "Pick" lock. It then stamps
        /// TO_LPN_ID and PICK_UDF1 on the details. For the 半盘 outbound status the pallet gets
        /// lpnStatus; otherwise the pallet is cleared and its location set Empty.
        /// </summary>
        public void LpnPick(string fromLpnId, string toLpnId,string outboundLpnStatus,string lpnStatus,string inboundPosition, List<ShippingPickDetailEditDTO> pickList)

        {
            // Order ids come from the input DTOs and feed both the arrival check and the event
            // payload.
            var orderIds = pickList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            var pickIds = pickList.Select(p => p.PICK_ID).Distinct().ToList();
            //获取拣货单明细
            var picks = _repo.GetByIDs<shipping_pick_detail>((p) => p.PICK_ID, pickIds);
            //检查明细是否存在
            CheckPickDetailExists(picks);
            // Every fetched detail must carry an ORDER_LINE_ID; calling .Value on a null one
            // throws before any write.
            var orderDetailIds = picks.Select(p => p.ORDER_LINE_ID.Value).Distinct().ToList();
            //检查订单是否到达出库口
            CheckOrderDetailArrive(orderIds, orderDetailIds);



            // Shape is order id -> (pick detail entity -> requested quantity); details absent from
            // the database are already dropped here.
            var datas = OrganizationPickDetail(picks, pickList);

            // One lock entry per order with its distinct line ids, so concurrent picks touching
            // the same order lines wait on each other.
            var locks = datas.Select(x => new OrderDetailAction { OrderId = x.Key, LineIds = x.Value.Keys.Select(n => n.ORDER_LINE_ID.Value).Distinct().ToList() }).ToList();
            using (var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", locks))
            {
                // The warehouse id is set before Lock so the lock is taken in this warehouse's
                // scope.
                quantumLock.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLock.Lock();
                // The transaction is nested inside the lock's using block, so it ends before the
                // lock is released.
                using (var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                try
                {
                    var processor = _unity.Resolve<PickProcessor>();
                    // One processor and one options object are reused for every order in the loop
                    // below.
                    var options = new ShippingOrderOptions { IsNotReloadDetail = true };
                    processor.SetOptions(options);
                    foreach (var item in datas )
                    {
                        foreach (var key in item.Value.Keys)
                        {
                            // With no target pallet, TO_LPN_ID is set to "N/A" rather than left
                            // empty; the same rule is applied again to all details below.
                            if (!string.IsNullOrEmpty(toLpnId))
                            {
                                key.TO_LPN_ID = toLpnId;
                            }
                            else
                            {
                                key.TO_LPN_ID = "N/A";
                            }
                            _repo.Update(key);
                        }
                        // The processor receives this order's detail-to-quantity map and is
                        // executed with the order id as its key.
                        processor.SetProcessData(item.Value);
                        processor.Exceute(item.Key);
                    }

                    //更新明细
                    var pickungStatus = outboundLpnStatus == LPN_STATUS.半盘.ToString() ? "30" : "31";
                    // pickungStatus is "30" for the 半盘 outbound status and "31" otherwise. These
                    // are the same entity instances used as dictionary keys above, so they are
                    // updated a second time, now with PICK_UDF1.
                    foreach (var item in picks)
                    {
                        if (!string.IsNullOrEmpty(toLpnId))
                        {
                            item.TO_LPN_ID = toLpnId;
                        }
                        else
                        {
                            item.TO_LPN_ID = "N/A";
                        }
                        item.PICK_UDF1 = pickungStatus;
                        _repo.Update(item);
                    }
                    // A partial pallet keeps stock and takes the given lpnStatus. A full pick
                    // clears the pallet status and empties the location of the first detail, so
                    // all details are assumed to share one location.
                    if(outboundLpnStatus == LPN_STATUS.半盘.ToString())
                    {
                        //更新托盘状态
                        UpdateLpn(fromLpnId, lpnStatus, false);
                    }
                    else
                    {
                        //更新托盘状态
                        UpdateLpn(fromLpnId, string.Empty, true);
                        //更新货位状态
                        var locService = _unity.Resolve<ILocationService>();
                        locService.SetParam(picks.First().LOC);
                        locService.SetParam(new LocationOptions { IsLocStatusExceipion = false });
                        locService.UpdateLocationStatus(LocationStatus.Empty.ToString());
                    }
                
                    // The unit of work is flushed before the transaction commits so its changes
                    // land inside this transaction.
                    _unitofWork.Commit(true);
                    dbTransaction.Commit();
                    // The location is read after commit only to build the zone id
                    // ("warehouse.zone") for the event payload.
                    var loc = _repo.Get<location>(p => p.LOC == picks.First().LOC, false);
                   
                        // Events are grouped by "warehouse gid|pallet" and keyed by the pallet id;
                        // because they follow the commit, a rolled-back pick emits none.
                        SendMessage(C.R("委外出库拣货确认"), new { OrderIds = string.Join(",", orderIds), LpnId = fromLpnId, PickStatus = pickungStatus, ZoneId = $"{_wh.WH_ID}.{loc.ZONE_ID}", InboundPosition = inboundPosition, Loc = picks.First().LOC, WhGid = _wh.WH_GID }.JsonSerializer(), $"{_wh.WH_GID}|{fromLpnId}", fromLpnId ?? "");
                        // A partial pallet also gets a return-to-storage event carrying the
                        // inbound position.
                        if(outboundLpnStatus == LPN_STATUS.半盘.ToString())
                        {
                            SendMessage(C.R("RF立库出库回库"), new { InboundPosition = inboundPosition, LpnId = fromLpnId, Loc = picks.First().LOC, WhGid = _wh.WH_GID }.JsonSerializer(), $"{_wh.WH_GID}|{fromLpnId}", fromLpnId ?? "");
                        }



                  
                }
                catch (Exception ex)
                {
                    // Rollback errors are logged at debug level only, and the bare throw rethrows
                    // the original pick failure with its stack intact.
                    LogEx.LogInfo($"LPN【{fromLpnId}】出库拣货失败,原因:{ex.JsonSerializer()}");
                    try
                    {
                        _unitofWork.Reset();
                        dbTransaction.Rollback();
                    }
                    catch (Exception rollEx)
                    {
                        LogEx.LogDebug(rollEx.Message);
                    }
                    throw;
                }
                }
            }
        }
        /// <summary>
        /// Passes if at least one matching order-line udf row has a non-blank SOD_UDF16. With no
        /// matching rows, All returns true, so an empty result also throws.
        /// </summary>
        void CheckOrderDetailArrive(List<string> orderIds, List<decimal> lineIds)
        {
            var orderDetails = _repo.GetByQuery<shipping_detail_udf>(p => orderIds.Contains(p.SHIPPING_ORDER_ID) && lineIds.Contains(p.LINE_ID), true, true);
            var isNotArrive = orderDetails.All(p => string.IsNullOrWhiteSpace(p.SOD_UDF16));
            if (isNotArrive)
            {
                throw new BusinessException(C.R($"此托盘尚未到达出库口不允许拣货,请检查!"));
            }
        }
        /// <summary>
        /// Captures the login user, session id and a TaskContext on the calling thread, then
        /// replays the context inside the background task. Start does not wait, so callers return
        /// before the event log is written. Errors in the task are logged, never rethrown. The
        /// method argument appears only in log text.
        /// </summary>
        void SendMessage(string eventCode, string data, string group, string billId, string method = "")
        {
            var user = LoginUser;
            var ssid = UserContext.GetUserSessionID();
            var task = new TaskContext();
            var scopedTask = new ScopedTask(() =>
            {
                task.SetTaskContext();
                try
                {
                    LogEx.LogInfo("method:" + method + "group:" + group + "billId:" + billId + "eventCode:" + eventCode + "发送消息开始");
                    MessageTool.SaveEventLog("WMS", eventCode, data, user, ssid, user?.TTID, string.Empty, group, billId, _wh);
                    LogEx.LogInfo("method:" + method + "group:" + group + "billId:" + billId + "eventCode:" + eventCode + "发送消息结束");
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo($"[{method}]线程内消息异常:{ex.JsonSerializer()}");
                }
            });
            scopedTask.Start();
        }
        /// <summary>
        /// 按出库单归类分配明细
        /// </summary>
        /// <param name="picks">明细</param>
        /// <param name="pickList">输入参数</param>
        /// <returns></returns>
        Dictionary<string, Dictionary<shipping_pick_detail, decimal>> OrganizationPickDetail(List<shipping_pick_detail> picks, List<ShippingPickDetailEditDTO> pickList)
        {
            // Example input: DTOs {pick P1, order O1, qty 5}, {P1, O1, 3}, {P2, O2, 4}. The result
            // holds O1 -> {P1: 5 and 3 merged via GetDecPlus} and O2 -> {P2: 4}. Grouping uses the
            // DTO's SHIPPING_ORDER_ID, not the entity's. DTOs whose PICK_ID is not in picks are
            // skipped silently. ALLOCATED_QTY must be non-null.
            var dic = new Dictionary<string, Dictionary<shipping_pick_detail, decimal>>();
            foreach (var pickDto in pickList)
            {
                var pick = picks.FirstOrDefault(p => p.PICK_ID == pickDto.PICK_ID);
                if (pick != null)
                {
                    if (dic.ContainsKey(pickDto.SHIPPING_ORDER_ID))
                    {
                        if (dic[pickDto.SHIPPING_ORDER_ID].ContainsKey(pick))
                        {
                            dic[pickDto.SHIPPING_ORDER_ID][pick] = new decimal?[] { dic[pickDto.SHIPPING_ORDER_ID][pick], pickDto.ALLOCATED_QTY.Value }.GetDecPlus();
                        }
                        else
                        {
                            dic[pickDto.SHIPPING_ORDER_ID].Add(pick, pickDto.ALLOCATED_QTY.Value);
                        }
                    }
                    else
                    {
                        var item = new Dictionary<shipping_pick_detail, decimal>();
                        item.Add(pick, pickDto.ALLOCATED_QTY.Value);
                        dic.Add(pickDto.SHIPPING_ORDER_ID, item);
                    }
                }
            }
            return dic;
        }

        /// <summary>
        /// Besides requiring at least one detail, every detail must have PICK_UDF9 == "Y"; only the
        /// first failing PICK_ID is reported.
        /// </summary>
        void CheckPickDetailExists(List<shipping_pick_detail> picks)
        {
            if (picks == null || !picks.Any())
            {
                throw new BusinessException(C.R($"未查询到符合条件的分配明细,请检查!"));
            }
            var errors = picks.FindAll(x => x.PICK_UDF9 != "Y");
            if (errors.Any())
            {
                throw new BusinessException(C.R($"{errors.FirstOrDefault().PICK_ID}未回传ERP，不允许进行拣货发货操作！"));
            }
        }

        /// <summary>
        /// Only checks that the list is non-empty; status filtering is done by the caller's query.
        /// </summary>
        static void CheckPutawayTaskExists(string lpnId, List<putaway_task_detail> ptdTaskList)
        {
            if (ptdTaskList == null || !ptdTaskList.Any())
            {
                throw new BusinessException($"LPN[{lpnId}]未查询到符合条件的上架任务明细,请检查！");
            }
        }

        /// <summary>
        /// All tasks must share one SUGGEST_LOC. For example, A, A, B gives two distinct values and
        /// throws. A null location counts as its own value.
        /// </summary>
        void CheckSameLoc(List<putaway_task_detail> ptdTaskList)
        {
            var locList = ptdTaskList.Select(p => p.SUGGEST_LOC).Distinct().ToList();
            if (locList.Count > 1)
            {
                throw new BusinessException(C.R($"托盘[{ptdTaskList.First().LPN_ID}]对应的上架任务货位不唯一[{string.Join(",", locList)}],请检查!"));
            }
        }

        /// <summary>
        /// Returns an empty string on success or a message describing why auto allocation should
        /// not run. Filters matching the order's ORDER_TYPE_SC are walked in order. The first grid
        /// port with a zone id writes that zone to SO_UDF11 and commits immediately. If the last
        /// filter's port has no zone, the "no matching zone" message is returned.
        /// </summary>
        public string AutoAllocateCheck(string shippingId)
        {
           var shippingOrderModel= _repo.GetByID<shipping_order>(shippingId);
            var shippingUdfModel = _repo.GetByID<shipping_udf>(shippingId);
            if(shippingOrderModel==null ||shippingUdfModel==null)
            {
                return "出库单" + shippingId + "不存在";
            }
           var  gridFilterList = _repo.GetByQuery<grid_port_order_filter>(x=>x.FILTER_FIELD== "ORDER_TYPE_SC" && x.FILTER_VALUE== shippingOrderModel.ORDER_TYPE_SC);
            if (gridFilterList.Any())
            {
                for (int i=0;i< gridFilterList.Count;i++)
                {
                 var gridProModel= _repo.GetByQuery<grid_port>(x=>x.GRID_PORT_ID == gridFilterList[i].GRID_PORT_ID).FirstOrDefault();
                    if (!string.IsNullOrEmpty(gridProModel.GRID_PORT_ZONE_ID))
                    {
                        shippingUdfModel.SO_UDF11 = gridProModel.GRID_PORT_ZONE_ID;
                        _repo.Update(shippingUdfModel);
                        _unitofWork.Commit(true);
                        return string.Empty;
                    }
                    else if(i== gridFilterList.Count-1)
                    {
                        return "未匹配该出库单" + shippingId + "对应的储区，不执行自动分配";
                    }
                }
            }
            else
            {
                return "未匹配该出库单" + shippingId + "对应的储区，不执行自动分配";
            }
   
            return string.Empty;
        }
        /// <summary>
        /// Uses the first equipment row of type "20" and fails if none exists. The device code
        /// becomes the task id, and the owner falls back to "STAGE" when the user has no default
        /// owner. The RF executor is sent a single-item list, and the work is committed through
        /// UnitOfWorkWrap.
        /// </summary>
        public void AGVCarry(string AGVstart, string AGVend)
        {
            var devices = _repo.GetByQuery<equipment_management>(s => s.EQUIPMENT_TYPE == "20");
            if(!devices.Any())
            {
                throw new BusinessException("请维护AGV设备");
            }
            var device = devices.FirstOrDefault();
            var dto = new DeviceInteractiveTaskRequestDTO
            {
                Operation = "AGVCarry",
                Options = new DeviceInteractiveTaskOptions { }
            };
            var ownerId = CommonMethod.GetDefaultOwnerIdByUser(LoginUser);//取货主
            var form = new AGVCarryDTO();
            form.TaskId = device.EQUIPMENT_CODE;
            form.WhId = LoginUser.WHID;
            form.OwnerId = string.IsNullOrEmpty(ownerId)? "STAGE": ownerId;
            form.AGVend = AGVend;
            form.AGVstart = AGVstart;
            var executor = _unity.Resolve<DeviceInteractiveTaskBase>(Module.RF.ToString());
            executor.SetDeviceInfo("AGVCarry", device);
            executor.RegisterTaskInfo(dto.Operation, dto.Options);
            List<AGVCarryDTO> AGVCarryList = new List<AGVCarryDTO>();
            AGVCarryList.Add(form);
            executor.SendTask<AGVCarryDTO, List<AGVCarryDTO>>("AGVCarry", form, AGVCarryList);
            UnitOfWorkWrap.Commit();
        }
        public void CheckLoc(string loc)
        {
            // A location passes only when it is both active ("Y") and in status "OK".
            var NLoc=_repo.Get<location>(l => l.LOC == loc && l.IS_ACTIVE == "Y"  && l.STATUS=="OK" ,false);
            if (NLoc == null)
            {
                throw new BusinessException("【" + loc + "】非启用或正常状态的货位！");
            }
        }
        public void CheckGridPort(string gridPortId)
        {
            // Only grid ports whose STATUS equals GridPortStatus.Open pass.
            var NGrid = _repo.Get<grid_port>(g => g.GRID_PORT_ID == gridPortId && g.STATUS == GridPortStatus.Open, false);
            if (NGrid == null)
            {
                throw new BusinessException("【" + gridPortId + "】非开放状态的格口！");
            }
        }
        void CheckUrl(string url, string tips)
        {
            // tips is used only to name the missing config entry in the error message.
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new BusinessException(C.R($"地址配置为空,请检查系统代码[SubModuleThreadsCount]明细代码[{tips}]！"));
            }
        }

        /// <summary>
        /// Writes nothing itself. It finds the console task for this count id and pallet, then
        /// emits a call-out event carrying that task's id. The group key is "warehouse gid|pallet"
        /// and the bill id is "count id|pallet".
        /// </summary>
        public void InvCountLpnCallOut(string lpnId, string outboundPosition, string invCountId)
        {
            //查询控制台任务
            var task = _repo.Get<device_interactive_task_detail>(p => p.ORDER_ID == invCountId && p.LPN_ID==lpnId, false);
            if (task == null)
            {
                throw new BusinessException(C.R($"盘点单号"+ invCountId+ "托盘号"+ lpnId + "没有查询到符合条件控制台任务,请检查!"));
            }
            //推送消息
            SendMessage(C.R("盘点托盘调出"), new { TaskId = task.DEVICE_INTERACTIVE_TASK_ID, LpnId = lpnId, OrderType = "InvCount", OutboundPosition = outboundPosition, WhGid = _wh.WH_GID }.JsonSerializer(), _wh.WH_GID+ "|"+ lpnId, invCountId + "|" + lpnId, "ExecInvCount[盘点托盘调出]");
        }

        /// <summary>
        /// Receipts, then shipping orders, typed "InvCount" for this count id and not already
        /// finished, closed or cancelled, are driven to completion. Their results are concatenated
        /// in that order; with neither present the list is empty.
        /// </summary>
        public List<SyncResult> InvCountConfirmAutoInOrOutOfWarehouse(string invCountId)
        {
            List<SyncResult> result = new List<SyncResult>();
            //查询入库单(盘点单)
            List<int> inCountStatus = new List<int> { ReceiptStatus.Received, CommonStatus.Closed, CommonStatus.Cancelled };
            var receipt = _repo.GetByQuery<receipt>(p => p.RECEIPT_TYPE_SC == "InvCount" && p.EXTERNAL_RECEIPT_ID == invCountId && !inCountStatus.Contains(p.RECEIPT_STATUS_SC), true);
            if (receipt != null && receipt.Any())
            {
                //执行入库到完成
            var ret=    AutoReceving(receipt);
                result.AddRange(ret);
            }
            //查询出库单(盘点单)
            List<int> outCountStatus = new List<int> { OrderStatus.Shipped, CommonStatus.Closed, CommonStatus.Cancelled };
            var shipping = _repo.GetByQuery<shipping_order>(p => p.ORDER_TYPE_SC == "InvCount" && p.EXTERNAL_ORDER_ID == invCountId && !outCountStatus.Contains(p.ORDER_STATUS_SC), true);
            if (shipping != null && shipping.Any())
            {
                //执行出库到完成
                result.AddRange(AutoShipping(shipping));
            }
            return result;
        }

        /// <summary>
        /// lpn取消分配重新分配
        /// </summary>
        /// <param name="lpnId">LPN号</param>
        /// <param name="loc">调出货位</param>
        public void LpnReAllocate(string lpnId, string loc)
        {
            // Takes every pick detail on the pallet with positive allocated quantity; the same
            // ERP-return check as picking applies.
            var allocatedWorkItem = _repo.GetByQuery<shipping_pick_detail>(p => p.LPN_ID == lpnId && p.ALLOCATED_QTY > 0);
            CheckPickDetailExists(allocatedWorkItem);
            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            var grpAllocationWorkItem = allocatedWorkItem.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());

            var locService = _unity.Resolve<ILocationService>();
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    locService.SetParam(loc);
                    locService.SetParam(new LocationOptions { IsLocStatusExceipion = false });
                    // The call-out location is marked Maintain before any allocation is cancelled
                    // or redone.
                    locService.UpdateLocationStatus("Maintain");

                    foreach (var ga in grpAllocationWorkItem)
                    {
                        var grpAllocationWorkItem2 = ga.Value.GroupBy(p => p.ORDER_LINE_ID).ToDictionary(k => k.Key, v => v.ToList());
                        foreach (var gai2 in grpAllocationWorkItem2)
                        {
                            allocationProcessor.SetProcessData(gai2.Value);
                            allocationProcessor.Cancel(ga.Key);
                            var availQty = allocationProcessor.TotalAllocatedQty;

                            var orderLineQty = new Dictionary<decimal, decimal?> { { gai2.Key ?? 0, availQty } };
                            allocationProcessor.SetProcessData(orderLineQty);
                            allocationProcessor.Exceute(ga.Key); // 根据单号重新分配
                        }
                    }
                    // The unit of work is flushed before the transaction commits, as in LpnPick.
                    _unitofWork.Commit();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($"LPN【" + lpnId + "】取消上架重新上架失败,原因:" + ex.JsonSerializer());
                    try
                    {
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex1.Message);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// 补货LPN调出
        /// </summary>
        /// <param name="lpnId">LPN</param>
        /// <param name="outboundPosition">调出位置</param>
        public void ReplenishmentLpnCallOut(string lpnId, string outboundPosition)
        {
            // Builds a replenishment call-out task for the pallet with priority 1. The first
            // inventory row supplies SKU, owner and location. PICK_UDF1 carries the pallet's total
            // quantity as text, so rows of 4 and 6 give "10".
            int priority = 1;
            var inventory = _repo.GetByQuery<vinventory_std>(p => p.LPN_ID == lpnId && p.INV_QTY > 0);
            if (inventory == null || !inventory.Any())
            {
                throw new BusinessException($"【{lpnId}】库存不存在,请检查！");
            }

            var deviceInteractiveTask = _unity.Resolve<DeviceInteractiveTaskBase>(Module.Pelrirel.ToString());
            var request = new DeviceInteractiveTaskRequestDTO
            {
                Operation = "PelrirelReceiveRep",
                Options = new DeviceInteractiveTaskOptions()
            };
            request.Options.Priority = priority;
            request.Options.Udf = new UDFSettingDTO();
            ShippingPickDetailQueryDTO task = new ShippingPickDetailQueryDTO
            {
                SKU_ID = inventory.First().SKU_ID,
                OWNER_ID = inventory.First().OWNER_ID,
                SKU_NAME = "",
                LPN_ID = lpnId,
                SHIPPED_QTY = 0,
                LOC = string.IsNullOrWhiteSpace(inventory.First().LOC) ? "" : inventory.First().LOC,
                TO_LOC = outboundPosition,
                PICK_UDF1 = inventory.Sum(p=>p.INV_QTY).ToString(),
                PICK_UDF2 = "N"
            };

            deviceInteractiveTask.RegisterTaskInfo(request.Operation, request.Options);
            // An empty DTO is passed as the first argument, and the filled task as the data to
            // send.
            deviceInteractiveTask.SendTask(request.Operation, new ShippingPickDetailQueryDTO(), task);
            // The task is committed before the external push, so it stays saved even if the push
            // below fails.
            UnitOfWorkWrap.Commit();
            string InterfaceUrl = CommonMethod.GetSubConfig(_unity, "InterfaceUrl");
            CheckUrl(InterfaceUrl, "interfaceUrl");
            string url = CommonMethod.GetSubConfig(_unity, "WcsUrl");
            CheckUrl(url, "WcsUrl");
            var dtoTask = new
            {
                WarehouseCode = _wh.WH_ID,
                OwnerId = LoginUser.TTID,
                cmd = "FeedbackHalfLpnTask",
                TaskId = deviceInteractiveTask.DeviceInteractiveTaskId,
                Url = url
            };
            // Pushes the task id, the WCS address and the "FeedbackHalfLpnTask" command to the
            // configured interface. A null reply or a non-zero resultCode throws with the reply's
            // message if any.
            ApiResult reult = new ServiceClient(InterfaceUrl).Push<ApiResult, object>("", dtoTask);
            if (reult == null || reult.resultCode != 0)
            {
                throw new BusinessException("接口调出失败,请检查接口或者WCS设备，失败原因：" + reult?.msg);
            }
        }

        /// <summary>
        /// lpn取消上架重新上架
        /// </summary>
        /// <param name="lpnId">LPN号</param>
        /// <param name="putawayLoc">上架货位</param>
        /// <param name="inboundPosition">进站方向</param>
        public void LpnRePutaway(string lpnId, string putawayLoc, string inboundPosition)
        {
            // Takes the pallet's putaway tasks still in Processing; they must exist and share one
            // suggested location.
            var putawayWorkItem = _repo.GetByQuery<putaway_task_detail>(d => d.LPN_ID.Equals(lpnId) && d.PT_STATUS_SC == PutawayStatus.Processing);
            CheckPutawayTaskExists(lpnId, putawayWorkItem);
            CheckSameLoc(putawayWorkItem);
            // 按收货单分组
            var grpPutawayWorkItem = putawayWorkItem.GroupBy(p => p.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());

            var resvLoc = _unity.Resolve<ILocationService>();
            // The location put into Maintain is the first task's TO_LOC, not the SUGGEST_LOC
            // compared by CheckSameLoc.
            var orignalLoc = putawayWorkItem.First().TO_LOC;

            // A new location is suggested from the first task's owner, SKU owner and SKU; only the
            // first suggestion is used.
            var sugLoc = CalcSuggestLoc(putawayWorkItem.First().OWNER_ID, putawayWorkItem.First().SKU_OWNER_ID, putawayWorkItem.First().SKU_ID);
            CheckLocExists(sugLoc);
            var sugPutawayLoc = sugLoc.First();
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    resvLoc.SetParam(orignalLoc);
                    resvLoc.SetParam(new LocationOptions { IsLocStatusExceipion = false });
                    resvLoc.UpdateLocationStatus("Maintain");

                    var putawayProcessor = _unity.Resolve<PutawayProcessor>();
                    //取消
                    foreach (var wi in grpPutawayWorkItem)
                    {
                        // Per receipt, the processor data is set again before manual putaway so
                        // that it follows the cancellation. Each line is then put away to the new
                        // location with its own PUTAWAY_QTY.
                        putawayProcessor.SetProcessData(wi.Key);
                        putawayProcessor.CancelPutaway(wi.Value);

                        putawayProcessor.SetProcessData(wi.Key);
                        foreach (var p in wi.Value)
                        {
                            putawayProcessor.ManualPutaway(p.PT_LINE_ID, sugPutawayLoc, p.PUTAWAY_QTY, null);
                        }
                    }

                    _unitofWork.Commit();
                    trans.Commit();

                    // The putaway event is sent only after commit and names the new location with
                    // the given inbound position.
                    SendMessage($"RF立库收货上架".R(), new { InPosition = inboundPosition, LPN_ID = lpnId, LOC = sugPutawayLoc, WarehouseCode = _wh.WH_GID }.JsonSerializer(), $"{_wh.WH_GID}|{lpnId}", lpnId ?? "", nameof(LpnRePutaway) + "[立库取消上架重新上架]");
                }
                catch (Exception ex)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo($"LPN【" + lpnId + "】取消上架重新上架失败,原因:" + ex.JsonSerializer());
                    try
                    {
                        _unitofWork.Reset();
                        // Rollback errors are logged at debug level only; the original failure is
                        // rethrown.
                        trans.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex1.Message);
                    }
                    throw;
                }
            }
        }
    }
}
