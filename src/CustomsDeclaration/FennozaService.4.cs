using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Foundation.Component;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.ComponentDTO;
using SCM.WMS7.DTO.CrossProcessDTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CloudDatasync;
using SCM.WMS7.Service.Common.CloudDatasync.CloudDataWriteClient.Query;
using SCM.WMS7.Service.Common.CloudDatasync.CloudDataWriteClient.Service;
using SCM.WMS7.Service.Common.CloudDatasync.CloudDataWriteClient.View;
using SCM.WMS7.Service.Common.Component;
using SCM.WMS7.Service.Common.Component.StockComponent;
using SCM.WMS7.Service.Common.DeviceEmulator;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.OverheadConveyorDeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.ShuttleDeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.SortationSystemDeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.MqttClient;
using SCM.WMS7.Service.Common.MqttClient.MqttAttribute;
using SCM.WMS7.Service.Common.MqttClient.Service;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.TaskManagement.WaveTaskManagement;
using SCM.WMS7.Service.Common.VasService;
using SCM.WMS7.Service.Common.VasService.BasicVasService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.SqlContainer;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class FennozaService : BaseService
    {
#if CANNOT_COMPILE // never called; ITaskControlService.UpdateTaskExecuteAsync and DeliverException are written nowhere in the tree
        /// <summary>
        /// 播种墙快灭
        /// </summary>
        /// <param name="toLoc"></param>
        /// <param name="eventCode"></param>
        /// <param name="equipmentResponseMessage"></param>
        public void SowingWallLightOffPick(string toLoc, string eventCode, string equipmentResponseMessage)
        {
            // Only detail rows from finished LightUp tasks of the Loc module that point at this
            // wall slot and carry both an order and a location group are handled; an empty result
            // aborts before any device or order state changes.
            var taskDetails = (from taskDetail in dataContext.device_interactive_task_detail
                join task in dataContext.device_interactive_task
                    on taskDetail.DEVICE_INTERACTIVE_TASK_ID equals task.DEVICE_INTERACTIVE_TASK_ID
                where task.EXECUTE_STATUS == DeviceExcuteStatus.finish.Ordinal()
                      && task.MODULE == Module.Loc.ToString()
                      && task.TASK_TYPE == Common.DeviceInteractiveTask.SowingWallDeviceInteractiveTask.Operate.LightUp.ToString()
                      && taskDetail.TO_LOC == toLoc
                      && !string.IsNullOrWhiteSpace(taskDetail.ORDER_ID)
                      && !string.IsNullOrWhiteSpace(taskDetail.LOC)
                select taskDetail).ToList();
            if (!taskDetails.Any())
                throw new BusinessException($"没有查询到至货位代码为[{toLoc}]的设备任务明细");

            // Several detail rows can share one device task, so task ids are de-duplicated and
            // each task's status is updated once.
            var taskIds = taskDetails.Select(x => x.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
            var taskControlService = unity.Resolve<ITaskControlService>();
            //灭灯
            if (eventCode.ToUpper() != "LIGHT_OFF")
            {
                //写入设备中断原因
                taskDetails.ForEach(x => x.SetProperty(true, d => d.BreakCode, eventCode)
                    .SetProperty(true, d => d.BreakMessage, equipmentResponseMessage));
                // Any event code other than LIGHT_OFF, compared case-insensitively, is treated as
                // a device interruption: every matching task is marked exception and the first
                // failed update aborts the loop before Commit runs.
                taskIds.ForEach(taskId =>
                {
                    taskControlService.Init(taskId);
                    taskControlService.AddResponse(equipmentResponseMessage);
                    var res = taskControlService.UpdateTaskExecuteAsync(DeviceExcuteStatus.exception, DeliverException, true);
                    BusinessException.Assert(
                        () => res.IsSuccesd(),
                        () => new BusinessException(res.Message));
                });
                // The break code and message written onto the detail rows are saved here together
                // with the task status updates.
                Commit();
                return;
            }

            if (eventCode.ToUpper() == "LIGHT_OFF")
            {
                //获取出库单
                var shippingOrderIdAndLocDatas = taskDetails
                    .Where(x => !string.IsNullOrWhiteSpace(x.ORDER_ID) && !string.IsNullOrWhiteSpace(x.LOC))
                    .Select(x => new {ShippingOrderId = x.ORDER_ID, LocGroup = x.LOC}).ToList();
                // One shipping order can appear on many detail rows, so duplicates are dropped
                // here; lotGroupList keeps its duplicates, which only repeat the values in the
                // Contains filter.
                var shippingOrderIdList = shippingOrderIdAndLocDatas.Select(x => x.ShippingOrderId).Distinct().ToList();
                BusinessException.Assert(() => shippingOrderIdList.Any(), () => new BusinessException("没有获取到出库单"));
                var lotGroupList = shippingOrderIdAndLocDatas.Select(x => x.LocGroup).ToList();
                BusinessException.Assert(() => lotGroupList.Any(), () => new BusinessException("没有获取到货位组"));

                // Detail rows name a location group, not a location, so the group is expanded to
                // its member locations before pick details are matched by LOC.
                var locationList = repo.GetByQueryAsync<location>(x => lotGroupList.Contains(x.LOC_GROUP), true, true).Result;
                BusinessException.Assert(() => locationList.Any(), () => new BusinessException("没有获取到货位组对应的货位"));
                var locList = locationList.Select(x => x.LOC).Distinct().ToList();
                // Only pick details still in New status are picked up, so details already picked
                // by an earlier event are not processed a second time.
                var shippingPickDetailList = repo
                    .GetByQueryAsync<shipping_pick_detail>(x =>
                        shippingOrderIdList.Contains(x.SHIPPING_ORDER_ID) && locList.Contains(x.LOC) &&
                        x.ORDER_STATUS_SC == OrderStatus.New, true, false).Result;
                BusinessException.Assert(() => shippingPickDetailList.Any(), () => new BusinessException("没有获取到为拣货的分配明细"));

                // SO_UDF32 is sent as the LPN for each order; an order with no udf row yields a
                // null LPN, not an exception.
                var shippingUdfList = repo.GetQueryableByQuery<shipping_udf>(x => shippingOrderIdList.Contains(x.SHIPPING_ORDER_ID), true)
                    .Select(x => new {x.SHIPPING_ORDER_ID, x.SO_UDF32}).ToList();
                //调用硬件对接接口
                //调用保温箱回库传送带任务接口
                var deviceInteractiveTask = unity.Resolve<DeviceInteractiveTaskBase>(Module.Lpn.ToString());
                // The conveyor task (equipment "80") must be created before the AGV task
                // (equipment "20"); both are sent before any local state changes, so a send
                // failure throws before the pick transaction starts.
                var equipmentManagement = GetEquipmentManagement("80");
                CheckEquipmentManagement(equipmentManagement);
                // The same task object is reused for both sends, so it is reset first; otherwise
                // the AGV send could see the conveyor task's id and the failure check below could
                // pass wrongly.
                deviceInteractiveTask.ResetToForNewTask();
                deviceInteractiveTask.RegisterTaskInfo(Common.DeviceInteractiveTask.LpnDeviceInteractiveTask.Operate.Pick.ToString(),
                    new DeviceInteractiveTaskOptions {IsMatchTaskId = true});
                deviceInteractiveTask.SetDeviceInfo(string.Empty, equipmentManagement);
                deviceInteractiveTask.SendTask(
                    Common.DeviceInteractiveTask.LpnDeviceInteractiveTask.Operate.Pick.ToString(),
                    new DeviceLpnTaskDTO(),
                    shippingOrderIdList.Select(shippingOrderId => new DeviceLpnTaskDetailDTO
                    {
                        MoveCode = "PICKGKXXXMB1",
                        ToLoc = $"PICKZONEMB",
                        LPN = shippingUdfList.Where(x => x.SHIPPING_ORDER_ID == shippingOrderId).Select(x => x.SO_UDF32)
                            .FirstOrDefault()
                    }).ToList());
                // An empty task id after SendTask is the only failure signal checked here.
                if (string.IsNullOrWhiteSpace(deviceInteractiveTask.DeviceInteractiveTaskId))
                    throw new BusinessException("发送保温箱回库传送带任务失败");
                //调用AGV搬运任务
                equipmentManagement = GetEquipmentManagement("20");
                CheckEquipmentManagement(equipmentManagement);
                deviceInteractiveTask.ResetToForNewTask();
                deviceInteractiveTask.RegisterTaskInfo(Common.DeviceInteractiveTask.LpnDeviceInteractiveTask.Operate.Pick.ToString(),
                    new DeviceInteractiveTaskOptions {IsMatchTaskId = true});
                deviceInteractiveTask.SetDeviceInfo(string.Empty, equipmentManagement);
                deviceInteractiveTask.SendTask(
                    Common.DeviceInteractiveTask.LpnDeviceInteractiveTask.Operate.Pick.ToString(),
                    new DeviceLpnTaskDTO(),
                    shippingOrderIdList.Select(shippingOrderId => new DeviceLpnTaskDetailDTO
                    {
                        MoveCode = "ZY01-001",
                        ToLoc = $"PICKZONEMB",
                        LPN = shippingUdfList.Where(x => x.SHIPPING_ORDER_ID == shippingOrderId).Select(x => x.SO_UDF32)
                            .FirstOrDefault()
                    }).ToList());
                if (string.IsNullOrWhiteSpace(deviceInteractiveTask.DeviceInteractiveTaskId))
                    throw new BusinessException("发送AGV搬运任务失败");

                //完成设备任务
                //完成订单拣货
                var pickProcessor = unity.Resolve<Common.Processor.OrderProcessor.PickProcessor>();
                // Auto commit is disabled so the processor's writes join the explicit transaction
                // below and are committed or rolled back together with the device task updates.
                pickProcessor.DisabledAutoCommit();
                pickProcessor.IsUsedNewUpdateOrder = true;
                pickProcessor.SetOptions(new ShippingOrderOptions {IsNotReloadDetail = true});
                var waveIdList = new List<string>();
                using (var functionStatus = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                    "Pick",
                    null,
                    null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    // One lock is taken per shipping order under the "Pick" function with NoWait,
                    // so a concurrent pick on the same order is not queued behind this one; the
                    // using block releases the locks after commit or rollback.
                    foreach (var key in shippingOrderIdList)
                    {
                        functionStatus.Init(key, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                        functionStatus.Lock();
                    }

                    // The transaction is opened only after all order locks are held.
                    var transaction = dataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        var deviceTaskAppService = unity.Resolve<DeviceTaskAppService>();
                        foreach (var taskId in taskIds)
                        {
                            taskControlService.Init(taskId);
                            taskControlService.AddResponse(equipmentResponseMessage);
                            var taskLocDetails = taskDetails.Where(x => x.DEVICE_INTERACTIVE_TASK_ID == taskId).ToArray();
                            // Every pick detail on the locations of this slot's group is given the
                            // wall slot as TO_LOC before the device task and the pick are
                            // executed.
                            for (var i = 0; i < taskLocDetails.Length; i++)
                            {
                                var taskDetail = taskLocDetails[i];
                                //获取出库订单的拣货明细
                                var locListByTaskDetail = locationList.Where(x => x.LOC_GROUP == taskDetail.LOC).Select(x => x.LOC).ToList();
                                var locPickDetails = shippingPickDetailList.Where(x => locListByTaskDetail.Contains(x.LOC)).ToList();
                                locPickDetails.ForEach(x => x.TO_LOC = taskDetail.TO_LOC);
                            }

                            //调用设备任务服务
                            deviceTaskAppService.ExecuteDeviceTask(taskId);
                        }

                        //完成订单拣货
                        foreach (var shippingOrderId in shippingOrderIdList)
                        {
                            var pickDtList = shippingPickDetailList.Where(x => shippingOrderId == x.SHIPPING_ORDER_ID)
                                .ToList();
                            // An order whose details are all already past New has nothing to pick
                            // and is skipped without loading the processor.
                            if (!pickDtList.Any())
                                continue;
                            pickProcessor.Init(shippingOrderId);
                            pickProcessor.SetProcessData(pickDtList);
                            pickProcessor.Exceute(shippingOrderId);
                            // Wave ids are collected without duplicates so each wave status is
                            // updated once, after the transaction.
                            if (pickProcessor.Order != null
                                && !string.IsNullOrEmpty(pickProcessor.Order.WAVE_ID)
                                && !waveIdList.Contains(pickProcessor.Order.WAVE_ID))
                            {
                                waveIdList.Add(pickProcessor.Order.WAVE_ID);
                            }
                        }

                        // Pending context changes are saved first, then the database transaction
                        // is committed; both must succeed for the pick to stand.
                        Commit();
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            // The unit of work is reset so unsaved tracked changes are discarded
                            // along with the rolled-back database work.
                            unitOfWorkWrap.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception rollEx)
                        {
                            // A rollback failure is only logged so the original error below is
                            // what the caller receives.
                            LogEx.LogDebug(rollEx.Message);
                        }

                        throw new BusinessException($"任务拣货失败，Message：{e.Message}");
                    }
                    finally
                    {
                        transaction?.Dispose();
                    }
                }

                // Wave status is updated outside the transaction and the locks, only when at least
                // one picked order belongs to a wave.
                if (waveIdList.Any())
                    UpdateWaveStatus(waveIdList);
            }
        }
#endif

        /// <summary>
        /// 更新波次汇总及状态 of each wave.
        /// </summary>
        private void UpdateWaveStatus(List<string> waveIds)
        {
            var outboundCommonMethod = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            foreach (var waveId in waveIds.Where(n => !string.IsNullOrEmpty(n)).Distinct())
            {
                outboundCommonMethod.UpdateWaveStatus("", waveId, CommonMethod.GetWh(unity), unity, true);
            }
        }
    }
}
