/*
 * Runs stock operations for an automated store area: redoing putaway or allocation for a pallet
 * (LPN), pre-checking shipping orders for auto-allocation, sending AGV carry and replenishment
 * call-out device tasks, sending inventory-count call-outs, and settling count-generated orders.
 * The methods share the repository _repo, the resolver _unity, the unit of work _unitofWork and
 * the warehouse _wh. LpnRePutaway and LpnReAllocate use the same pattern. Each opens a transaction
 * on the unit of work's context and sets a location to "Maintain". Each then cancels and redoes
 * its work, commits the unit of work and then the transaction. On any failure each logs, resets,
 * rolls back and rethrows. The device-task methods register a task, send it and commit through
 * UnitOfWorkWrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Proxy;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 储备库
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        #region 立库上下架
        /// <summary>
        /// lpn取消上架重新上架
        /// </summary>
        /// <param name="lpnId">LPN号</param>
        /// <param name="putawayLoc">上架货位</param>
        /// <param name="inboundPosition">进站方向</param>
        public void LpnRePutaway(string lpnId, string putawayLoc, string inboundPosition)
        {
            // Only lines still in Processing status for this LPN are taken. Both checks then run
            // on this list, before the transaction opens and outside the try, so a throw from them
            // changes nothing.
            var putawayWorkItem = _repo.GetByQuery<putaway_task_detail>(d => d.LPN_ID.Equals(lpnId) && d.PT_STATUS_SC == PutawayStatus.Processing);
            CheckPutawayTaskExists(lpnId, putawayWorkItem);
            CheckSameLoc(putawayWorkItem);
            // 按收货单分组
            var grpPutawayWorkItem = putawayWorkItem.GroupBy(p => p.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());

            var resvLoc = _unity.Resolve<ILocationService>();
            // The original location is read from the first line only. After CheckSameLoc, this is
            // the one location set to "Maintain" below.
            var orignalLoc = putawayWorkItem.First().TO_LOC;

            // The suggestion uses the first line's owner, SKU owner and SKU, and the first
            // suggested location is the target for every line in every receipt.
            var sugLoc = CalcSuggestLoc(putawayWorkItem.First().OWNER_ID, putawayWorkItem.First().SKU_OWNER_ID, putawayWorkItem.First().SKU_ID);
            CheckLocExists(sugLoc);
            var sugPutawayLoc = sugLoc.First();
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The old location is marked "Maintain" inside the transaction before anything
                    // is cancelled. IsLocStatusExceipion is false in the options passed to the
                    // location service.
                    resvLoc.SetParam(orignalLoc);
                    resvLoc.SetParam(new LocationOptions { IsLocStatusExceipion = false });
                    resvLoc.UpdateLocationStatus("Maintain");

                    var putawayProcessor = _unity.Resolve<PutawayProcessor>();
                    //取消
                    foreach (var wi in grpPutawayWorkItem)
                    {
                        // SetProcessData is called again after CancelPutaway so that the manual
                        // putaways run against the same receipt. Each line is put away again with
                        // its own quantity. For example, receipt R1 with lines of 5 and 3 is
                        // cancelled as a pair, then put away as 5 and 3 to sugPutawayLoc.
                        putawayProcessor.SetProcessData(wi.Key);
                        putawayProcessor.CancelPutaway(wi.Value);

                        putawayProcessor.SetProcessData(wi.Key);
                        foreach (var p in wi.Value)
                        {
                            putawayProcessor.ManualPutaway(p.PT_LINE_ID, sugPutawayLoc, p.PUTAWAY_QTY, null);
                        }
                    }

                    // The unit of work is committed before the database transaction. The message
                    // is sent only after both commits. It carries the inbound position, the LPN
                    // and the new location under the key "WH_GID|lpnId".
                    _unitofWork.Commit();
                    trans.Commit();

                    SendMessage($"RF立库收货上架".C(), new { InPosition = inboundPosition, LPN_ID = lpnId, LOC = sugPutawayLoc, WarehouseCode = _wh.WH_GID }.JsonSerializer(), $"{_wh.WH_GID}|{lpnId}", lpnId ?? "", nameof(LpnRePutaway) + "[立库取消上架重新上架]");
                }
                catch (Exception ex)
                {
                    // The whole exception is logged as JSON. An error during reset or rollback is
                    // only logged at debug level, so the bare throw passes on the original
                    // exception with its stack.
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
        /// lpn取消分配重新分配
        /// </summary>
        /// <param name="lpnId">LPN号</param>
        /// <param name="loc">调出货位</param>
        public void LpnReAllocate(string lpnId, string loc)
        {
            // Only pick details that still hold allocated quantity for the LPN are redone.
            var allocatedWorkItem = _repo.GetByQuery<shipping_pick_detail>(p => p.LPN_ID == lpnId && p.ALLOCATED_QTY > 0);
            CheckPickDetailExists(allocatedWorkItem);
            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            // Details are grouped by shipping order and then, inside the loop, by order line, so
            // that each cancel and reallocation covers one order line.
            var grpAllocationWorkItem = allocatedWorkItem.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());

            var locService = _unity.Resolve<ILocationService>();
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The caller's location, not one read from the pick details, is the one set to
                    // "Maintain".
                    locService.SetParam(loc);
                    locService.SetParam(new LocationOptions { IsLocStatusExceipion = false });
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
        #endregion

        #region WMSWeb
        /// <summary>
        /// 自动分配前监测出库单是否能自动分配
        /// </summary>
        /// <param name="shippingId">出库单号</param>
        /// <returns>错误信息</returns>
        public string AutoAllocateCheck(string shippingId)
        {
            // Both the order and its UDF row must exist, or a message is returned rather than
            // thrown. An empty string returned means the order may be auto-allocated.
            shipping_order shippingOrderModel = _repo.GetByID<shipping_order>(shippingId);
            shipping_udf shippingUdfModel = _repo.GetByID<shipping_udf>(shippingId);

            if (shippingOrderModel == null || shippingUdfModel == null)
            {
                return "出库单" + shippingId + "不存在";
            }

            // 获取网口出库单过滤
            List<grid_port_order_filter> gridFilterList = _repo.GetByQuery<grid_port_order_filter>(x => x.FILTER_FIELD == "ORDER_TYPE_SC" && x.FILTER_VALUE == shippingOrderModel.ORDER_TYPE_SC);
            if (gridFilterList.Any())
            {
                for (int i = 0; i < gridFilterList.Count; i++)
                {
                    // The first filter whose grid port has a non-empty zone wins. That zone is
                    // stored in SO_UDF11 and committed at once. For example, filters A (empty
                    // zone) and B (zone Z1) return at B with Z1.
                    string zoneId = _repo.GetByQuery<grid_port>(x => x.GRID_PORT_ID == gridFilterList[i].GRID_PORT_ID).FirstOrDefault().GRID_PORT_ZONE_ID;
                    if (!string.IsNullOrEmpty(zoneId))
                    {
                        shippingUdfModel.SO_UDF11 = zoneId;
                        _repo.Update(shippingUdfModel);
                        _unitofWork.Commit();
                        return string.Empty;
                    }

                    // Reaching the last filter without a zone returns the no-match message, so a
                    // non-empty list always ends inside the loop.
                    if (i == gridFilterList.Count - 1)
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
        /// 手动给AGV车下发搬运订单
        /// </summary>
        /// <param name="AGVstart">起始点</param>
        /// <param name="AGVend">终点</param>
        public void AGVCarry(string AGVstart, string AGVend)
        {
            // Devices of type "20" are looked up, and the first one found drives the task and
            // supplies its code as TaskId.
            List<equipment_management> eqM = _repo.GetByQuery<equipment_management>(s => s.EQUIPMENT_TYPE == "20");
            if (!eqM.Any())
            {
                throw new BusinessException("请维护AGV设备");
            }
            equipment_management stacker = eqM.FirstOrDefault();
            DeviceInteractiveTaskRequestDTO request = new DeviceInteractiveTaskRequestDTO
            {
                Operation = "AGVCarry",
                Options = new DeviceInteractiveTaskOptions()
            };
            // When the user has no default owner, "STAGE" is sent as the owner.
            string ownerid = CommonMethod.GetDefaultOwnerIdByUser(LoginUser);
            AGVCarryDTO dto = new AGVCarryDTO
            {
                TaskId = stacker.EQUIPMENT_CODE,
                WhId = LoginUser.WHID,
                OwnerId = string.IsNullOrEmpty(ownerid) ? "STAGE" : ownerid,
                AGVend = AGVend,
                AGVstart = AGVstart
            };

            // The task must get device info and registration before SendTask. The single DTO is
            // sent both as the main value and as the only child item.
            DeviceInteractiveTaskBase task = _unity.Resolve<DeviceInteractiveTaskBase>(Module.Cyc.ToString());

            task.SetDeviceInfo("AGVCarry", stacker);
            task.RegisterTaskInfo(request.Operation, request.Options);
            List<AGVCarryDTO> childTaskValue = new List<AGVCarryDTO>();
            childTaskValue.Add(dto);
            task.SendTask("AGVCarry", dto, childTaskValue);

            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 判断货位是否正常启用：启用的状态为OK，未启用为INAVTIVE
        /// </summary>
        /// <param name="loc">代搬运的货位</param>
        public void CheckLoc(string loc)
        {
            // A location passes only when it is active ("Y") and in "OK" status at the same time.
            var isActive = _repo.Get<location>(l => l.LOC == loc && l.IS_ACTIVE == "Y" && l.STATUS == "OK");
            if (isActive == null)
            {
                throw new BusinessException($"【{loc}】非启用或正常状态的货位！");
            }
        }

        /// <summary>
        /// 判断格口是否开放状态
        /// </summary>
        /// <param name="gridPortId">格口号</param>
        public void CheckGridPort(string gridPortId)
        {
            // Only status 10 counts as open.
            var isOpen = _repo.Get<grid_port>(g => g.GRID_PORT_ID == gridPortId && g.STATUS == 10);
            if (isOpen == null)
            {
                throw new BusinessException($"【{gridPortId}】非开放状态的格口！");
            }
        }
        #endregion

        #region 补货叫出
        /// <summary>
        /// 补货LPN调出
        /// </summary>
        /// <param name="lpnId">LPN</param>
        /// <param name="outboundPosition">调出位置</param>
        public void ReplenishmentLpnCallOut(string lpnId, string outboundPosition)
        {
            int priority = 1;
            // Only rows with positive quantity count, so an LPN whose rows are all zero is
            // rejected.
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
            // The SKU, owner and location come from the first inventory row, while PICK_UDF1 holds
            // the total over all rows as text. For example, rows of 3 and 2 give "5". A blank
            // location is sent as "".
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
            // The device task is committed before the interface call, so a failed push below
            // throws after the task is already saved.
            deviceInteractiveTask.SendTask(request.Operation, new ShippingPickDetailQueryDTO(), task);
            UnitOfWorkWrap.Commit();
            // Both addresses come from sub-configuration and must be non-blank before the push.
            string InterfaceUrl = CommonMethod.GetSubConfig(_unity, "InterfaceUrl");
            CheckUrl(InterfaceUrl, "interfaceUrl");
            string url = CommonMethod.GetSubConfig(_unity, "WcsUrl");
            CheckUrl(url, "WcsUrl");
            // DeviceInteractiveTaskId is read after SendTask, so the interface is told which task
            // to feed back on, along with the WCS address.
            var dtoTask = new
            {
                WarehouseCode = _wh.WH_ID,
                OwnerId = LoginUser.TTID,
                cmd = "FeedbackHalfLpnTask",
                TaskId = deviceInteractiveTask.DeviceInteractiveTaskId,
                Url = url
            };
            ApiResult reult = new ServiceClient(InterfaceUrl).Push<ApiResult, object>("", dtoTask);
            // A null reply and any nonzero resultCode both count as failure. The ?. guard keeps
            // the message building when the reply is null.
            if (reult == null || reult.resultCode != 0)
            {
                throw new BusinessException("接口调出失败,请检查接口或者WCS设备，失败原因：" + reult?.msg);
            }
        }

        private void CheckUrl(string url, string tips)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                // The message names the configuration key that was blank, taken from tips.
                throw new BusinessException(("地址配置为空,请检查系统代码[SubModuleThreadsCount]明细代码[" + tips + "]！").C());
            }
        }
        #endregion

        #region 盘点

        /// <summary>
        /// 盘点LPN叫出
        /// </summary>
        /// <param name="lpnId">LPN</param>
        /// <param name="outboundPosition">调出位置</param>
        /// <param name="invCountId">盘点单号</param>
        public void InvCountLpnCallOut(string lpnId, string outboundPosition, string invCountId)
        {
            // A console task detail must already exist for this count order and LPN. Its ID is
            // what the call-out message carries.
            device_interactive_task_detail device_interactive_task_detail_model = _repo.Get<device_interactive_task_detail>(p => p.ORDER_ID == invCountId && p.LPN_ID == lpnId);
            if (device_interactive_task_detail_model == null)
            {
                throw new BusinessException(("盘点单号" + invCountId + "托盘号" + lpnId + "没有查询到符合条件控制台任务,请检查!").C());
            }
            // The message key is "WH_GID|lpnId", and the business key is "invCountId|lpnId".
            SendMessage($"盘点托盘调出".C(), new
            {
                DeviceInteractiveTaskId = device_interactive_task_detail_model.DEVICE_INTERACTIVE_TASK_ID,
                LPN_ID = lpnId,
                OperateType = "InvCount",
                OutboundPosition = outboundPosition,
                WarehouseCode = _wh.WH_GID,
            }.JsonSerializer(), $"{_wh.WH_GID}|{lpnId}", invCountId + "|" + lpnId, "ExecInvCount" + "[盘点托盘调出]");
        }

        /// <summary>
        /// 盘点单审核生成订单自动入库or出库
        /// </summary>
        /// <param name="invCountId">盘点单号</param>
        public List<SyncResult> InvCountConfirmAutoInOrOutOfWarehouse(string invCountId)
        {
            List<SyncResult> rltDic = new List<SyncResult>();

            // Receipts already received, closed or cancelled are skipped, so calling this again
            // does not receive a gain twice.
            var inList = new List<int> { ReceiptStatus.Received, CommonStatus.Closed, CommonStatus.Cancelled };
            var receiptList = _repo.GetByQuery<receipt>(p => p.RECEIPT_TYPE_SC == "InvCount" && p.EXTERNAL_RECEIPT_ID == invCountId && !inList.Contains(p.RECEIPT_STATUS_SC));

            if (receiptList != null && receiptList.Any())
            {
                // Count gains become receipts that AutoReceving receives. Their results come first
                // in the returned list.
                var rc = AutoReceving(receiptList);
                rltDic.AddRange(rc);//盘盈自动入库
            }

            var outList = new List<int> { OrderStatus.Shipped, CommonStatus.Closed, CommonStatus.Cancelled };
            // Count losses become shipping orders of type "InvCount". Shipped, closed and
            // cancelled ones are left out before AutoShipping.
            var shippingOrder = _repo.GetByQuery<shipping_order>(p => p.ORDER_TYPE_SC == "InvCount" && p.EXTERNAL_ORDER_ID == invCountId && !outList.Contains(p.ORDER_STATUS_SC));
            if (shippingOrder != null && shippingOrder.Any())
            {
                rltDic.AddRange(AutoShipping(shippingOrder));
            }

            // When neither kind of order is open, the list is empty rather than null.
            return rltDic;
        }
        #endregion
    }
}
