/*
 * Sends an inventory move to the WCS as device interaction tasks, and checks and orders QC detail
 * rows. SendDeviceInteractiveInvMoveTask resolves one task sender and picks grouping by pallet
 * (LPN) or by location from the equipment's EXECUTION_WAY. Both grouping methods run CheckTaskData
 * on source and destination keys before sending anything. They then send one task per source group
 * and one per destination group that is not also a source. The same task instance and the same
 * request Options are reused for every group and reset after each send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Object;
using Quantum.Unity.Autofac;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.API.WebServer;
using SCM.WMS7.Service.Common.ValbeZo;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.Service.Common.TransWareHouse;
using SCM.WMS7.DTO.Enum;
using Newtonsoft.Json;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.AGVTaskManage;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.MechanicalArm;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.DTO.StockOutSortingWcs;
using SCM.WMS7.Service.Common.Wcs.StockOutSortingWcs;
using SCM.WMS7.DTO.Cylatia;
using ExecuteStatus = SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.ExecuteStatus;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
        /// <summary>
        /// 机器人下架移库请求
        /// 根据货位排序下发任务指令
        /// </summary>
        /// <param name="deviceInteractiveTask"></param>
        /// <param name="deviceInteractiveRequest"></param>
        /// <param name="moveId"></param>
        /// <param name="invDetailModels"></param>
        /// <param name="equipmentManagement"></param>
        /// <returns></returns>
        private List<string> SendDeviceInteractiveInvMoveTaskByLoc(DeviceInteractiveTaskBase deviceInteractiveTask, DeviceInteractiveTaskRequestDTO deviceInteractiveRequest, string moveId, List<inv_move_detail> invDetailModels, equipment_management equipmentManagement)
        {
            List<string> DIT_IDs = new List<string>();
            string equmentCode = equipmentManagement?.EQUIPMENT_CODE;
            // A null LOC is grouped under the empty string, so all detail rows without a location
            // go into one task.
            var detailByLocale = invDetailModels.GroupBy(a => a.LOC ?? "").ToDictionary(p => p.Key, p => p.ToList());
            CheckTaskData(detailByLocale.Keys.ToList(), equmentCode);
            // Destinations that are also sources are skipped: that location gets its task in the
            // first loop. For example, moves A→B and B→C send pick-ups for A and B, but only a
            // drop-off for C.
            List<string> fromLocs = invDetailModels.Select(n => n.LOC).Distinct().ToList();
            var detailByLoc = invDetailModels.Where(n => !fromLocs.Contains(n.TO_LOC)).GroupBy(a => a.TO_LOC ?? "").ToDictionary(p => p.Key, p => p.ToList());
            // Both checks run before the first send, so a key with an open task stops the whole
            // move before any task goes out.
            CheckTaskData(detailByLoc.Keys.ToList(), equmentCode);
            // Every pick-up task gets priority 6 and every drop-off task gets 5; groups within one
            // pass share the same priority.
            int priority = 6;
            foreach (var detal in detailByLocale)
            { 
                List<inv_move_detail> fromTasks = new List<inv_move_detail>();           
                // This writes into the caller's Options object, so after the loop it holds the
                // last group's priority and UDF5.
                deviceInteractiveRequest.Options.Priority = priority;
                deviceInteractiveRequest.Options.Udf = new UDFSettingDTO()
                {
                    UDF5 = detal.Key
                };
                // UDF5 carries the group key, the same value CheckTaskData compares with DIT_UDF5
                // when it looks for open tasks.
                deviceInteractiveTask.RegisterTaskInfo(operation: deviceInteractiveRequest.Operation, options: deviceInteractiveRequest.Options);
                deviceInteractiveTask.SetDeviceInfo("", equipment: equipmentManagement);
                // The rows are copied so that rewriting TO_LOC below leaves the original rows'
                // TO_LOC intact for the drop-off pass, which reads it.
                fromTasks = CloneDetail(detal.Value);
                fromTasks.ForEach(f => {
                    // Start and end are both the source location, so this task only concerns the
                    // source spot, e.g. a row A→B is sent as A→A.
                    f.TO_LOC = f.LOC;
                });
                deviceInteractiveTask.SendTask(operation: deviceInteractiveRequest.Operation, master: moveId, data: fromTasks);
                // The ID is read before the two resets, which prepare the shared instance for the
                // next group.
                DIT_IDs.Add(deviceInteractiveTask.DeviceInteractiveTaskId);
                deviceInteractiveTask.ResetToForNewTask();
                deviceInteractiveTask.Reset();
            }

            int deciPriority = 5;
            foreach (var detal in detailByLoc)
            {
                // The request gets fresh options here, so drop-off tasks carry only priority and
                // UDF5, and option values the caller set, such as DetailUdf, are gone from the
                // request after the call.
                deviceInteractiveRequest.Options = new DeviceInteractiveTaskOptions();                
                deviceInteractiveRequest.Options.Priority = deciPriority;
                deviceInteractiveRequest.Options.Udf = new UDFSettingDTO()
                {
                    UDF5 = detal.Key
                };
                deviceInteractiveTask.RegisterTaskInfo(operation: deviceInteractiveRequest.Operation, options: deviceInteractiveRequest.Options);
                deviceInteractiveTask.SetDeviceInfo("", equipment: equipmentManagement);
                // This changes the caller's rows themselves, not copies: a row A→C becomes C→C and
                // keeps that after the method returns.
                detal.Value.ForEach(f => {
                    f.LOC = f.TO_LOC;
                });
                deviceInteractiveTask.SendTask(operation: deviceInteractiveRequest.Operation, master: moveId, data: detal.Value);
                DIT_IDs.Add(deviceInteractiveTask.DeviceInteractiveTaskId);
                deviceInteractiveTask.ResetToForNewTask();
                deviceInteractiveTask.Reset();
            }

            return DIT_IDs;
        }

        /// <summary>
        /// 机器人下架移库请求
        /// 根据LPN排序下发任务指令
        /// </summary>
        /// <param name="deviceInteractiveTask"></param>
        /// <param name="deviceInteractiveRequest"></param>
        /// <param name="moveId"></param>
        /// <param name="invDetailModels"></param>
        /// <param name="equipmentManagement"></param>
        /// <returns></returns>
        private List<string> SendDeviceInteractiveInvMoveTaskByLpn(DeviceInteractiveTaskBase deviceInteractiveTask, DeviceInteractiveTaskRequestDTO deviceInteractiveRequest, string moveId, List<inv_move_detail> invDetailModels, equipment_management equipmentManagement)
        {

            List<string> DIT_IDs = new List<string>();  
            string equmentCode = equipmentManagement?.EQUIPMENT_CODE;         
            // This works like the location variant, but keys on LPN_ID and TO_LPN_ID; a null
            // LPN_ID groups under the empty string.
            var detailByLpns = invDetailModels.GroupBy(a => a.LPN_ID ?? "").ToDictionary(p => p.Key, p => p.ToList());
            CheckTaskData(detailByLpns.Keys.ToList(), equmentCode);
            // Target pallets that are also source pallets get their task in the first loop and are
            // excluded.
            List<string> fromLpns = invDetailModels.Select(n => n.LPN_ID).Distinct().ToList();
            var detailByLpn = invDetailModels.Where(n => !fromLpns.Contains(n.TO_LPN_ID)).GroupBy(a => a.TO_LPN_ID ?? "").ToDictionary(p => p.Key, p => p.ToList());
            CheckTaskData(detailByLpn.Keys.ToList(), equmentCode);
            int priority = 6;
            foreach (var detal in detailByLpns)
            {
                List<inv_move_detail> fromTasks = new List<inv_move_detail>();
                deviceInteractiveRequest.Options.Priority = priority;
                deviceInteractiveRequest.Options.Udf = new UDFSettingDTO()
                {
                    UDF5 = detal.Key
                };
                deviceInteractiveTask.RegisterTaskInfo(operation: deviceInteractiveRequest.Operation, options: deviceInteractiveRequest.Options);
                deviceInteractiveTask.SetDeviceInfo("", equipment: equipmentManagement);
                fromTasks = CloneDetail(detal.Value);
                fromTasks.ForEach(f => {
                    // The copy's target pallet is set to its source pallet, so the pick-up task
                    // names only the source pallet.
                    f.TO_LPN_ID = f.LPN_ID;
                });
                deviceInteractiveTask.SendTask(operation: deviceInteractiveRequest.Operation, master: moveId, data: fromTasks);
                DIT_IDs.Add(deviceInteractiveTask.DeviceInteractiveTaskId);
                deviceInteractiveTask.ResetToForNewTask();
                deviceInteractiveTask.Reset();
            }

            int deciPriority = 5;
            foreach (var detal in detailByLpn)
            {
                // Unlike the location variant, the Options object is not replaced here, so any
                // other values on it carry over from the pick-up pass.
                deviceInteractiveRequest.Options.Priority = deciPriority;
                deviceInteractiveRequest.Options.Udf = new UDFSettingDTO()
                {
                    UDF5 = detal.Key
                };
                deviceInteractiveTask.RegisterTaskInfo(operation: deviceInteractiveRequest.Operation, options: deviceInteractiveRequest.Options);
                deviceInteractiveTask.SetDeviceInfo("", equipment: equipmentManagement);
                detal.Value.ForEach(f => {
                    // The caller's rows are rewritten so the source pallet equals the target
                    // pallet.
                    f.LPN_ID = f.TO_LPN_ID;
                });
                deviceInteractiveTask.SendTask(operation: deviceInteractiveRequest.Operation, master: moveId, data: detal.Value);
                DIT_IDs.Add(deviceInteractiveTask.DeviceInteractiveTaskId);
                deviceInteractiveTask.ResetToForNewTask();
                deviceInteractiveTask.Reset();
            }

            return DIT_IDs;
        }

        /// <summary>
        /// Each row becomes a new inv_move_detail filled by Extend, so setting properties on the
        /// copies does not touch the originals.
        /// </summary>
        private List<inv_move_detail> CloneDetail(List<inv_move_detail> detals)
        {
            List<inv_move_detail> move_Details = new List<inv_move_detail>();
            foreach (var detail in detals)
            {
                inv_move_detail tmpDetail = new inv_move_detail();
                tmpDetail.Extend(detail);
                move_Details.Add(tmpDetail);
            }
            return move_Details;
        }
        /// <summary>
        /// 下发移库任务[设备交互方式]
        /// </summary>
        /// <param name="deviceInteractiveRequest"></param>
        /// <param name="moveId"></param>
        /// <param name="moveDetails"></param>
        /// <param name="equipmentManagement"></param>
        /// <returns></returns>
        private List<string> SendDeviceInteractiveInvMoveTask(DeviceInteractiveTaskRequestDTO deviceInteractiveRequest, string moveId, List<inv_move_detail> moveDetails, equipment_management equipmentManagement)
        {
            List<string> DIT_IDs = new List<string>();            
            // A single WCS-keyed instance is resolved and shared by all groups of this move.
            DeviceInteractiveTaskBase deviceInteractiveTask = _unity.Resolve<DeviceInteractiveTaskBase>(Module.WCS.ToString());
            string equipmentManagementExecution = equipmentManagement?.EXECUTION_WAY;
            // The caller's operation is always overwritten with Outaway.
            deviceInteractiveRequest.Operation = DeviceInteractiveTaskTypeEnum.Outaway.ToString();
            if (deviceInteractiveRequest.Options == null)
            {
                deviceInteractiveRequest.Options = new DeviceInteractiveTaskOptions();
            }
            // The value "20" selects pallet grouping; any other value, a null one, or missing
            // equipment falls through to location grouping.
            if (!String.IsNullOrEmpty(equipmentManagementExecution) && equipmentManagementExecution == "20")
            {
                DIT_IDs = SendDeviceInteractiveInvMoveTaskByLpn(deviceInteractiveTask, deviceInteractiveRequest, moveId, moveDetails, equipmentManagement);
            }
            else
            {
                DIT_IDs = SendDeviceInteractiveInvMoveTaskByLoc(deviceInteractiveTask, deviceInteractiveRequest, moveId, moveDetails, equipmentManagement);
            }
            return DIT_IDs;
            
        }
        private equipment_management GetEquipmentManagement(DeviceInteractiveTaskRequestDTO deviceInteractiveRequest)
        {
            equipment_management equipment = null;
            // UDF1 of the detail options names the AGV equipment; with no UDF1 the method returns
            // null without any check, so CheckTaskData then runs without a device-type filter.
            if (!String.IsNullOrEmpty(deviceInteractiveRequest?.Options?.DetailUdf?.UDF1))
            {
                equipment = GetAGVEquipmentManagement(deviceInteractiveRequest.Options?.DetailUdf?.UDF1);
                CheckEquipmentManagement(equipment);
            }
            return equipment;
        }
        /// <summary>
        /// 校验是否存在未完成的任务
        /// </summary>
        public void CheckTaskData(List<string> orderIds, string deviceType)
        {
            // With no keys there is nothing to query, so the method returns without touching the
            // repository.
            if (orderIds == null || !orderIds.Any())
            {
                return;
            }
            // Only cancelled and succeeded tasks count as finished; a task in any other status
            // blocks the key.
            var invaildStatus = new int[] { ExecuteStatus.Cancelled.Ordinal(), ExecuteStatus.Succeed.Ordinal() };
            var expression = new DefaultLambdaExpression<device_interactive_task>(n => orderIds.Contains(n.DIT_UDF5) && !invaildStatus.Contains(n.EXECUTE_STATUS));
            if (!String.IsNullOrEmpty(deviceType))
            {
                // When a device type is given, only tasks whose DEVICE_TYPE equals it are counted.
                expression.Append("DEVICE_TYPE", deviceType);
            }
            // Distinct keys of open tasks are collected, e.g. keys A01 and A02 with one running
            // task on A02 throw an error that names only A02.
            var deviceInteractiveTasks = _repo.GetQueryableByQuery<device_interactive_task>(expression.GetExpression(), false).Select(n => n.DIT_UDF5).Distinct().ToList();
            
            if (deviceInteractiveTasks.Any())
            {
                throw new BusinessException($"当前订单{deviceType}托盘存在未成的WCS任务：{String.Join("、", deviceInteractiveTasks)}");
            }
        }

        /// <summary>
        /// 货物检检明细
        /// [是否免检:0:免检数量-不免检数量，1:待检数量-已检数量]
        /// </summary>
        /// <param name="details"></param>
        /// <param name="isSkipQc"></param>
        private void CheckQcDetails(List<qc_detail> details, bool isSkipQc)
        {
            // An empty list is rejected before any sums are taken.
            if (!details.Any())
            {
                throw new BusinessException("未获取到货品待检信息");
            }
            if (isSkipQc)
            {
                // The nullable sums skip null rows and yield 0 when every value is null; e.g. 10
                // allowed against 10 already skipped leaves nothing, so it throws.
                decimal? skipQc = details.Sum(a => a.QC_SKIP_QTY);
                decimal? sikpQcD = details.Sum(a => a.QCD_SKIP_QTY);
                if (skipQc <= sikpQcD)
                {
                    throw new BusinessException("货品无可免检数量");
                }
            }
            else
            {
                // The same rule applies to inspection: the total to inspect must be greater than
                // the total already inspected, or it throws.
                decimal? qc = details.Sum(a => a.QC_QTY);
                decimal? qcD = details.Sum(b => b.QCD_QTY);
                if (qc <= qcD)
                {
                    throw new BusinessException("货品无待检数量");
                }
            }

        }
        /// <summary>
        /// 检货明细排序
        /// </summary>
        /// <param name="details"></param>
        private List<qc_detail> QcDetailSort(List<qc_detail> details, List<string> lpnIds)
        {
            List<qc_detail> qcDetails = new List<qc_detail>();
            // Rows whose LPN_ID is in lpnIds come first, and each part keeps its original order,
            // e.g. pallets P1,P2,P3 with lpnIds [P3] give P3,P1,P2.
            if (lpnIds != null && lpnIds.Any())
            {
                qcDetails.AddRange(details.Where(n => lpnIds.Contains(n.LPN_ID)).ToList());
                qcDetails.AddRange(details.Where(n => !lpnIds.Contains(n.LPN_ID)).ToList());

            }
            else
            {
                // Without an LPN list, the same list instance is returned, not a copy.
                qcDetails = details;
            }
            return qcDetails;


        }
    }
}
