/*
 * Partial LFService operations for putaway, inventory moves, device-task cancellation, stockup
 * picking and data pushes, most of which resolve a worker from the `_unity` container, initialise
 * it with the call's arguments and then run it. Many of them first take a named distributed lock
 * from QuantumLockManagerProxy, keyed on a pallet, point, order or warehouse, so that concurrent
 * requests on the same key are kept apart. Several write an event log entry through MessageTool
 * and then call AppServiceCommon.Commit with a callback that sends the queued messages. Methods
 * that depend on the order type get their worker from IGenerateServiceFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Sys.Exception;
using SCM.Contract.CommonConst;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Const.Interactive;
using SCM.WMS7.DTO.CustomsDeclaration.NORVERIA;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Checker;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.CustomsDeclaration.LF;
using SCM.WMS7.Service.CustomsDeclaration.LF.InvMove;
using SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf;
using SCM.WMS7.Service.CustomsDeclaration.LF.StockupExecute;
using SCM.WMS7.Service.CustomsDeclaration.LF.SyncLFQrDatas;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using static SCM.WMS7.Service.CustomsDeclaration.LF.LpnOffShelf.GenerateServiceFactory;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService:BaseService, ILFService, IAppService
    {
        /// <summary>
        /// 批量合包上架生成上架任务明细(上架区域)
        /// </summary>
        /// <param name="receiptIds">收货单ID标识集合</param>
        /// <param name="createTaskZoneIds">创建上架任务区域标识</param>
        public void CreatePutawayTask(List<string> receiptIds, List<string> createTaskZoneIds)
        {
            // The putaway service is set up with three pluggable steps (generation, pre-process
            // and location suggestion), and CreatePutawayTasks runs last, so every setter has to
            // be called before it.
            var service = _unity.Resolve<ReceiptPutawayAppService>();

            var process = _unity.Resolve<LFGenerateReceiptsPutawayDetailProcess>();
            // The process receives the receipt and zone ids through Init before it is handed to
            // the service that runs it.
            process.Init(receiptIds, createTaskZoneIds);
            service.SetGenerateProcess(process);

            // 推荐自动上架.
            var preprocess = _unity.Resolve<SuggestEmptyPreProcess>();
            service.SetPreProcess(preprocess);

            service.SetGroupPutawayDetailSuggestLocProcess(_unity.Resolve<DefaultGroupPutawayDetailSuggestLocProcess>());
            service.CreatePutawayTasks();
        }

        /// <summary>
        /// 获取建议库位
        /// </summary>
        /// <returns>库位</returns>
        public string GetSuggestLoc(string ownerId, string skuOnwerId, string skuId, string ruleId, decimal moveQty)
        {
            // The lock name has no key, and SetWhId scopes it to the current warehouse, so
            // location suggestions within one warehouse run one at a time. The lock is released
            // when the using scope ends, including when the method returns early or throws.
            using var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager(
                "SuggestPutawayLoc",
                lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            // The expiry is set before Lock, so it applies to this acquisition.
            quantumLockManager.SetExpireTime(600000);
            quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
            quantumLockManager.Lock();

            // An empty owner returns null instead of throwing, and this check runs only after the
            // lock has been taken.
            if (string.IsNullOrWhiteSpace(ownerId)) return null;

            var invService = _unity.Resolve<IInvMoveService>();
            var ownerInfo = _unity.Resolve<CacheOwnerInfo>();

            var dto = new SuggestLocRequestDTO
            {
                SkuOwnerId = skuOnwerId,
                OwnerId = ownerId,
                SkuId = skuId,
                Qty = moveQty
            };

            var volume = new DimensionDTO();

            // The SKU is read from the owner cache, and an unknown SKU stops the call with a
            // BusinessException formatted with the owner and SKU ids.
            var sku = ownerInfo.GetSku(ownerId, skuId);

            if (sku == null)
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00002").FormatStr(ownerId, skuId));
            }

            // The per-unit values are scaled by the move quantity, and a missing VOLUME or
            // GROSS_WGT counts as 0. For example, VOLUME 0.5 with Qty 4 gives Volume 2 and Count
            // 4.
            volume.Volume = (sku.VOLUME ?? 0) * dto.Qty;
            volume.Weight = (sku.GROSS_WGT ?? 0) * dto.Qty;
            volume.Count = dto.Qty;
            dto.PutInDimension = volume;

            // Only one location is requested, and the given putaway rule id drives the suggestion.
            var result = invService.CalcSuggestLocIds(dto, new SuggestLocOptions { SuggestLocQty = 1, PutawayRuleId = ruleId });

            // Finding no location throws, unlike a blank owner, which returns null.
            if (result == null || result.LocIds == null || !result.LocIds.Any())
            {
                throw new BusinessException(C.R("InvMoveServiceNew_00003"));
            }
            return result.LocIds.First();
        }

        /// <summary>
        /// 整托移动
        /// </summary>
        /// <param name="fromLpnId">源托盘号</param>
        /// <param name="suggestZoneId">建议区</param>
        /// <param name="sugguestLoc">建议</param>
        /// <param name="deviceFromLoc">输送拿货的库位</param>
        public void InvMoveByLpn(string fromLpnId, string suggestZoneId, string sugguestLoc, string deviceFromLoc)
        {
            var invMoveService = _unity.Resolve<InvMoveByLpnService>();
            // The lock is keyed on the source pallet with NoWait, so a second move of the same
            // pallet does not queue behind the first one.
            using var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("MoveCreateAndOnKeyConfirm", fromLpnId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManager.Lock();
            // Init must run before Execute because it supplies the pallet, the suggested zone and
            // location, and the conveyor pickup location.
            invMoveService.Init(fromLpnId,suggestZoneId, sugguestLoc, deviceFromLoc);
            invMoveService.Execute();
        }

        /// <summary>
        /// 清空点位标记
        /// </summary>
        public void ClearWaypointMarkers(WaypointMarkersDTO data)
        {
            // The lock is keyed on the point being cleared (FROM_POINT).
            using var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("ClearWaypointMarkers", data.FROM_POINT, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManager.Lock();
            //操作地址写入WH_ID,传入的前台传到后端WH_ID=托盘库位不用修改成仓库ID，mqtt的处理方法直接用用模式设置WH_ID
            data.WH_ID = CommonMethod.GetWhGid(_unity);
            // The event is logged with FROM_POINT as its id, before the commit.
            _unity.Resolve<MessageTool>().SaveUdfPostEventLog("清空点位标记", data, id: data.FROM_POINT, data.FROM_POINT);
            // The sending step is passed to Commit as a callback. It starts an async task in a new
            // TaskContextWithWh, which resolves its own MessageTool from the task container to
            // send the event log.
            AppServiceCommon.Commit(_unity, () =>
            {
                //要MQTT服务器驱动设备
                TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), taskUnity =>
                {

                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);

                });
            });
        }

        /// <summary>
        /// 通过托盘号获取下发任务列表
        /// </summary>
        public object GetTaskDetailByLpn(string lpnId)
        {
            // This is read-only and takes no lock. The same CancelDeviceTaskService is used with
            // Execute in SaveCancelPutawayMessage.
            var service = _unity.Resolve<CancelDeviceTaskService>();
            service.Init(lpnId);

            return service.GetTaskDetailsByLpn();
        }

        /// <summary>
        /// 入库取消上架任务
        /// </summary>
        public void SaveCancelPutawayMessage(string lpnId)
        {
            // The lock is per pallet, so two cancellations of the same pallet's putaway cannot
            // overlap.
            using var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("LFCancelPutaway", lpnId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManager.Lock();
            var service = _unity.Resolve<CancelDeviceTaskService>();
            service.Init(lpnId);
            service.Execute();
        }

        /// <summary>
        /// 订单 - 取消出库任务
        /// </summary>
        public void CancelShippingTask(ShippingOrderEditDTO data)
        {
            // This follows the same log-commit-send pattern as ClearWaypointMarkers, with the lock
            // and the log id keyed on the shipping order id.
            using var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("CancelShippingTask",
                data.SHIPPING_ORDER_ID, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManager.Lock();
            //操作地址写入WH_ID,传入的前台传到后端WH_ID=托盘库位不用修改成仓库ID，mqtt的处理方法直接用用模式设置WH_ID
            data.WH_ID = CommonMethod.GetWhGid(_unity);

            _unity.Resolve<MessageTool>().SaveUdfPostEventLog("取消出库任务",data, id:data.SHIPPING_ORDER_ID, data.SHIPPING_ORDER_ID);
            AppServiceCommon.Commit(_unity, () =>
            {
                //要MQTT服务器驱动设备
                TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), taskUnity =>
                {

                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);

                });
            });
        }

        public WorkOrderQueryDTO GetWorkOrderInfo(string orderId, string orderType)
        {
            // The order type picks the implementation, and the order id is passed only to
            // GenerateData.
            var service = GenerateService(orderId, orderType);
            return service.GenerateData(orderId);
        }

        public void LaunchLpnTask(LaunchProducePickTaskDTO dto)
        {
             // This only records the event and commits through unitOfWorkWrap. Unlike the other
             // logging methods, it does not send the messages here.
             _unity.Resolve<MessageTool>().SaveUdfPostEventLog(C.R("生产拣货WCS任务下发"),dto);
            unitOfWorkWrap.Commit();
        }

        public List<AllocatedDetailQueryDTO> GetAllocatedDetail(string orderId, string orderType, SearchParameters search)
        {
            var service = GenerateService(orderId, orderType);
            return service.GetAllocatedDetail(search);
        }

        /// <summary>
        /// The orderId parameter is not used, and the factory result is returned unchanged.
        /// </summary>
        private IGenerateService GenerateService(string orderId, string orderType)
        {
            var factory = _unity.Resolve<IGenerateServiceFactory>();
            var service = factory.Create(orderType);

            return service;
        }

        /// <summary>
        /// 获取皮肤码关系
        /// </summary>
        public List<sku_tc_qr> GetSkuTcQrDatas(SearchParameters search)
        {
            // .Result blocks until the async paged query finishes, and the page is then
            // materialised into a list.
            return _repo.GetByPageAsync<sku_tc_qr>(search).Result.ToList();
        }

        /// <summary>
        /// 备货区拣货
        /// </summary>
        public List<ShippingStockupDetailQueryDTO> SearchStockupDetail(string shippingOrderId, string lpnId, string skuId, string loc)
        {
            var service = _unity.Resolve<LfShippingStockupService>();

            // Init takes loc before lpnId, which differs from the order of this method's own
            // parameters.
            service.Init(shippingOrderId, loc, lpnId, skuId);
            return service.SearchStockupDetail();
        }

        /// <summary>
        /// 拣货
        /// </summary>
        public void StockupExec(string shippingOrderId, string lpnId, string skuId, string loc, decimal pickQty)
        {
            var service = _unity.Resolve<LfShippingStockupService>();

            // The same Init as the search, with pickQty added, followed by StockupExecute.
            service.Init(shippingOrderId, loc, lpnId, skuId, pickQty);
            service.StockupExecute();
        }

        /// <summary>
        /// 任务下发至备货区
        /// </summary>
        public void PushTask(string orderId, string type)
        {
            // WH_ID comes from the current warehouse context, not from the caller.
            var dataDto = new PushTaskDTO()
            {
                ORDER_ID = orderId,
                TYPE = type,
                WH_ID = _wh.WH_GID
            };
            // Each order type fills ORDER_DATA from its own builder. Any other type leaves
            // ORDER_DATA unassigned, and the entry is still logged and committed.
            switch (type)
            {
                case "OT":
                    dataDto.ORDER_DATA = PushShippingOrderTask(orderId);
                    break;
                case "VAS":
                    dataDto.ORDER_DATA = PushVasOrderTask(orderId);
                    break;
                case "ASSEMBLY":
                    dataDto.ORDER_DATA = PushAssemblyOrderTask(orderId);
                    break;
                case "DISASSEMBLY":
                    dataDto.ORDER_DATA = PushDisassemblyOrderTask(orderId);
                    break;
            }

            _unity.Resolve<MessageTool>().SaveUdfPostEventLog("任务下发至备货区", dataDto, id: orderId);
            // The message send is passed to Commit as a callback, just as in the other logging
            // methods.
            AppServiceCommon.Commit(this, () =>
            {
                AppServiceCommon.SendMessage(_unity);
            });
        }

        private ShippingOrderEditDTO PushShippingOrderTask(string orderId)
        {
            var orderData = _unity.Resolve<CacheShippingOrderRelatedData>();
            orderData.Register(orderId);
            orderData.GetOrder().CheckExists(Tips.OT_ORDER_NOTEXISTS);
            // Only orders that are part-allocated, allocated or part-picked can be pushed. Any
            // other ORDER_STATUS_SC value throws.
            if (!new List<int>
            {
                OrderStatus.PartAllocated,
                OrderStatus.Allocated,
                OrderStatus.PartPicked
            }.Contains(orderData.GetOrder().ORDER_STATUS_SC))
            {
                throw new BusinessException("下发失败，请确认订单状态");
            }
            return orderData.BuildOrderDTO();
        }




        /// <summary>
        /// 上传LF特有晴空单据数据
        /// </summary>
        public void SyncPoQrDataAndSerialHistory(List<string> ownerIds, int pushPageSize, string pushUrl, WHConfigQueryDTO _dataWh
            , WHConfigQueryDTO _qrWh, string token , List<string> orderTypes,string whereDays)
        {
            //PO晴空
            var qRPushService = _unity.Resolve<WQRPushService>();
            // Only the PO pusher receives the full parameter set. The return, sales-return and
            // shipping pushers copy it with SetParam(qRPushService), so this call has to come
            // first.
            qRPushService.SetParam(ownerIds, pushPageSize, pushUrl, _dataWh, _qrWh, token);
            // The pushers run in sequence, and an exception in one of them stops the pushers after
            // it.
            qRPushService.PushDatas();

            //采退晴空
            var vqRPushService = _unity.Resolve<VQRPushService>();
            vqRPushService.SetParam(qRPushService);
            vqRPushService.PushDatas();

            //退仓晴空
            var rtqRPushService = _unity.Resolve<RTQRPushService>();
            rtqRPushService.SetParam(qRPushService);
            rtqRPushService.PushDatas();

            //出库晴空订单
            var sqRPushService = _unity.Resolve<SQRPushService>();
            sqRPushService.SetParam(qRPushService);
            // Only the shipping pusher also gets the order types and the day filter.
            sqRPushService.SetShippingOrderParam(orderTypes,whereDays);
            sqRPushService.PushDatas();

        }

        /// <summary>
        /// 手动推RF拣货任务
        /// </summary>
        /// <param name="pushCount">推送的任务数</param>
        /// <param name="pickShip">是否优先拣货</param>
        /// <param name="urgent">是否加急 1加急   2不加急</param>
        public void PushPickTask(string orderId, int pushCount, int pickShip, int urgent)
        {
            var orderData = _unity.Resolve<CacheShippingOrderRelatedData>();
            orderData.Register(orderId);
            orderData.GetOrder().CheckExists(Tips.OT_ORDER_NOTEXISTS);
            // This selects new picks not yet marked "Y" in PICK_UDF1 that are already linked to a
            // device task, ordered by PICK_ID.
            var picks = orderData.GetPicks(q => q.ORDER_STATUS_SC == OrderStatus.New
                                                && (string.IsNullOrWhiteSpace(q.PICK_UDF1) || q.PICK_UDF1 != "Y" )
                                                && !string.IsNullOrWhiteSpace(q.DEVICE_INTERACTIVE_TASK_ID)
                ).ToList().OrderBy(o => o.PICK_ID).ToList();
            if (picks == null || !picks.Any())
            {
                throw new BusinessException(C.R("没有可下发的拣货任务"));
            }
            // The first pushCount distinct task ids are taken in PICK_ID order. For example, picks
            // on tasks A, A, B, C with pushCount 2 give A and B, and both picks of A are kept. A
            // pushCount of 0 leaves no ids, so the device-task check throws.
            var taskIds = picks.Select(s => s.DEVICE_INTERACTIVE_TASK_ID).Distinct().Take(pushCount).ToList();
            picks = picks.Where(w => taskIds.Contains(w.DEVICE_INTERACTIVE_TASK_ID)).ToList();
            // The selected picks are flagged "Y", so the filter above excludes them on a later
            // call.
            picks.ForEach(f => { f.PICK_UDF1 = "Y"; });
            var taskPushStatus = CommonStatus.New;
            // Only device tasks still in CommonStatus.New are pushed. Tasks with any other status
            // are dropped even if their picks were flagged.
            var devicetasks =  _unity.Resolve<CrudRepositoryBase>().GetByQueryAsync<device_interactive_task>(
                    q => taskIds.Contains(q.DEVICE_INTERACTIVE_TASK_ID) && q.EXECUTE_STATUS == taskPushStatus)
                .Result.ToList();
            if (devicetasks == null || !devicetasks.Any())
            {
                throw new BusinessException(C.R("没有可下发的拣货任务"));
            }
            devicetasks.ForEach(f =>
            {
                // The flags are stored as text, so urgent 1 becomes "1" in DIT_UDF2.
                f.DIT_UDF1 = pickShip.ToString();
                f.DIT_UDF2 = urgent.ToString();
            });
            // The ids come from the loaded device tasks, not from taskIds, so tasks that were
            // filtered out are not pushed.
            _unity.Resolve<WESAppService>().ManualPushDeviceTasks(devicetasks.Select(s => s.DEVICE_INTERACTIVE_TASK_ID).ToList());
        }

        public string LpnSerialMove(InvMoveEditDTO moveDto , InvMoveOptions options)
        {
            // A single lock object is scoped to the warehouse and later re-keyed for each pallet.
            using var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager($"LF-LpnMove",lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
            
            var appService = _unity.Resolve<InvMoveAppService>();

            var process = _unity.Resolve<GenerateInvLpnMoveProcess>();
            var additionalProcess = _unity.Resolve<AdditionalLpnSerialMoveProcess>();
            //锁定要移动的托盘
            foreach (var lpnGroup in moveDto.DETAILS.GroupBy(g => g.LPN_ID))
            {
                quantumLockManager.Init(lpnGroup.Key);
                quantumLockManager.Lock();
            }

            // Init has to run before GetAssignInv, because the inventory-building step is taken
            // from the initialised process.
            process.Init(moveDto);
            appService.SetBuildInventoryProcess(process.GetAssignInv());
            appService.SetGenerateProcess(process);
            appService.SetAdditionalProcess(additionalProcess);
            // Generation, inventory-building and additional serial processes are all attached
            // before the one-key confirm runs.
            appService.CreatInvMoveOneKeyConfirm(options, moveDto);

            // MOVE_ID is read from moveDto after the confirm call, not from a separate return
            // value.
            return moveDto.MOVE_ID;
        }
        
    }
}
