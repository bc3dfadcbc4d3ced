/*
 * Runs smart-device (Mivirio) warehouse work: it starts device pick tasks under a lock, spreads a
 * picked pallet quantity over its allocated pick lines, and reports what is allocated on a pallet.
 * After a device task finishes, it applies follow-up changes chosen by the task's equipment code,
 * or builds and confirms a move order for the task's pallet. InitDeviceTaskComplete must run first
 * in both post-task paths. It fills the shared fields deviceTask, lpnService, locService,
 * updateLpn, srcLocation and destLocation, which those paths then change and commit. The
 * external-id updaters read the fields omsOrderId, udf1 and rangeMonths, which must hold values
 * before they are called.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvMove;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.Pick;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MivirioService : BaseService, IMivirioService, IAppService
    {
        #region 拣货

        /// <summary>
        /// 智能设备拣货发起拣货任务
        /// </summary>
        /// <param name="putdownPort"></param>
        /// <param name="shippingOrderId"></param>
        ///<returns>影响行数</returns>
        public int LaunchShippingPickDeviceTask(string putdownPort, string shippingOrderId)
        {
            var process = _unity.Resolve<ShippingPickProcess>();
            var app = _unity.Resolve<DeviceTaskAppService>();

            MivirioCommonProcess mivirioCommon = _unity.Resolve<MivirioCommonProcess>();
            // Init must run before Location is read, because the lock name below depends on
            // whether the putdown port's zone passes IsDuiDuoJiZoneId.
            mivirioCommon.Init(string.Empty, putdownPort);

            // 是否锁对堆集
            string zoneMessage = mivirioCommon.IsDuiDuoJiZoneId(mivirioCommon.Location.ZONE_ID) ? "mivirio-ddj-pick" : "mivirio-pick";
            //上锁
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(zoneMessage, shippingOrderId))
            {
                // The lock is keyed by the chosen name and the shipping order id and is held until
                // the using block disposes it, so process Init and Execute both run while it is
                // held.
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();

                process.Init(putdownPort, string.Empty, shippingOrderId);

                // Execute's result is returned unchanged as the affected row count.
                return process.Execute();
            }
        }

        /// <summary>
        /// 智能设备根据托盘拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lpnId"></param>
        /// <param name="pickIds"></param>
        /// <param name="pickQty"></param>
        public void ShippingPickByLpn(string shippingOrderId, string lpnId, List<string> pickIds, decimal pickQty, string lpnUdf3)
        {
            // The order is checked before any pick detail is read or changed.
            CheckShippingOrder(shippingOrderId);
            PickAppService appService = _unity.Resolve<PickAppService>();
            Dictionary<shipping_pick_detail, decimal> pickAndPickQtys = new Dictionary<shipping_pick_detail, decimal>();
            // Only lines listed in pickIds that still have a positive allocated quantity are
            // loaded; lpnId takes no part in this filter.
            var details = _repo.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID) && p.ALLOCATED_QTY > 0);
            // The quantity is handed out greedily in query order. For example, pickQty 15 over
            // lines allocated 10 and 8 gives 10 to the first, leaving 5, then 5 to the second and
            // stops. If pickQty is larger than all allocations together, each line gets its full
            // allocation and the rest is dropped. A pickQty of zero or less yields an empty
            // dictionary.
            foreach (var detail in details)
            {
                if (pickQty <= 0)
                {
                    break;
                }

                if (pickQty <= detail.ALLOCATED_QTY.Value)
                {
                    pickAndPickQtys.Add(detail, pickQty);
                    break;
                }
                else
                {
                    var _pickQty = detail.ALLOCATED_QTY.Value;
                    pickAndPickQtys.Add(detail, _pickQty);
                    pickQty -= _pickQty;
                }
            }
            // Only the exact value "Y" registers SetlpnDataUdf as an extra step over the picked
            // details, and it must be registered before ManualPick runs.
            if (!string.IsNullOrWhiteSpace(lpnUdf3) && lpnUdf3 == "Y")
                appService.SetAdditionalProcess(new List<Action<List<shipping_pick_detail>>> { SetlpnDataUdf });

            appService.ManualPick(pickAndPickQtys);
        }
        /// <summary>
        /// 搜索LPN上的分配明细
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public object SearchAllocateDetail(string shippingOrderId, string lpnId)
        {
            // Only lines whose order status is New or PartPicked count as still open allocations.
            var statusList = new List<int>
                {
                  OrderStatus.New,
                  OrderStatus.PartPicked
                };
            var shippingPickService = _unity.Resolve<IShippingPickService>();
            var parameters = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            // The page size of 9999 is meant to return every match in one page; any rows past 9999
            // are not seen.
            parameters.PageInfo.PageSize = 9999;
            parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "SHIPPING_ORDER_ID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = shippingOrderId
            });
            parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "LPN_ID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = lpnId
            });
            parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "ORDER_STATUS_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.IN,
                Value = statusList.ToArray()
            });
            var list = shippingPickService.SearchVDetails(parameters);
            if (list.IsEmpty())
            {
                throw new BusinessException($"出库单{shippingOrderId}托盘号{lpnId}分配明细不存在");
            }
            // The order can be missing, in which case orderNum and customId come back null instead
            // of throwing.
            var shippingOrder = _repo.GetByQuery<v_shipping_list>(x => x.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
            // SKU, name, unit and location are taken from the first row only. The sums below use
            // that row's SKU, so a pallet that holds several SKUs reports figures for just one of
            // them.
            var detail = list.FirstOrDefault();
            // startQty sums inventory for the whole pallet across every SKU and location row, not
            // only the SKU shown.
            var invQty = _repo.GetByQuery<inv_lot_loc_lpn_case>(x => x.LPN_ID == lpnId);
            return new
            {
                pickIds = list.Select(x => x.PICK_ID).ToList(),
                orderNum = shippingOrder?.EXTERNAL_ORDER_ID,
                customId = shippingOrder?.CUSTOMER_ID,
                skuId = detail.SKU_ID,
                skuName = detail.SKU_NAME,
                uomId = detail.UOM_ID,
                loc = detail.LOC,
                allocatedQty = list.Where(x => x.SKU_ID == detail.SKU_ID).Sum(c => c.ALLOCATED_QTY),
                skuAllocatedQty = list.Where(x => x.SKU_ID == detail.SKU_ID && x.LPN_ID == lpnId).Sum(c => c.ALLOCATED_QTY),
                startQty = invQty.Sum(x => x.INV_QTY)
            };
        }
        #endregion

        #region 设备任务完成后处理方法

        /// <summary>
        /// Loads the task and fills the shared fields used after it. It throws unless the task's
        /// execute status is Succeed, so callers never act on unfinished tasks.
        /// </summary>
        private void InitDeviceTaskComplete(string taskId)
        {
            deviceTask = _repo.GetByID<device_interactive_task>(taskId);
            if (deviceTask.EXECUTE_STATUS != EnumExtensions.Ordinal(Common.DeviceInteractiveTask.SendTask.ExecuteStatus.Succeed))
            {
                throw new BusinessException($"智能设备任务{taskId}非完成状态");
            }

            lpnService = _unity.Resolve<ILpnService>();
            locService = _unity.Resolve<ILocationService>();

            // The pallet, source location and destination location are kept as fields. The
            // branches that follow change them directly and then call Commit, with no separate
            // update call.
            updateLpn = lpnService.Get(deviceTask.LPN_ID);
            srcLocation = locService.Get(deviceTask.LOC);
            destLocation = locService.Get(deviceTask.TO_LOC);
        }

        /// <summary>
        /// 智能设备任务完成后的相关处理
        /// </summary>
        /// <param name="taskId">设备任务ID</param>
        public void AfterDeviceTaskComplete(string taskId)
        {
            // This must run first, since every branch reads deviceTask and the loaded pallet and
            // locations.
            InitDeviceTaskComplete(taskId);
            InvMoveAppService invMoveAppService = _unity.Resolve<InvMoveAppService>();
            // Each equipment code gets its own branch. A code that matches none of them changes
            // nothing. A task keeps its equipment's code in DEVICE_TYPE (as the device task's
            // FillEqumentInfo writes it and the count-outbound lookup below reads it).
            if (deviceTask.DEVICE_TYPE == EquipmentCode.EmptyLpnOutbound)
            {
                // 1、托盘出库完成后，原储位状态改为ok
                srcLocation.STATUS = "OK";
                srcLocation.LOCATION_UDF3 = "";
                updateLpn.LPN_UDF2 = "0"; // 托盘为【空托盘】
                updateLpn.LPN_UDF3 = string.Empty; // 取消任务
                updateLpn.LPN_LOCATION = "40"; // 修改状态为出库状态
                // Clearing LOCATION_UDF3 and setting the pallet to empty and to location status
                // "40" are saved together in this one commit.
                _unitofWork.Commit();
            }
            else if (deviceTask.DEVICE_TYPE == EquipmentCode.EmptyLpnInbound)
            {
                // 2、空托盘入库完成后，目的储位状态改为EmptyLpnUse
                destLocation.STATUS = "EmptyLpnUse";
                // The destination location records which empty pallet now sits in it, while the
                // pallet's location status becomes "10".
                destLocation.LOCATION_UDF3 = deviceTask.LPN_ID;

                updateLpn.LPN_LOCATION = "10";
                _unitofWork.Commit();
            }
            else if (deviceTask.DEVICE_TYPE == EquipmentCode.PickReturnLoc)
            {
                // 3、空托盘用于拣货，拣货结束完成托盘回库后
                updateLpn.LPN_UDF3 = string.Empty; // 取消任务
                _unitofWork.Commit();
            }
            else if (deviceTask.DEVICE_TYPE == EquipmentCode.ReceiptPutaway)
            {
                // 4、智能设备完成上架后
                updateLpn.LPN_UDF3 = string.Empty; // 取消任务
                _unitofWork.Commit();
            }
            else if (new List<string>
                {
                    EquipmentCode.TallyingMove,
                    EquipmentCode.InvMove
                }.Contains(deviceTask.DEVICE_TYPE))
            {
                // 5、理货移库、移库任务确认
                var keyDTO = new InvKeyDTO { LPN_ID = deviceTask.LPN_ID, LOC = deviceTask.TO_LOC };
                // DIT_UDF1 carries the move id and DIT_UDF2 the line id; Convert.ToDecimal throws
                // if DIT_UDF2 is not numeric.
                var details = _repo.GetByQuery<inv_move_pick_detail>(
                    x => x.MOVE_ID == deviceTask.DIT_UDF1 &&
                    x.LINE_ID == Convert.ToDecimal(deviceTask.DIT_UDF2));

                var defaultGeneratePickProcess = _unity.Resolve<DefaultGeneratePickProcess>();
                var pickAdditionalProcess = _unity.Resolve<MivirioPickAdditionalProcess>();

                // The generate and additional processes must be set on the service before Confirm,
                // which confirms the move for this pallet at the task's destination location.
                defaultGeneratePickProcess.Init(details);
                invMoveAppService.SetGenerateProcess(defaultGeneratePickProcess);
                invMoveAppService.SetAdditionalProcess(pickAdditionalProcess);

                invMoveAppService.Confirm(new List<string> { deviceTask.DIT_UDF1 }, keyDTO);
            }
            else if (deviceTask.DEVICE_TYPE == EquipmentCode.InvCountReturnLoc)
            {
                // 6、盘点结束执行盘点结果
                var mivirioCommon = _unity.Resolve<MivirioCommonProcess>();
                // BackwardDays is added to now, so a value such as -7 limits the search to
                // count-outbound tasks for this pallet created in the last seven days.
                var createDate = DateTime.Now.AddDays(mivirioCommon.BackwardDays);
                // FirstOrDefault without ordering takes whichever matching task comes first; with
                // no match, a null count reference is passed on.
                var findDeviceTask = _repo.GetByQuery<device_interactive_task>(x => x.LPN_ID == deviceTask.LPN_ID && x.DEVICE_TYPE == EquipmentCode.InvCountOutbound && x.CREATED_DATE >= createDate).FirstOrDefault();
                var invCountCompleteAdditionalProcess = _unity.Resolve<MivirioInvCountCompleteAdditionalProcess>();
                invCountCompleteAdditionalProcess.Init(deviceTask.DEVICE_INTERACTIVE_TASK_ID, findDeviceTask?.DIT_UDF1);
                // The task id and the outbound task's DIT_UDF1 given to Init decide what Exceute
                // applies.
                invCountCompleteAdditionalProcess.Exceute();
            }
            else if (deviceTask.DEVICE_TYPE == EquipmentCode.Outbound)
            {
                //出库,发货成功后改变托盘是否堆集下架状态LPNUDF3
                updateLpn.LPN_UDF3 = "Y";
                // "Y" is written to LPN_UDF3 after a successful outbound, which ShippingPickByLpn
                // tests when a pallet is picked.
                _unitofWork.Commit();
            }
        }

        #endregion

        #region 后续处理任务方法

        /// <summary>
        /// 设备完成任务后创建移库单并创建任务
        /// </summary>
        /// <param name="taskId"></param>
        public void CreateMoveOrderToConfirm(string taskId)
        {
            // Init also throws for a task that has not succeeded, so no move is created for it.
            InitDeviceTaskComplete(taskId);
            // A move is created only when DIT_UDF4 is exactly "Y"; tasks with both flags empty, or
            // any other DIT_UDF4 value, return without change.
            if (string.IsNullOrEmpty(deviceTask.DIT_UDF4) &&
                    string.IsNullOrEmpty(deviceTask.DIT_UDF5))
            {
                return;
            }
            if (deviceTask.DIT_UDF4 != "Y")
            {
                return;
            }

            //上锁lpn
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("mivirio-LpnMove", deviceTask.LPN_ID))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();
                var invMoveOptions = new InvMoveOptions
                {
                    MoveModeSC = "STMove"
                };
                var invMoveAppService = _unity.Resolve<InvMoveAppService>();
                var generateInvMoveProcess = _unity.Resolve<GenerateInvMoveProcess>();
                // The pallet id and DIT_UDF5 given here decide what the generated move order
                // contains.
                generateInvMoveProcess.Init(deviceTask.LPN_ID, deviceTask.DIT_UDF5);
                invMoveAppService.SetGenerateProcess(generateInvMoveProcess);

                // 创建移库单并执行
                invMoveAppService.CreatInvMoveOneKeyConfirm(invMoveOptions);
            }
        }

        #endregion

        #region 更新外部订单号


        /// <summary>
        /// Finds receipts whose INBOUND_ID equals omsOrderId and that were created on or after now
        /// plus rangeMonths months. It writes udf1 into EXTERNAL_RECEIPT_ID2 on each one; a
        /// rangeMonths of -6, for instance, means the last six months.
        /// </summary>
        private void UpdateReceiptExternalId()
        {
            var receiptService = _unity.Resolve<IReceiptService>();

            var parameters = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "CREATED_DATE",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThanOrEqual,
                Value = DateTime.Now.AddMonths(rangeMonths)
            });
            parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "INBOUND_ID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = omsOrderId
            });
            var orderList = receiptService.SearchReceipt(parameters, string.Empty);
            // With no match, nothing is changed and no commit is made.
            if (orderList.IsEmpty())
            {
                return;
            }

            // The search rows are used only for their ids; the receipt entities are loaded again
            // by id so that the commit saves the new value on them.
            var receiptIds = orderList.Select(x => x.RECEIPT_ID).ToList();
            var receiptList = _repo.GetByIDs<receipt>(x => x.RECEIPT_ID, receiptIds);
            receiptList.ForEach(x => x.EXTERNAL_RECEIPT_ID2 = udf1);

            _unitofWork.Commit();
        }

        /// <summary>
        /// Works like UpdateReceiptExternalId, but for shipping orders: it matches OUTBOUND_ID
        /// against omsOrderId and writes udf1 into EXTERNAL_ORDER_ID2.
        /// </summary>
        private void UpdateShippingOrderExternalId()
        {
            var parameters = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "CREATED_DATE",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThanOrEqual,
                Value = DateTime.Now.AddMonths(-6)
            });
            parameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "OUTBOUND_ID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = omsOrderId
            });
            var shipService = _unity.Resolve<IShippingOrderService>();
            var orderList = shipService.GetShippingOrderByQuery(parameters);
            if (orderList.IsEmpty())
            {
                return;
            }

            // As with receipts, the shipping order entities are loaded again by id before they are
            // updated, and an empty search returns earlier without committing.
            var ids = orderList.Select(x => x.SHIPPING_ORDER_ID).ToList();
            var list = _repo.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, ids);
            list.ForEach(x => x.EXTERNAL_ORDER_ID2 = udf1);
            _unitofWork.Commit();
        }

        #endregion
    }
}
