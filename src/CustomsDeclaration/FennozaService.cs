/*
 * Turns a receipt's pending putaway lines and changes to a wave's picking into device interactive
 * tasks for automated equipment, and writes each operation's changes in one batch.
 * PutawayTaskMessagePostEvent groups the lines by the location group of their source location. For
 * each group it either adds detail rows to an open stereoscopic warehouse movement task already
 * linked to that group, or sends a new Putaway task and stamps the lines with its id.
 * WavePickChangeCase checks a dispatched wave, pairs each given shipping order with a waiting
 * container and an empty cache wall location, and sends one call-out task per order. Both public
 * methods call SetProhibitCommit before queuing writes and Commit at the end, and Commit also
 * starts a background cache refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Tools;
using Newtonsoft.Json;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using Quantum.Framework.Page;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Master;
using SCM.WMS7.DTO.SysTask;
using SCM.WMS7.Service.Common.OpenApi;
using SCM.WMS7.Service.Common.OpenApi.BaseOrder;
using SCM.WMS7.DTO.Message;
using System.Linq.Dynamic.Core;
using SCM.WMS7.DTO.SystemSettings;
using System.Collections;
using SCM.WMS7.Service.Common.CommonField;
using SCM.WMS7.DTO.VehicleTracker;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Sale;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class FennozaService : BaseService
    {
        /// <summary>
        /// Work context used to resolve the collaborators below, and also passed along to stamp
        /// create and modify logs and to run the background cache task.
        /// </summary>
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private scmwmsContext dataContext;
        private UnitOfWork<scmwmsContext> unitOfWork;

        /// <summary>
        /// Inserts and updates go through this wrapper; SetProhibitCommit and Commit switch its
        /// commit behaviour.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private MessageTool messageTool;
        private WHConfigQueryDTO whModel;

        /// <summary>
        /// Takes the work context and the services the fields above hold from it (nothing set them).
        /// </summary>
        public FennozaService(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            dataContext = unitOfWork.DataContext;
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            messageTool = unity.Resolve<MessageTool>();
            whModel = unity.Resolve<WHConfigQueryDTO>();
        }
        /// <summary>
        /// 获取设备对象
        /// </summary>
        /// <param name="equipmentType"></param>
        /// <returns></returns>
        private equipment_management GetEquipmentManagement(string equipmentType)
        {
            // Returns the matching row or null; only equipment of the given type whose
            // EQUIPMENT_STATE is "10" qualifies. The callers in this file pass type "20".
            return repo.Get<equipment_management>(n => n.EQUIPMENT_TYPE == equipmentType && n.EQUIPMENT_STATE == "10", true);
        }


        /// <summary>
        /// Throws BusinessException when no equipment was found, so the task-sending code never
        /// gets a null device.
        /// </summary>
        private void CheckEquipmentManagement(equipment_management equipmentManagement)
        {
            if (equipmentManagement == null)
            {
                throw new BusinessException("没有找到可用的设备");
            }
        }

        /// <summary>
        /// 获取是适应的设备管理类
        /// </summary>
        /// <returns></returns>
        private equipment_management GetEquipmentManagementByType(string equipmentType)
        {
            var equipmentManagement = GetEquipmentManagement(equipmentType);

            CheckEquipmentManagement(equipmentManagement);

            return equipmentManagement;
        }


        /// <summary>
        /// 禁止提交每个动作都立即提交
        /// </summary>
        private void SetProhibitCommit()
        {
            // Holds inserts and updates back from being committed one by one, so a whole operation
            // can end in a single Commit.
            unitOfWorkWrap.ProhibitCommit();
        }

        /// <summary>
        /// 提交
        /// </summary>
        private void Commit()
        {
            // ResetCommit is called first so the following Commit is not held back by
            // SetProhibitCommit.
            unitOfWorkWrap.ResetCommit();
            unitOfWorkWrap.Commit();
            // The cache reload runs as a background task with a warehouse-aware context, and the
            // caller does not wait for it.
            new TaskContextWithWh(unity).RunAsync((unity) => SCM.WMS7.Service.Common.EnumControlMapCommon.EnumMapTableDataToCache(unity));
        }

        /// <summary>
        /// 添加调试日志
        /// </summary>
        /// <param name="message"></param>
        private void AddLog(string message)
        {
            LogEx.LogInfo(message);
        }

        /// <summary>
        /// 添加对象日志
        /// </summary>
        /// <param name="obj"></param>
        private void AddObjectLog(object obj)
        {
            object tempObj = null;
            // Lists are wrapped as an object with an Items property, so the logged JSON is an
            // object rather than a bare array.
            if (obj is IList)
            {
                tempObj = new
                {
                    Items = obj
                };
            }
            else
            {
                tempObj = obj;
            }
            var tempStr = JsonConvert.SerializeObject(tempObj);

            LogEx.LogInfo(tempStr);
        }

        /// <summary>
        /// 上架任务消息推送事件
        /// </summary>
        /// <param name="receiptId"></param>
        public void PutawayTaskMessagePostEvent(string receiptId)
        {
            // Blocks on the async query with .Result; a missing receipt aborts before any write.
            var receipt = repo.GetAsync<v_receipt_list>(x => x.RECEIPT_ID == receiptId, true).Result;
            if (receipt == null)
            {
                throw new BusinessException("没有找到入库单数据");
            }
            // Only lines with status 20 and a blank PTD_UDF1 are picked up. Both branches below
            // move lines out of this set, either to status 30 or to 40 with PTD_UDF1 set. A repeat
            // call for the same receipt therefore does not resend them, and throws here once all
            // of them are handled.
            var putawayTaskDetails = repo.GetByQueryAsync<putaway_task_detail>(x => x.RECEIPT_ID == receiptId && string.IsNullOrWhiteSpace(x.PTD_UDF1) && x.PT_STATUS_SC == 20, true, false).Result;
            if (!putawayTaskDetails.Any())
            {
                throw new BusinessException("没有找到上架任务数据");
            }
            //原货位集合
            var putawayTaskLocList = putawayTaskDetails.Select(x => x.LOC).Distinct().ToList();
            //建议货位集合
            var putawayTaskSuggestLotList = putawayTaskDetails.Select(x => x.SUGGEST_LOC).Distinct().ToList();

            //货位集合
            List<location> locModels = repo.GetByQueryAsync<location>(x => putawayTaskLocList.Contains(x.LOC) && !string.IsNullOrWhiteSpace(x.LOC_GROUP), true, true).Result;
            // Suggested locations are loaded separately and are looked up per line when detail
            // rows are added to an existing task.
            List<location> suggestLocModels = repo.GetByQueryAsync<location>(x => putawayTaskSuggestLotList.Contains(x.LOC) && !string.IsNullOrWhiteSpace(x.LOC_GROUP), true, true).Result;


           // Groups come only from source locations. Lines whose source location has no group fall
           // into no group below and stay at status 20.
           List<string> locGroups = locModels.Select(x => x.LOC_GROUP).Distinct().ToList();
            if (!locGroups.Any())
            {
                throw new BusinessException("没有查询到货位组数据");
            }
            // From here on, the task rows and status changes of all groups wait for the final
            // Commit. An exception in a later group stops the call before Commit.
            SetProhibitCommit();



            // Example: lines at A1 and A2 in group G1 and a line at B1 in group G2 give two
            // passes, each handling only its own group's lines.
            foreach (var locGroup in locGroups)
            {

                //需要上架的原货位集合
                var locList = locModels.Where(x => x.LOC_GROUP == locGroup).Select(x => x.LOC).ToList();
                var putawayTaskDetails2 = putawayTaskDetails.Where(x => locList.Contains(x.LOC)).ToList();

                //判断根据货位组获取到的设备任务是否有生成  
                var putawayDeviceTaskDetailIds = repo.GetQueryableByQuery<device_interactive_task_detail>(x => x.LOC == locGroup, true).Select(x => x.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
                //获取上架设备任务
                var putawayDeviceTask = repo.GetAsync<device_interactive_task>(x => putawayDeviceTaskDetailIds.Contains(x.DEVICE_INTERACTIVE_TASK_ID) && x.MODULE == Module.StereoscopicWarehouse.Code() && x.TASK_TYPE == DeviceTaskType.Movement.Code() && x.EXECUTE_STATUS != DeviceExcuteStatus.Completed.Ordinal() && x.EXECUTE_STATUS != DeviceExcuteStatus.TaskCancelled.Ordinal(), false).Result;


                // An open task is found through detail rows whose LOC equals the group name. It
                // must be a stereoscopic warehouse movement task that is neither completed nor
                // cancelled. When one exists, the lines join it instead of creating a new task.
                if (putawayDeviceTask != null)
                {
                    unity.Resolve<ILocationManager>();

                    List<device_interactive_task_detail> newDeviceTaskList = new List<device_interactive_task_detail>();

                    // Each line becomes one detail row of that task, with DEVICE_TASK_TYPE "0", a
                    // new GUID id and the ASN id as group, and the line moves to status 30.
                    putawayTaskDetails2.ForEach(x =>
                    {
                        var location = suggestLocModels.Where(a => a.LOC == x.SUGGEST_LOC).FirstOrDefault();
                        device_interactive_task_detail deviceTask = new device_interactive_task_detail();//商品与货位集合为容器的集合
                        deviceTask.DEVICE_TASK_TYPE = "0";
                        deviceTask.QTY = x.PUTAWAY_QTY;
                        deviceTask.ID = Guid.NewGuid().ToString();
                        deviceTask.LOT = x.LOT;
                        deviceTask.LPN = x.SUGGEST_LPN;
                        deviceTask.SKU = x.SKU;
                        deviceTask.SRC_LINE_NO = x.PTD_LINE_NO;
                        // The lookup matches on LOC == SUGGEST_LOC, so the value is the line's
                        // suggested location in either case.
                        deviceTask.LOC = location == null ? x.SUGGEST_LOC : location.LOC;
                        deviceTask.PACK_QTY = x.BUOM_QTY;
                        deviceTask.BUOM = x.BUOM;
                        deviceTask.GROUP_ID = x.ASN_ID;
                        deviceTask.DEVICE_INTERACTIVE_TASK_ID = putawayDeviceTask.DEVICE_INTERACTIVE_TASK_ID;
                        repo.SetCreateLog<device_interactive_task_detail>(deviceTask, unity);

                        newDeviceTaskList.Add(deviceTask);
                        x.PT_STATUS_SC = 30;
                        repo.SetModifyLog<putaway_task_detail>(x, unity);
                    });
                    //更新任务总量
                    putawayDeviceTask.TOTAL_TASK_QTY += putawayTaskDetails2.Sum(x => x.PUTAWAY_QTY ?? 0);
                    // The total just above grew by the lines' PUTAWAY_QTY, with null counting as
                    // 0: quantities 5, null and 3 add 8. The receipt id is then appended to the
                    // task's comma-separated ORDER_ID.
                    putawayDeviceTask.ORDER_ID = CommonMethod.ConcatStr(putawayDeviceTask.ORDER_ID, ',', 100, true, receiptId);
                    AutoFillModelData(putawayDeviceTask);
                    unitOfWorkWrap.Insert(newDeviceTaskList);
                }
                else
                {
                    // No open task exists for this group, so a new Putaway task is sent through
                    // the stereoscopic warehouse handler to equipment of type "20".
                    List<DeviceLpnTaskDetailDTO> taskDetails = new List<DeviceLpnTaskDetailDTO>();

                    var equipment = GetEquipmentManagement("20");
                    CheckEquipmentManagement(equipment);

                    //将设备对象和任务对象赋值发送到设备端
                    var sendLocationManager = unity.Resolve<DeviceInteractiveTaskBase>(Module.StereoscopicWarehouse.ToString());
                    // Before SendTask the handler is reset, given the Putaway operation with
                    // task-id matching, and bound to the device, in that order.
                    sendLocationManager.ResetToForNewTask();
                    sendLocationManager.RegisterTaskInfo("Putaway", new DeviceInteractiveTaskOptions() { IsMatchTaskId = true });
                    sendLocationManager.SetDeviceInfo(string.Empty, equipment);
                    AutoMapperTool.Map<DTO.Edit.ReceiptEditDTO, receipt>(AutoMapperTool.Map<v_receipt_list, DTO.Edit.ReceiptEditDTO>(receipt));

                    putawayTaskDetails2.ForEach(x =>
                    {
                        taskDetails.Add(new DeviceLpnTaskDetailDTO()
                        {
                            SrcLineNo = x.PTD_LINE_NO,
                            Lpn = x.SUGGEST_LPN,
                            Qty = x.PUTAWAY_QTY,
                            Lot = x.LOT,
                            Loc = x.SUGGEST_LOC,
                            Sku = x.SKU,
                            GroupId = x.ASN_ID,
                            PackQty =  x.BUOM_QTY,
                            BUOM = x.BUOM,
                            Tips = false
                        });
                    });
                    // The details carry each line's suggested LPN and location as the destination.
                    sendLocationManager.SendTask("Putaway", new DeviceLpnTaskDTO(), taskDetails);

                    var deviceTaskId = sendLocationManager.DeviceInteractiveTaskId;
                    // An empty DeviceInteractiveTaskId after sending counts as a failed send and
                    // aborts the whole call before Commit.
                    if (string.IsNullOrWhiteSpace(deviceTaskId))
                    {
                        throw new BusinessException("发送设备任务失败");
                    }
                    // Writing the new task id into PTD_UDF1 and setting status 40 links each line
                    // to its task and keeps it out of the status-20 query.
                    putawayTaskDetails2.ForEach(x =>
                    {
                        x.PTD_UDF1 = deviceTaskId;
                        x.PT_STATUS_SC = 40;
                    });
                }

            }
            // One commit for all groups, followed by the background cache refresh.
            Commit();
        }

        /// <summary>
        /// Sends one call-out device task per shipping order of a dispatched wave. Each task moves
        /// an insulated-box container to a cache wall location in the order's zone, which gets
        /// locked.
        /// </summary>
        public void WavePickChangeCase(string waveId, List<string> shippingOrderIdList)
        {
            // Writes are held from the start and reach Commit only if every order gets its task.
            SetProhibitCommit();

            var wave = repo.GetAsync<wave>(c => c.WAVE_ID == waveId).Result;
            if (wave == null)
            {
                throw new BusinessException("没有找到波次单");
            }
            // WAVE_UDF1 must be exactly "Y" (case-sensitive), which marks a wave whose tasks were
            // already issued; otherwise the change is refused.
            if (!"Y".Equals(wave.WAVE_UDF1))
            {
                throw new BusinessException("当前波次单还未下发任务");
            }
            var soh = repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId && shippingOrderIdList.Contains(x.SHIPPING_ORDER_ID)).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            if (!soh.Any())
            {
                throw new BusinessException("没有找到匹配的波次明细");
            }
            // Except lists the requested orders that are not in this wave. For example, requesting
            // S1, S2 and S3 when the wave holds S1 and S3 fails and names S2.
            var notExists = shippingOrderIdList.Except(soh).ToList();
            if (notExists.Any())
            {
                throw new BusinessException($"出库单[{string.Join(',', notExists)}]不存在于当前波次单中");
            }

            #region 预算

            // Candidates are containers waiting for check whose id is stored in some location's
            // LOCATION_UDF1, ordered by location code.
            var ctnAndLocList = (
                from container in dataContext.container
                join location in dataContext.locations on container.CONTAINER_ID equals location.LOCATION_UDF1
                where container.CONTAINER_LOAD_STATUS_SC == ContainerLoadStatus.WaitingForCheck.OrdinalCode()
                      && !string.IsNullOrWhiteSpace(location.LOCATION_UDF1)
                orderby location.LOC
                select new { container, location }).ToList();
            if (!ctnAndLocList.Any())
            {
                throw new BusinessException("没有可用的资产容器");
            }
            // Checked against the request count, duplicates included, before any container is
            // claimed.
            if (ctnAndLocList.Count < shippingOrderIdList.Count)
            {
                throw new BusinessException("资产容器数量不足");
            }

            // Empty cache wall locations in location order. The loop picks from this in-memory
            // list.
            var emptyLocList = repo.GetByQueryAsync<location>(x => x.LOC_USAGE_SC == "CacheWall" && x.STATUS == LocationStatus.Empty.Code()).Result
                .OrderBy(x => x.LOC)
                .ToList();

            // Each order's SO_UDF35 supplies the sowing wall zone used below.
            var wcsxlzqInfoList = repo.GetQueryableByQuery<shipping_udf>(x => shippingOrderIdList.Contains(x.SHIPPING_ORDER_ID))
                .Select(x => new { x.SHIPPING_ORDER_ID, x.SO_UDF35 })
                .ToList();

            #endregion

            foreach (var shippingOrderId in shippingOrderIdList)
            {
                // Claiming sets the in-memory status to Occupy, so each order takes the next
                // waiting container. With containers at L01, L02 and L03 and two orders, the
                // orders get the containers at L01 and L02.
                var ctnAndLoc = ctnAndLocList.FirstOrDefault(x => x.container.CONTAINER_LOAD_STATUS_SC == ContainerLoadStatus.WaitingForCheck.OrdinalCode());
                if (ctnAndLoc == null)
                {
                    throw new BusinessException("资产容器数量不足");
                }
                ctnAndLoc.container.CONTAINER_LOAD_STATUS_SC = ContainerLoadStatus.Occupy.OrdinalCode();
                AutoFillModelData(ctnAndLoc.container);
                unitOfWorkWrap.Update(ctnAndLoc.container);

                // The zone id is the first character of the order's SO_UDF35, so "B12" gives zone
                // "B".
                var sowingWallZoneId = wcsxlzqInfoList.FirstOrDefault(x => x.SHIPPING_ORDER_ID == shippingOrderId).SO_UDF35[0].ToString();
                var chooseLoc = emptyLocList.FirstOrDefault(x => x.ZONE_ID == sowingWallZoneId && x.STATUS == LocationStatus.Empty.Code());
                if (chooseLoc == null)
                {
                    throw new BusinessException($"没有找到储区[{sowingWallZoneId}]下状态为[{LocationStatus.Empty.Description()}]的货位");
                }
                // Locking the location in the in-memory list stops a later order in the same call
                // from picking it again.
                chooseLoc.STATUS = LocationStatus.Locked.Code();
                AutoFillModelData(chooseLoc);

                var parameterList = new List<DeviceLpnTaskDetailDTO>()
                {
                    new DeviceLpnTaskDetailDTO()
                    {
                        // The source is the container location's group and the destination is the
                        // locked cache wall location, tagged with the order id.
                        LOC = ctnAndLoc.location.LOC_GROUP,
                        TO_LOC = chooseLoc.LOC,
                        ORDER_ID = shippingOrderId
                    }
                };
                // 进行保温箱AGV搬运
                var equipmentManagement = GetEquipmentManagement("20");
                CheckEquipmentManagement(equipmentManagement);
                // A Loop-module handler sends a CallOut task. The task-level UDF1 holds the
                // insulated-box label and the detail UDF1 holds the container id.
                var taskBase = unity.Resolve<DeviceInteractiveTaskBase>(Module.Loop.ToString());
                taskBase.ResetToForNewTask();
                taskBase.RegisterTaskInfo(LpnDeviceInteractiveTask.Operate.CallOut.ToString(),
                    new DeviceInteractiveTaskOptions()
                    {
                        IsMatchTaskId = true,
                        Udf = new UDFSettingDTO() { UDF1 = "保温箱" },
                        DetailUdf = new UDFSettingDTO() { UDF1 = ctnAndLoc.container.CONTAINER_ID }
                    });
                taskBase.SetDeviceInfo(string.Empty, equipmentManagement);
                taskBase.SendTask(LpnDeviceInteractiveTask.Operate.CallOut.ToString(), new DeviceLpnTaskDTO(), parameterList);
                // A blank task id aborts the call before Commit, as in the putaway flow.
                if (string.IsNullOrWhiteSpace(taskBase.DeviceInteractiveTaskId))
                {
                    throw new BusinessException("发送保温箱AGV搬运任务失败");
                }

            }

            // All container, location and task changes for the wave are committed together here.
            Commit();
        }
    }
}
