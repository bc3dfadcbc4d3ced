/*
 * Creates AGV move tasks for the current warehouse and holds the putaway checks around them. Each
 * public entry point first takes a named lock for the warehouse. It then rejects the request when
 * a matching task detail for the same UDF2 equipment code is still open. Otherwise it builds a
 * Move header through BuildDeviceTask, copies the UDF settings onto one detail and stores it
 * through DeviceTaskAppService before calling SendEventLog. FullUdf5 flags a pallet heavier than a
 * configured limit before the putaway-back task is stored, while SendPutawayWcsTask hands putaway
 * lines to the WCS device-task handler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Transaction;
using Quantum.FrameWorkCore.UnitOfWork;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.PageResult;
using SCM.WMS7.Model.Helpers;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using System.Transactions;
using Quantum.Framework.WorkContext;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.Contract.EventMessage;
using Quantum.Applications;
using static SCM.WMS7.Service.Common.FunctionStatusProxyService.QuantumLockManagerProxy;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Page;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models.Extension;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService
    {
        /// <summary>
        /// Creates a single-quantity move of the pallet from loc to toLoc and returns the new task
        /// id. It also overwrites UDF5 on the settings object the caller passed in.
        /// </summary>
        public string CreatePutawayBackDeviceTask(string loc, string toLoc, string lpnId, UDFSettingDTO udfSetting)
        {
            var counts = 1;
            var taskId = string.Empty;

            // The lock is keyed by pallet, and the using declaration holds it until the method
            // returns, so it covers both the duplicate check and the insert.
            using var quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PutawayBackWarehouse", lpnId, 60,FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManagerProxy.SetWhId(_whModel.WH_GID);
            quantumLockManagerProxy.Lock();

            // Cancelled and Succeed are the finished states, so a detail in any other state counts
            // as an open task.
            var noVaildStatus = new List<int>
            {
                ExecuteStatus.Cancelled.Ordinal(),
                ExecuteStatus.Succeed.Ordinal()
            };
            // A detail blocks the request only when loc, pallet and UDF2 all match. A task for the
            // same pallet from another location, or for another equipment code, does not block it.
            if (_repo.GetQueryableByQuery<device_interactive_task_detail>(a => (a.LOC == loc && a.LPN_ID == lpnId) && (!noVaildStatus.Contains(a.EXECUTE_STATUS) && a.DITD_UDF2 == udfSetting.UDF2)).Any())
            {
                throw new BusinessException($"当前托盘已存在{udfSetting.UDF2}任务！");
            }
            
            // This must run before Extend, so that the computed UDF5 is copied onto the detail.
            FullUdf5(udfSetting,lpnId);
            var deviceTaskDTO = BuildDeviceTask(udfSetting.UDF2);
            var deviceTaskDetailDTO = new DeviceTaskDetailDTO
            {
                LOC = loc,
                TO_LOC = toLoc,
                LPN_ID = lpnId,
                TASK_QTY = counts
            };
            // The DITD_ prefix matches the detail column DITD_UDF2 that the duplicate check reads.
            deviceTaskDetailDTO.Extend(udfSetting, "DITD_");
            
            taskId = _unity.Resolve<DeviceTaskAppService>().CreateUdfDeviceTask(deviceTaskDTO, new List<DeviceTaskDetailDTO> { deviceTaskDetailDTO }, true);
            SendEventLog();
            
            return taskId;
        }
        /// <summary>
        /// 发送上架物料调度任务
        /// </summary>
        private string SendPutawayWcsTask(receipt receipt, List<putaway_task_detail> tasks, UDFSettingDTO udfSetting)
        {
            // The handler is resolved by the Wcs module name. If the AGV equipment for UDF2 is
            // missing, CheckEquipmentManagement throws before anything is sent.
            var deviceTask = WorkContextExtensions.Resolve<DeviceInteractiveTaskBase>(_unity, Module.Wcs.ToString());
            var equipmentManagement = GetAGVEquipmentManagement(udfSetting.UDF2);
            CheckEquipmentManagement(equipmentManagement);
            deviceTask.SetDeviceInfo(string.Empty, equipmentManagement);
            // The task is registered under "Putaway" before SendTask uses the same name. The task
            // id is read back from the handler after sending.
            deviceTask.RegisterTaskInfo("Putaway", new DeviceInteractiveTaskOptions()
            {
                DetailUdf = udfSetting,
                IsMatchTaskId = true
            });
            deviceTask.SendTask("Putaway", receipt, tasks);
            return deviceTask.DeviceInteractiveTaskId;
        }

        private void FullUdf5(UDFSettingDTO udfSetting,string lpnId)
        {
            udfSetting.UDF5 = "0";
            // Sums the pallet's positive inventory per owner and SKU. For example, rows (A, X, 3)
            // and (A, X, 2) give {(A, X): 5}. ToList makes the grouping run in memory.
            var skuQty=_repo.GetQueryableByQuery<vinv_lot_loc_lpn_case>(n=>n.LPN_ID==lpnId&&n.INV_QTY>0).ToList().GroupBy(n=>new
            {
                OWNER_ID=n.OWNER_ID,
                SKU_ID=n.SKU_ID
            }).ToDictionary(n=>n.Key, n=>n.Sum(a=>a.INV_QTY));
            // A pallet with no stock keeps UDF5 at "0".
            if (skuQty == null || skuQty.Count == 0)
            {
                return;
            }

            var searchParameters = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters();
            // Both conditions of one owner/SKU pair share the OrGroup value i, and each pair gets
            // a new value, so every pair's SKU row can be fetched in one query.
            var i = 0;
            foreach (var item in skuQty)
            {
                searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "OWNER_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = item.Key.OWNER_ID, OrGroup = i.ToString() });
                searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "SKU_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = item.Key.SKU_ID, OrGroup = i.ToString() });
                i++;
            }
            var sku=_unitofWork.DataContext.skus.AsNoTracking().Where(searchParameters.QueryModel).ToList();
            // A SKU that has no master row or no gross weight adds nothing. For example, 5 units
            // at 2.5 plus 4 units with no weight give 12.5.
            decimal? gross = 0;
            foreach (var dic in skuQty)
            {
                var s = sku.FirstOrDefault(n => n.OWNER_ID == dic.Key.OWNER_ID && n.SKU_ID == dic.Key.SKU_ID);
                if (s != null && s.GROSS_WGT.GetValueOrDefault() != 0)
                {
                    gross+= dic.Value * s.GROSS_WGT;
                }
            }

            // A weight equal to the limit still gives "0". With a limit of 12.5, a gross of 12.5
            // gives "0" and 12.6 gives "1".
            udfSetting.UDF5 = gross <= BuildLpnWeigth() ? "0" : "1";
        }
        private decimal BuildLpnWeigth()
        {
            // Reads the pallet weight limit as a decimal from the cached system setting stored
            // under this key.
            var a = CacheSysSetting.GetSettingDeciamlValue(_unity, "SYS-Zaldafen-10005");
            return a;
        }
        /// <summary>
        /// 空托呼叫任务
        /// </summary>
        public string EmptyLpnCall(string loc,UDFSettingDTO udfSetting)
        {
            var counts = 1;
            var taskId = string.Empty;

            // The lock is keyed by the target location, because an empty-pallet call carries no
            // pallet id.
            using var quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("EmptyLpnCall", loc, 60,FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManagerProxy.SetWhId(_whModel.WH_GID);
            quantumLockManagerProxy.Lock();
            var noVaildStatus = new List<int>
            {
                ExecuteStatus.Cancelled.Ordinal(),
                ExecuteStatus.Succeed.Ordinal()
            };
            // Open tasks are matched on destination only, so any open UDF2 task that delivers to
            // loc blocks a second call.
            if (_repo.GetQueryableByQuery<device_interactive_task_detail>(a =>a.TO_LOC == loc && (!noVaildStatus.Contains(a.EXECUTE_STATUS) && a.DITD_UDF2 == udfSetting.UDF2)).Any())
            {
                throw new BusinessException("当前起始位置已存在空托呼叫任务！");
            }

            var deviceTaskDTO = BuildDeviceTask(udfSetting.UDF2);

            // The detail has only a destination and no pallet.
            var deviceTaskDetailDTO = new DeviceTaskDetailDTO
            {
                LOC = "",
                TO_LOC = loc,
                TASK_QTY = counts
            };
            deviceTaskDetailDTO.Extend(udfSetting, "DITD_");

            taskId = _unity.Resolve<DeviceTaskAppService>().CreateUdfDeviceTask(deviceTaskDTO, new List<DeviceTaskDetailDTO> { deviceTaskDetailDTO }, true);
            SendEventLog();
            
            return taskId;
        }
        
        /// <summary>
        /// Creates a move from loc for a pallet received earlier and returns the task id. No
        /// destination is set on the detail.
        /// </summary>
        public string RecevingSendSku(string loc, string lpnId, UDFSettingDTO udfSetting)
        {
            var counts = 1;
            var taskId = string.Empty;

            using var quantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("RecevingSendSku", lpnId, 60,FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            quantumLockManagerProxy.SetWhId(_whModel.WH_GID);
            quantumLockManagerProxy.Lock();

            var noVaildStatus = new List<int>
            {
                ExecuteStatus.Cancelled.Ordinal(),
                ExecuteStatus.Succeed.Ordinal()
            };
            if (_repo.GetQueryableByQuery<device_interactive_task_detail>(a => (a.LOC == loc && a.LPN_ID == lpnId) && (!noVaildStatus.Contains(a.EXECUTE_STATUS) && a.DITD_UDF2 == udfSetting.UDF2)).Any())
            {
                throw new BusinessException("当前起始位置已存在空托呼叫任务！");
            }
            // One receipt history row for the pallet is enough. Receipt status and quantities are
            // not checked.
            if (!_repo.GetQueryableByQuery<receipt_detail_history>(n => (n.LPN_ID == lpnId)).Any())
            {
                throw new BusinessException("该托盘没有收货任务！");
            }
            var deviceTaskDTO = BuildDeviceTask(udfSetting.UDF2);

            var deviceTaskDetailDTO = new DeviceTaskDetailDTO
            {
                LOC = loc,
                LPN_ID = lpnId,
                TASK_QTY = counts
            };
            deviceTaskDetailDTO.Extend(udfSetting, "DITD_");

            taskId = _unity.Resolve<DeviceTaskAppService>().CreateUdfDeviceTask(deviceTaskDTO, new List<DeviceTaskDetailDTO> { deviceTaskDetailDTO }, true);
            SendEventLog();
            
            return taskId;
        }
        /// <summary>
        /// Throws when no AGV equipment exists for the code. The header always uses priority 0 and
        /// task type Move, and DEVICE_TYPE comes from the equipment record's code.
        /// </summary>
        private DeviceTaskDTO BuildDeviceTask(string equipmentCode)
        {
            var equipmentManagement = GetAGVEquipmentManagement(equipmentCode);
            CheckEquipmentManagement(equipmentManagement);

            return new DeviceTaskDTO
            {
                DEVICE_TYPE = equipmentManagement.EQUIPMENT_CODE,
                PRIORITY = 0,
                TASK_TYPE = "Move",
            };
        }

        private void CheckEquipmentManagement(equipment_management equipmentManagement)
        {
            if (equipmentManagement == null)
            {
                throw new BusinessException("无AGV类型的设备");
            }
        }

        /// <summary>
        /// 检查上架完成
        /// </summary>
        private void CheckPutawayCompleted(List<putaway_detail> putawayDetails, string receiptId)
        {
            // Throws when no detail has more received than put away and the current user has no
            // task lines left for these details, meaning there is nothing more to put away. An
            // empty list goes on into GetPutawayTask, where First fails.
            if (!putawayDetails.Any(n => n.RECEIVED_QTY > n.PUTAWAY_QTY) && !GetPutawayTask(putawayDetails).Any())
            {
                throw new BusinessException(
                    string.Format("CustomsDeclaration_000267".R(), "RECEIPT_ID".R(), receiptId, "SKU_ID".R(), skuId)
                        .R());
            }
        }

        /// <summary>
        /// 检查上架明细数据
        /// </summary>
        private void CheckPutawayDetail(List<putaway_detail> putawayDetails, string receiptId)
        {
            if (!putawayDetails.Any())
            {
                throw new BusinessException(
                    string.Format("CustomsDeclaration_000266".R(), "RECEIPT_ID".R(), receiptId, "SKU_ID".R(), skuId)
                        .R());
            }
        }
        /// <summary>
        /// 上架任务查询
        /// </summary>
        private IQueryable<putaway_task_detail> GetPutawayTask(List<putaway_detail> putawayDetails)
        {
            // All details are taken to belong to one receipt, whose id is read from the first
            // item. The query is limited to task lines assigned to the logged-in user, and it
            // stays deferred until the caller enumerates it.
            var lineIds = putawayDetails.Select(n => n.LINE_ID).ToArray();
            var receiptId = putawayDetails.First().RECEIPT_ID;
            
            return _repo.GetQueryableByQuery<putaway_task_detail>(n =>
                    n.RECEIPT_ID == receiptId && lineIds.Contains(n.PT_LINE_ID) && n.ASSIGN_BY == LoginUser.UserID)
                .AsNoTracking();
        }
        
    }
}
