/*
 * Turns warehouse requests into device interactive tasks and drives them through launch, save,
 * execute, cancel, delete, reopen, UDF update and stockup-based shipping. Most public entry points
 * first take a named lock scoped to the current warehouse, then resolve their collaborators from
 * the unity container. They block commits with ProhibitCommit while inner services work, then lift
 * the block with ResetCommit and commit once. After a successful commit, most of them queue an
 * event-log message on a background context. Batch methods handle ids one at a time, commit or
 * Reset per id, and report the outcome of each id as a SyncResult. The optional pre-processor,
 * generate process and addition processor injected through setters change how the execute methods
 * run.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.Contract.RoleManage.Tools.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.AbstractModels.TaskInfo;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Bound;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.AdditionProcessor.LpnProcessor;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.GenerateTaskDetailDataProcess;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Export;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebWorkEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SCM.WMS7.Service.IService.OrderManage;
using SCM.WMS7.Service.OrderManage;
using SCM.WMS7.Model.AbsctractModels;
using SCM.WMS7.Model.SnapshotColumns;
using SCM.WMS7.DTO.Mobile.LocationManage;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.BatchProcessor;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Common;
using SCM.Contract.WMS7.IService.LocationManage;
using SCM.WMS7.DTO.Input.LocationManage;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Service.Common.LocationManage;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Application service shared by the device-task endpoints; it keeps no per-task state of its
    /// own apart from the injected processors and the related-data cache resolved in the
    /// constructor.
    /// </summary>
    public class DeviceTaskAppService : IAppService
    {
        /// <summary>
        /// Container from which every collaborator is resolved per call; it also supplies the
        /// warehouse id used for every lock and for the background message context.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Exposed only through the UnitOfWork property; no method shown here uses it directly.
        /// </summary>
        private UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        /// <summary>
        /// Injected wrap used directly by LaunchCarryDeviceTask (through the property),
        /// SendDeviceTaskResult and UpdateDeviceTaskUdf; most other methods resolve a local wrap
        /// from unity instead.
        /// </summary>
        private Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap;
        /// <summary>
        /// Related-data cache resolved once at construction; GetTaskDataProcessor and
        /// CancelDeviceTasks register task ids on it before a task data processor is resolved.
        /// </summary>
        private ITaskRelatedData relatedData;
        /// <summary>
        /// Optional step run by the execute methods after the task is initialised and before it is
        /// completed; when null it is skipped.
        /// </summary>
        private Processor.ICommandProcessor preProcess;
        /// <summary>
        /// Optional step run with the task data processor after ResponseComplete and before the
        /// final commit.
        /// </summary>
        private IAdditionProcessor<ITaskDataProcessor> additionProcessor;
        /// <summary>
        /// When set, ExecuteDeviceTask(string, options) takes per-detail quantities from it and
        /// calls Execute instead of Complete.
        /// </summary>
        private IGenerateTaskDetailDataProcess generateProcess;


        /// <summary>
        /// Must be called before ExecuteDeviceTask to take effect; the value stays on the instance
        /// for later calls until it is replaced.
        /// </summary>
        public void SetGenerateProcess(IGenerateTaskDetailDataProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }
        /// <summary>
        /// Stores the container and both unit-of-work objects and resolves the shared related-data
        /// cache.
        /// </summary>
        public DeviceTaskAppService(
            IWmsWorkContext unity,
            UnitOfWork<Model.Models.scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            // Resolved here rather than per call, so every use of the field on this instance goes
            // through the same cache object.
            relatedData = unity.Resolve<ITaskRelatedData>();
        }

        /// <summary>
        /// Must be set before an execute call to take part; a null value disables the pre-process
        /// step.
        /// </summary>
        public void SetPreProcess(Processor.ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }

        /// <summary>
        /// A null value disables the addition step in all three execute methods.
        /// </summary>
        public void SetAdditionProcessor(IAdditionProcessor<ITaskDataProcessor> additionProcessor)
        {
            this.additionProcessor = additionProcessor;
        }

        public UnitOfWork<Model.Models.scmwmsContext> UnitOfWork { get { return this.unitOfWork; } }

        /// <summary>
        /// LaunchCarryDeviceTask commits through this property, so it uses the injected wrap rather
        /// than one resolved from unity.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get { return this.unitOfWorkWrap; } }

        /// <summary>
        /// Launches putaway device tasks under a warehouse-wide "PutawayDetailTaskDeviceTask" lock;
        /// any Operation the caller set is replaced.
        /// </summary>
        public void LaunchPutawayDetailTaskDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            // The operation is forced to the Putaway name, so the downstream task service always
            // sees a putaway operation from this entry point.
            deviceInteractiveTaskRequest.Operation = PutawayOperationDesc.Putaway.ToString();
            // Requested with the NoWait condition; the using block keeps the lock until launch,
            // commit and message dispatch have finished.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PutawayDetailTaskDeviceTask", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // Warehouse id is set before Lock(), so the lock applies to the current warehouse
                // only.
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                LaunchDeviceTask(Module.Putaway, deviceInteractiveTaskRequest);
            }
        }
        /// <summary>
        /// Same pattern as putaway, with the operation forced to Create and the generic lock
        /// overload typed by ReplenishmentOperationDesc.
        /// </summary>
        public void LaunchReplenishmentDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            deviceInteractiveTaskRequest.Operation = ReplenishmentOperationDesc.Create.ToString();
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ReplenishmentOperationDesc>("ReplenishmentTaskDeviceTask", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                LaunchDeviceTask(Module.Replenishment, deviceInteractiveTaskRequest);
            }
        }
        /// <summary>
        /// Inventory-move allocation launch; the operation is forced to Allocate and the lock scope
        /// is "InvMoveAllocateTaskDeviceTask".
        /// </summary>
        public void LaunchInvMoveAllocateDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            deviceInteractiveTaskRequest.Operation = InvMoveOperationDesc.Allocate.ToString();
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("InvMoveAllocateTaskDeviceTask", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                LaunchDeviceTask(Module.InvMove, deviceInteractiveTaskRequest);
            }
        }

        /// <summary>
        /// Stockup launch under the "StockupTaskDeviceTask" scope, which the pick launch also uses,
        /// so a stockup and a pick launch exclude each other within a warehouse.
        /// </summary>
        public void LaunchShippingOrderStockupDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            deviceInteractiveTaskRequest.Operation = StockupOperation.Stockup.ToString();
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("StockupTaskDeviceTask", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                LaunchDeviceTask(Module.Stockup, deviceInteractiveTaskRequest);
            }
        }

        /// <summary>
        /// Allocation for shipping orders runs under its own "AllocateDetailTaskDeviceTask" scope
        /// but still launches through Module.Stockup with the Allocate operation.
        /// </summary>
        public void LaunchShippingOrderAllocateDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            deviceInteractiveTaskRequest.Operation = StockupOperation.Allocate.ToString();
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AllocateDetailTaskDeviceTask", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                LaunchDeviceTask(Module.Stockup, deviceInteractiveTaskRequest);
            }
        }

        /// <summary>
        /// Pick launch shares the stockup lock scope and module; only the Operation value differs
        /// from LaunchShippingOrderStockupDeviceTask.
        /// </summary>
        public void LaunchShippingOrderPickDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            deviceInteractiveTaskRequest.Operation = StockupOperation.Pick.ToString();
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("StockupTaskDeviceTask", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                LaunchDeviceTask(Module.Stockup, deviceInteractiveTaskRequest);
            }
        }

        /// <summary>
        /// Inventory-count launch; unlike the other launchers the caller must supply Operation, and
        /// it picks which lock scope is used.
        /// </summary>
        public void LaunchInvCountReleasedDetailDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            if (String.IsNullOrEmpty(deviceInteractiveTaskRequest.Operation))
            {
                // Null or empty Operation is rejected before any lock is taken.
                throw new ArgumentNullException("deviceInteractiveTaskRequest.Operation");
            }
            // Only the exact value "CReleased" selects the first-count scope; any other non-empty
            // value, for example "Released", selects the recount scope.
            string lockscope = deviceInteractiveTaskRequest.Operation == "CReleased" ? "InvCountFstDetailTaskDeviceTask" : "InvCountRecDetailTaskDeviceTask";
            // A using declaration, so the lock is released when the method returns or throws.
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<InvCountOperationDesc>(
                    lockscope, null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            lockManager.Lock();
            LaunchDeviceTask(Module.InvCount, deviceInteractiveTaskRequest);
        }
        /// <summary>
        /// Builds carry tasks for one task id under a "GenerateCarryTask" lock keyed by that id, so
        /// different tasks can run in parallel but the same id cannot.
        /// </summary>
        public void LaunchCarryDeviceTask(string taskId, string operate)
        {
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>(
                    "GenerateCarryTask", taskId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            lockManager.Lock();
            var taskService = unity.Resolve<CarryDeviceInteractiveTask>();
            // Init must precede Execute; the carry service is prepared with the task id and
            // operate value before it runs.
            taskService.Init(taskId, operate);
            taskService.Execute();
            // Commits through the injected wrap; unlike the other launchers, no event-log message
            // is sent afterwards.
            UnitOfWorkWrap.Commit();
        }
        /// <summary>
        /// Saves a caller-built task with its details through the device task service and writes
        /// the new task id back into taskData.
        /// </summary>
        public void SaveDeviceTask(DeviceInterActiveTaskQueryDTO taskData)
        {
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>(
                    "DeviceTaskAdd", null, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            lockManager.Lock();

            var taskService = unity.Resolve<DeviceTaskService>();
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            // MODULE must equal one of the Module enum names exactly, because the loop compares
            // ToString() values with case-sensitive string equality.
            var moduleNames = typeof(Module).GetEnumValues();
            var isNotInException = true;
            foreach (var moduleName in moduleNames)
            {
                if (moduleName.ToString() == taskData.MODULE)
                {
                    isNotInException = false;
                    break;
                }
            }
            if (isNotInException)
            {
                // Thrown before any mapping or database work when MODULE matches no enum name.
                throw new BusinessException($"Module：{taskData.MODULE},信息不正确");
            }
            var items = AutoMapperTool.Map<DeviceInterActiveTaskQueryDTO, Model.Models.device_interactive_task>(taskData);
            // Null or whitespace ORDER_ID is stored as an empty string; the same rule is applied
            // to every detail below.
            items.ORDER_ID = String.IsNullOrWhiteSpace(items.ORDER_ID) ? "" : items.ORDER_ID;
            CommonMethod.AutoFillModelData(items, unity);
            // Details are mapped as a whole list, so their order follows taskData.Details.
            var taskDetails = AutoMapperTool.Map<List<DeviceInterActiveTaskDetailQueryDTO>, List<Model.Models.device_interactive_task_detail>>(taskData.Details);
            taskDetails.ForEach(s =>
            {
                s.ORDER_ID = String.IsNullOrWhiteSpace(s.ORDER_ID) ? "" : s.ORDER_ID;
            });
            // TASK_TYPE becomes the request Operation, and the mapped details are passed as
            // ITaskData; the parse ignores case, but the earlier check has already required an
            // exact match.
            taskService.LaunchDeviceTask((Module)Module.Parse(typeof(Module), taskData.MODULE, true), new DeviceInteractiveTaskRequestDTO() { Operation= taskData.TASK_TYPE }, taskDetails.Select(s => (ITaskData)s).ToList(), items, "SaveDeviceTask");
            // Commit happens before the message is queued, so a failed commit throws before any
            // message is sent.
            unitOfWorkWrap.Commit();
            SendMessage();
            // The id is only assigned after the commit, so the caller reads the new task id from
            // the DTO it passed in.
            taskData.DEVICE_INTERACTIVE_TASK_ID = taskService.DeviceInteractiveTaskId;

        }


        /// <summary>
        /// Shared tail of the launch methods: runs the device task service with an optional
        /// equipment filter, commits and queues the event log.
        /// </summary>
        private void LaunchDeviceTask(Module moudule, DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {

            var deviceTaskDataService = unity.Resolve<DeviceTaskService>();
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // The null-conditional operator covers a missing Options object; the filter is only
            // added for a non-empty EquipmentCode.
            if (!string.IsNullOrEmpty(deviceInteractiveTaskRequest.Options?.EquipmentCode))
            {
                // Narrows the equipment candidates to the single requested code, for example only
                // the equipment whose EQUIPMENT_CODE is "CV01" when that is the value in Options.
                deviceTaskDataService.SetEquipmentsFilter(s => s.EQUIPMENT_CODE == deviceInteractiveTaskRequest.Options.EquipmentCode);
            }
            deviceTaskDataService.LaunchDeviceTask(moudule, deviceInteractiveTaskRequest);
            // Commit runs before SendMessage, so the message is only queued once the launched
            // tasks are saved.
            unitOfWorkWrap.Commit();
            SendMessage();
        }



        /// <summary>
        /// Deletes several tasks independently; a failure on one id is recorded and the loop goes
        /// on with the next id.
        /// </summary>
        public List<SyncResult> DeleteDeviceTasks(List<string> deviceInteractiveTaskIds)
        {
            var result = new List<SyncResult>();
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var taskControlService = unity.Resolve<ITaskControlService>();
            // Task data for every id is prepared in one call before the loop, and each Init below
            // then works from that prepared set.
            taskControlService.PrepareOrderTaskData(deviceInteractiveTaskIds);

            foreach (var deviceInteractiveTaskId in deviceInteractiveTaskIds)
            {
                try
                {
                    // Init must come first because Delete, Task and Details all refer to the task
                    // selected here.
                    taskControlService.Init(deviceInteractiveTaskId);
                    taskControlService.Delete();
                    // The LPN addition is cancelled and linked carry tasks are deleted before the
                    // commit, so the main task and its dependents are saved in one commit per id.
                    CancelAdditionProcessor(taskControlService.Task, taskControlService.Details);
                    DeleteCarryTask(taskControlService.Task);
                    unitOfWorkWrap.Commit();
                    result.Add(new SyncResult()
                    {
                        IS_OK = SCM.WMS7.DTO.Enum.Symbol.Y.ToString(),
                        DATA_ID = deviceInteractiveTaskId
                    });
                }
                catch (Exception ex)
                {
                    // Reset discards the pending changes of the failed id so they are not
                    // committed together with the next id.
                    unitOfWorkWrap.Reset();
                    // Only BusinessException carries a message code; for other exceptions
                    // ERROR_MSG_CODE is left null.
                    BusinessException busExc = ex as BusinessException;
                    result.Add(new SyncResult()
                    {
                        IS_OK = SCM.WMS7.DTO.Enum.Symbol.N.ToString(),
                        DATA_ID = deviceInteractiveTaskId,
                        ERROR_MSG = ex.Message,
                        ERROR_MSG_CODE = busExc?.MesssageCode
                    });
                }

            }
            return result;
        }

        /// <summary>
        /// Cancels one task under a per-task "DeviceTaskCancel" lock; isCancelTaskData chooses who
        /// cancels the related order data.
        /// </summary>
        public void CancelDeviceTask(string deviceInteractiveTaskId, bool isCancelTaskData = false)
        {
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>(
                    "DeviceTaskCancel", deviceInteractiveTaskId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            lockManager.Lock();

            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var taskControlService = unity.Resolve<ITaskControlService>();
            // Resolved but not used by the steps below.
            var whConfigs = unity.Resolve<WHConfigQueryDTO>();

            // Blocks commits from the inner services, so all changes are saved together by
            // AppServiceCommon.Commit at the end.
            unitOfWorkWrap.ProhibitCommit();
            taskControlService.Init(deviceInteractiveTaskId);
            // When isCancelTaskData is false, the task control service cancels the task data
            // itself; when true, the type-specific processor does it further down, so the data is
            // cancelled through one path only.
            if (!isCancelTaskData)
            {
                taskControlService.CancelTaskData();
            }
            // 更改任务状态
            taskControlService.Cancel();

            ITaskDataProcessor relatedDataProcessor = null;
            if (isCancelTaskData)
            {
                // Only the true branch reads the order task data, and it passes them to the
                // processor resolved by the task type key.
                var taskData = taskControlService.GetOrderTaskDatas();
                relatedDataProcessor = CancelTaskData(taskControlService.Task, taskControlService.TaskTypeKey, taskData);
            }
            // Linked carry tasks and the LPN addition are cancelled before the cancel response is
            // recorded, all within the same pending commit.
            CancelCarryTask(taskControlService.Task);
            CancelAdditionProcessor(taskControlService.Task, taskControlService.Details);
            taskControlService.ResponseCancel();
            // The callback queues the event-log message in a new warehouse context, the same
            // action that SendMessage performs.
            AppServiceCommon.Commit(this, () =>
            {
                TaskContextExtensions.RunAsync(new TaskContextWithWh(this.unity), (taskUnity) =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null);
                });
            });

            // No processor means either the false branch was taken or none applies to the task, so
            // there is nothing to run after the commit.
            if (relatedDataProcessor == null)
            {
                return;
            }
            // Runs after the commit, so the processor's follow-up work sees the cancelled state.
            relatedDataProcessor.AfterExecute(false);
        }


        /// <summary>
        /// Reopens several tasks one by one with per-id commit and Reset on failure; it prepares
        /// plain task data, not order task data.
        /// </summary>
        public List<SyncResult> ReopenDeviceTasks(List<string> deviceInteractiveTaskIds)
        {
            var result = new List<SyncResult>();
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var taskControlService = unity.Resolve<ITaskControlService>();
            // Prepared once for the whole list before each Init in the loop.
            taskControlService.PrepareTaskData(deviceInteractiveTaskIds);
            foreach (var deviceInteractiveTaskId in deviceInteractiveTaskIds)
            {
                try
                {
                    taskControlService.Init(deviceInteractiveTaskId);
                    taskControlService.Reopen();
                    unitOfWorkWrap.Commit();
                    result.Add(new SyncResult()
                    {
                        IS_OK = Symbol.Y.ToString(),
                        DATA_ID = deviceInteractiveTaskId
                    });
                }
                catch (Exception ex)
                {
                    // Undoes the failed id's pending changes; the ids handled earlier stay
                    // committed.
                    unitOfWorkWrap.Reset();
                    BusinessException busExc = ex as BusinessException;
                    result.Add(new SyncResult()
                    {
                        IS_OK = Symbol.N.ToString(),
                        DATA_ID = deviceInteractiveTaskId,
                        ERROR_MSG = ex.Message,
                        ERROR_MSG_CODE = busExc?.MesssageCode
                    });
                }

            }
            return result;
        }


        /// <summary>
        /// Runs ExecuteDeviceTask for each id without options; each call takes its own lock and
        /// commits on its own.
        /// </summary>
        public List<SyncResult> ExecuteDeviceTasks(List<string> deviceInteractiveTaskIds)
        {
            var result = new List<SyncResult>();
            var taskControlService = unity.Resolve<ITaskControlService>();

            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            // Order task data for all ids is prepared once, ahead of the per-id calls.
            taskControlService.PrepareOrderTaskData(deviceInteractiveTaskIds);

            foreach (var deviceInteractiveTaskId in deviceInteractiveTaskIds)
            {
                try
                {
                    this.ExecuteDeviceTask(deviceInteractiveTaskId);
                    result.Add(new SyncResult()
                    {
                        IS_OK = Symbol.Y.ToString(),
                        DATA_ID = deviceInteractiveTaskId
                    });
                }
                catch (Exception ex)
                {
                    // Clears whatever the failed ExecuteDeviceTask left pending before the next id
                    // is tried.
                    unitOfWorkWrap.Reset();
                    BusinessException busExc = ex as BusinessException;
                    result.Add(new SyncResult()
                    {
                        IS_OK = Symbol.N.ToString(),
                        DATA_ID = deviceInteractiveTaskId,
                        ERROR_MSG = ex.Message,
                        ERROR_MSG_CODE = busExc?.MesssageCode
                    });
                }

            }
            return result;
        }

        /// <summary>
        /// Confirms one task under a per-task "DeviceTaskConfirm" lock, completes it and runs its
        /// task data processor and addition processor, then commits once.
        /// </summary>
        public void ExecuteDeviceTask(string deviceInteractiveTaskId, TaskControlOptions options = null)
        {
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>(
                    "DeviceTaskConfirm", deviceInteractiveTaskId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            lockManager.Lock();

            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var taskControlService = unity.Resolve<ITaskControlService>();
            // Inner services cannot commit from here on; ResetCommit lifts this just before the
            // single Commit.
            unitOfWorkWrap.ProhibitCommit();
            taskControlService.Init(deviceInteractiveTaskId);

            // Pre-processing runs before the task is completed or executed.
            preProcess?.Exceute();
            Dictionary<device_interactive_task_detail, decimal> processData = null;
            // Options are applied before Execute or Complete so that either call can read them.
            taskControlService.SetOptions(options);
            // With a generate process the task is executed using per-detail quantities, for
            // example {detailA: 5, detailB: 2}; without one the whole task is completed.
            if (generateProcess != null)
            {
                processData = generateProcess?.GetProcessData();
                taskControlService.Execute(processData);
            }
            else
            {
                taskControlService.Complete();
            }

            // The dictionary keys restrict the order task data to the processed details; on the
            // Complete path processData is null and a null list is passed.
            ITaskData[] taskData = taskControlService.GetOrderTaskDatas(processData?.Keys.ToList());
            // The task's own TaskDataProcessor is passed as the fallback, which
            // GetTaskDataProcessor returns unchanged only for PLC-mode tasks.
            ITaskDataProcessor tdp = this.Execute(taskControlService.Task, taskControlService.TaskTypeKey, taskData, taskControlService.Details, null, taskControlService.TaskDataProcessor, processData);

            // The completion response is recorded before the addition processor runs; here the
            // addition processor can receive a null processor.
            taskControlService.ResponseComplete();
            additionProcessor?.Exceute(tdp);
            // Lifts the commit block set above, then saves every change of this call in one
            // commit.
            unitOfWorkWrap.ResetCommit();
            unitOfWorkWrap.Commit();

            // The event log is queued and AfterExecute runs only after the commit has succeeded.
            this.SendMessage();
            if (tdp == null)
            {
                return;
            }
            tdp.AfterExecute(false);
        }
        /// <summary>
        /// Confirms a pick with one caller-supplied detail; ExecDetail drives Complete and is
        /// handed on to a GrayBoxLpnMoveProcessor if one is resolved.
        /// </summary>
        public void ExecutePickTask(string deviceInteractiveTaskId, DeviceTaskDetailDTO ExecDetail)
        {
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>(
                    "DeviceTaskConfirm", deviceInteractiveTaskId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            lockManager.Lock();
            
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var taskControlService = unity.Resolve<ITaskControlService>();
            unitOfWorkWrap.ProhibitCommit();
            taskControlService.Init(deviceInteractiveTaskId);

            preProcess?.Exceute();
            // Completion is limited to the supplied detail instead of the whole task.
            taskControlService.Complete(ExecDetail);
            ITaskData[] taskData = taskControlService.GetOrderTaskDatas();
            // No fallback processor is passed, so a PLC-mode task yields a null processor here.
            ITaskDataProcessor tdp = this.Execute(taskControlService.Task, taskControlService.TaskTypeKey, taskData, taskControlService.Details, ExecDetail);

            taskControlService.ResponseComplete();
            // Unlike the other execute overloads, the addition processor only runs when a task
            // data processor was found.
            if (tdp != null)
            {
                additionProcessor?.Exceute(tdp);
            }
            unitOfWorkWrap.ResetCommit();
            unitOfWorkWrap.Commit();

            this.SendMessage();
            if (tdp == null)
            {
                return;
            }
            tdp.AfterExecute(false);
        }


        /// <summary>
        /// Confirms a task with caller-provided task data rather than data loaded from the order.
        /// </summary>
        public void ExecuteDeviceTask(string deviceInteractiveTaskId, ITaskData[] taskDatas)
        {
            // Null or empty input returns before the lock is taken, so nothing is locked,
            // completed or committed.
            if (taskDatas == null || taskDatas.Length == 0)
            {
                return;
            }
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>(
                    "DeviceTaskConfirm", deviceInteractiveTaskId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            lockManager.Lock();

            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var taskControlService = unity.Resolve<ITaskControlService>();
            unitOfWorkWrap.ProhibitCommit();
            taskControlService.Init(deviceInteractiveTaskId);

            preProcess?.Exceute();
            // The same array is used both to complete the task and as input for the task data
            // processor.
            taskControlService.Complete(taskDatas);
            ITaskDataProcessor tdp = this.Execute(taskControlService.Task, taskControlService.TaskTypeKey, taskDatas, taskControlService.Details);
            taskControlService.ResponseComplete();
            additionProcessor?.Exceute(tdp);
            unitOfWorkWrap.ResetCommit();
            unitOfWorkWrap.Commit();

            this.SendMessage();
            if (tdp == null)
            {
                return;
            }
            tdp.AfterExecute(false);
        }


        /// <summary>
        /// Queues the event-log send on a new context that carries this instance's warehouse, so
        /// the caller does not wait for it.
        /// </summary>
        private void SendMessage()
        {
            // 通过异步形式发送消息
            TaskContextExtensions.RunAsync(new TaskContextWithWh(this.unity), taskUnity =>
            {
                // MessageTool is resolved from the background context, not from this instance's
                // container.
                var messageTool = taskUnity.Resolve<MessageTool>();
                messageTool.SendEventLog(taskUnity, null);
            });
        }


        /// <summary>
        /// Updates the task-console process state from options and flags; every failure is logged
        /// and rethrown as a BusinessException built from the original message.
        /// </summary>
        public void ModifyTaskControlProcess(DeviceInteractiveTaskOptions taskOptionsDto, bool IsSearchOpenStatus, bool IsCheckProcess, bool isReverseProcess, string SHippingPortLoc = null)
        {
            var taskService = unity.Resolve<ITaskControlService>();
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            try
            {
                // Data and flags are set before ProhibitCommit and ModifyTaskControlProcess, which
                // reads them.
                taskService.InitData(taskOptionsDto);
                taskService.SetIsCheckProcess(IsCheckProcess);
                taskService.SetIsSearchOpenStatus(IsSearchOpenStatus);
                taskService.SetIsReverseProcess(isReverseProcess);
                unitOfWorkWrap.ProhibitCommit();
                taskService.ModifyTaskControlProcess(SHippingPortLoc);
                unitOfWorkWrap.ResetCommit();
                unitOfWorkWrap.Commit();
            }
            catch (Exception ex)
            {
                // Pending changes are discarded before rethrowing, so a failed update saves
                // nothing.
                unitOfWorkWrap.Reset();
                LogExExt.LogError(ex);
                throw new BusinessException($@"任务控制台更新状态出现异常：{ex.Message}");
            }

        }

        /// <summary>
        /// Records a device result for several tasks; every id is locked before any task is
        /// processed, and each task is then committed separately.
        /// </summary>
        public void SendDeviceTaskResult(List<string> taskIDs, DeviceExcuteStatus status, string responseMessage, DeviceTaskUDFSettingDTO udfSetting)
        {
            // Created with the RetyThreeTimes condition, while each per-task Init below switches
            // to NoWait.
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>(
                    "SendDeviceTaskResult", null,
                    null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));

            foreach (var taskId in taskIDs)
            {
                // Re-initialised per task id, so one lock object holds a lock for every id in the
                // list until the method ends.
                lockManager.Init(taskId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                lockManager.Lock();
            }

            // Resolves the concrete TaskControlService rather than the interface used elsewhere.
            var taskControlService = unity.Resolve<TaskControlService>();
            // This local hides the field of the same name for the rest of the method.
            var relatedData = unity.Resolve<ITaskRelatedData>();


            foreach (var taskId in taskIDs)
            {
                // Commit is blocked again at the start of each iteration because the previous
                // iteration's ResetCommit lifted it.
                unitOfWorkWrap.ProhibitCommit();
                relatedData.Register(taskId);

                taskControlService.Init(taskId);
                // Order per task: UDF values, response text, device result, then execute response.
                taskControlService.UpdateUdf(udfSetting);
                taskControlService.AddResponse(responseMessage);
                taskControlService.SendDeviceTaskResult(taskId, status);
                taskControlService.ResponseExcute(status);

                unitOfWorkWrap.ResetCommit();
                // Each task commits and queues its message before the next one starts, so an
                // exception on a later id leaves the earlier ids saved.
                unitOfWorkWrap.Commit();

                SendMessage();
            }
        }

        #region internal

        /// <summary>
        /// Runs the LPN addition, picks the task data processor, gives it the per-detail quantities
        /// and executes it on the task data; returns null when no processor applies.
        /// </summary>
        private ITaskDataProcessor Execute(device_interactive_task task, string taskTypeKey, ITaskData[] taskData, List<device_interactive_task_detail> details, DeviceTaskDetailDTO ExecDetail = null, ITaskDataProcessor processor = null, Dictionary<device_interactive_task_detail, decimal> processData = null)
        {
            // The LPN completion runs even when no processor is found afterwards.
            ExecuteAdditionProcessor(task, details);
            processor = GetTaskDataProcessor(task, taskTypeKey, taskData, ExecDetail, processor);
            if (processor == null)
            {
                return processor;
            }
            // processData may be null; it is null on every path except the generate-process path
            // of ExecuteDeviceTask.
            processor.SetProcessData(processData);
            processor.Execute(taskData);

            return processor;
        }

        /// <summary>
        /// Completes the LPN step using only the first detail's LPN; with no details nothing
        /// happens.
        /// </summary>
        private void ExecuteAdditionProcessor(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            if (details.Count > 0)
            {
                unity.Resolve<IDeviceLpnProcessor>().Complete(task, details[0].GetLpnId());
            }
        }


        /// <summary>
        /// Cancels the LPN step using the first detail's LPN_ID field; an empty detail list is
        /// skipped.
        /// </summary>
        private void CancelAdditionProcessor(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            if (details.Count > 0)
            {
                unity.Resolve<IDeviceLpnProcessor>().Cancel(task, details[0].LPN_ID);
            }
        }

        /// <summary>
        /// Resolves the processor for the task type and cancels the given task data with it;
        /// returns null when no processor applies.
        /// </summary>
        private ITaskDataProcessor CancelTaskData(device_interactive_task task, string taskTypeKey, ITaskData[] taskData)
        {
            var relatedDataProcessor = GetTaskDataProcessor(task, taskTypeKey, taskData);
            if (relatedDataProcessor == null)
            {
                return relatedDataProcessor;
            }
            var taskControlService = unity.Resolve<ITaskControlService>();
            // 取消相关数据
            relatedDataProcessor.Cancel(taskData);

            return relatedDataProcessor;
        }


        /// <summary>
        /// Chooses the task data processor: PLC tasks keep the passed one, empty data yields null,
        /// otherwise the processor is resolved by the task type key.
        /// </summary>
        private ITaskDataProcessor GetTaskDataProcessor(device_interactive_task task, string taskTypeKey, ITaskData[] taskData, DeviceTaskDetailDTO ExecDetail = null, ITaskDataProcessor processor = null)
        {



            // A PLC execute mode short-circuits before the data check, so for PLC tasks the
            // caller's processor is returned even when taskData is empty.
            if (!string.IsNullOrEmpty(task.TASK_EXECUTE_MODE) && task.TASK_EXECUTE_MODE.ToEnum<TaskExecuteMode>() == TaskExecuteMode.Plc)
            {
                return processor;
            }
            // With no task data there is nothing to process, so the key lookup and related-data
            // registration are skipped.
            if (taskData.Length == 0)
            {
                return null;
            }
            // The task id is registered on the shared related-data cache before the processor is
            // resolved and run.
            relatedData.Register(task.DEVICE_INTERACTIVE_TASK_ID);

            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // The incoming processor argument is replaced here by the one registered under the
            // task type key.
            processor = this.unity.Resolve<ITaskDataProcessor>(taskTypeKey);
            if (processor == null)
            {
                // A missing processor is tolerated when the task has no execute mode; with a mode
                // set it is reported as not implemented.
                if (string.IsNullOrEmpty(task.TASK_EXECUTE_MODE))
                {
                    return null;
                }
                throw new NotImplementedException($"任务[{taskTypeKey}]没有实现执行方法");
            }
            // Only GrayBoxLpnMoveProcessor receives the executed detail; other processors never
            // see ExecDetail.
            if (processor is GrayBoxLpnMoveProcessor)
            {
                (processor as GrayBoxLpnMoveProcessor).SetExecuteParam(ExecDetail);
            }

            return processor;
        }

        /// <summary>
        /// Creates an LPN task from DTOs, filling SKU data from the LPN's inventory; with isCommit
        /// false nothing is committed here and the caller's commit includes the new task.
        /// </summary>
        public LpnDeviceTaskResult CreateLpnDeviceTask(DeviceLpnTaskDTO task, List<DeviceLpnTaskDetailDTO> taskDetails, DeviceInteractiveTaskRequestDTO extension, bool isCommit = true)
        {

            var unitOfWorkWrap = this.unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            // SKU fields are filled before the task is sent, so the saved details carry the
            // inventory's owner and SKU.
            FillSkuWithLpn(taskDetails);
            unitOfWorkWrap.ProhibitCommit();
            var handler = unity.Resolve<DeviceInteractiveTaskBase>(Module.Lpn.ToString());
            // Equipment is chosen from the first detail's location.
            handler.BindingEquipment(taskDetails.FirstOrDefault().LOC);
            handler.RegisterTaskInfo(extension.Operation, extension.Options);
            handler.SendTask<DeviceLpnTaskDTO, List<DeviceLpnTaskDetailDTO>>(extension.Operation, task, taskDetails);
            // The handler is reset after sending; the task id is still read from it when the
            // result is built below.
            handler.ResetToForNewTask();
            if (isCommit)
            {
                AppServiceCommon.Commit(this);
            }
            // The LPN and target location come from the first detail only, for example LPN_ID "P1"
            // and TO_LOC "A-01" even when there are several details.
            return new LpnDeviceTaskResult
            {
                LPN_ID = taskDetails.FirstOrDefault().LPN_ID,
                TO_LOC = taskDetails.FirstOrDefault().TO_LOC,
                ID = handler.DeviceInteractiveTaskId
            };

        }

        /// <summary>
        /// The LPN task created: its LPN, target location and task id (ID, also as DeviceInteractiveTaskId).
        /// </summary>
        public class LpnDeviceTaskResult
        {
            public string LPN_ID { get; set; }
            public string TO_LOC { get; set; }
            public string ID { get; set; }
            public string DeviceInteractiveTaskId => ID;
        }
        /// <summary>
        /// Copies owner, SKU id and SKU name onto every detail from the first inventory row of the
        /// first detail's LPN that has a positive quantity.
        /// </summary>
        private void FillSkuWithLpn(List<DeviceLpnTaskDetailDTO> taskDetails)
        {
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            // Only rows with INV_QTY above zero count, so an LPN whose inventory is all zero
            // leaves the details unchanged.
            var inventorys = crudRepository.GetByQuery<vinv_lot_loc_lpn_case>(x => x.LPN_ID == taskDetails.FirstOrDefault().LPN_ID && x.INV_QTY > 0);
            if (inventorys.Any())
            {
                var inventory = inventorys.FirstOrDefault();

                // When the SKU row is not found, the null-conditional reads set all three fields
                // to null on every detail.
                var sku = crudRepository.GetByQuery<sku>(x => x.OWNER_ID == inventory.OWNER_ID && x.SKU_ID==inventory.SKU_ID, isTrack: true)
                           .FirstOrDefault();

                taskDetails.ForEach(item =>
                { 
                    item.OWNER_ID = sku?.OWNER_ID;
                    item.SKU_ID = sku?.SKU_ID;
                    item.SKU_NAME = sku?.SKU_NAME;
                });
            }
        }

        /// <summary>
        /// 创建UDF任务，一般提供给设备调用
        /// </summary>
        /// <param name="task"></param>
        /// <param name="taskDetails"></param>
        /// <param name="isCommit"></param>
        /// <returns></returns>
        public string CreateUdfDeviceTask(DeviceTaskDTO task, List<DeviceTaskDetailDTO> taskDetails, bool isCommit = true)
        {
            // Locations of all details, with duplicates removed, are registered on the cache
            // before the handler sends the task.
            var cacheData = unity.Resolve<CacheLocationData>();
            cacheData.RegisterIds(taskDetails.Select(n => n.LOC).Distinct().ToList());
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            unitOfWorkWrap.ProhibitCommit();

            var handler = unity.Resolve<DeviceInteractiveTaskBase>(Module.Udf.ToString());
            // MODULE is overwritten with Udf whatever the caller sent.
            task.MODULE = Module.Udf.ToString();
            // The UDF options are fixed here: match by task id, show errors and treat LPNs as UDF.
            handler.RegisterTaskInfo(task.TASK_TYPE, new DeviceInteractiveTaskOptions() { IsMatchTaskId = true, IsShowError = true, IsUdfLpn = true });
            handler.SetIsMulitOrder(false);
            // DEVICE_TYPE is used as the key to look up the equipment; without it no device info
            // is set.
            if (!string.IsNullOrWhiteSpace(task.DEVICE_TYPE))
            {
                var equipment = unity.Resolve<EquipmentManagementService>().Get(task.DEVICE_TYPE);
                handler.SetDeviceInfo(null, equipment);
            }
            handler.SendTask<DeviceTaskDTO, List<DeviceTaskDetailDTO>>(task.TASK_TYPE, task, taskDetails);

            // The commit and the event-log message happen only when isCommit is true; otherwise
            // the commit block stays in place for the caller to lift.
            if (isCommit)
            {
                unitOfWorkWrap.ResetCommit();
                unitOfWorkWrap.Commit();
                TaskContextExtensions.RunAsync(new TaskContextWithWh(this.unity), taskUnity =>
                {
                    var messageTool = taskUnity.Resolve<MessageTool>();
                    messageTool.SendEventLog(taskUnity, null);
                });
            }

            handler.ResetToForNewTask();
            // The id is read after ResetToForNewTask and returned to the caller.
            return handler.DeviceInteractiveTaskId;
        }

        /// <summary>
        /// Ships by stockup task for several ids, caching their task data up front and recording a
        /// SyncResult per id.
        /// </summary>
        public List<SyncResult> ShippingByStockupTaskId(List<string> deviceInteractiveTaskIds)
        {
            var relatedData = unity.Resolve<CacheDeviceInteractiveTaskData>();
            relatedData.Register(deviceInteractiveTaskIds);
            var result = new List<SyncResult>();
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            foreach (var deviceInteractiveTaskId in deviceInteractiveTaskIds)
            {
                try
                {
                    ShippingByStockupTaskId(deviceInteractiveTaskId);
                    result.Add(new SyncResult()
                    {
                        IS_OK = Symbol.Y.ToString(),
                        DATA_ID = deviceInteractiveTaskId
                    });
                }
                catch (Exception ex)
                {
                    // Clears the failed id's pending changes before the next id is handled.
                    unitOfWorkWrap.Reset();
                    BusinessException busExc = ex as BusinessException;
                    result.Add(new SyncResult()
                    {
                        IS_OK = Symbol.N.ToString(),
                        DATA_ID = deviceInteractiveTaskId,
                        ERROR_MSG = ex.Message,
                        ERROR_MSG_CODE = busExc?.MesssageCode
                    });
                }

            }
            return result;
        }

        /// <summary>
        /// Ships the orders behind one stockup task: collects their stockup-status pick details
        /// matching the task's SKUs and LPNs, then runs the shipping processor order by order with
        /// one commit.
        /// </summary>
        public void ShippingByStockupTaskId(string deviceInteractiveTaskId)
        {

            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>(
                    "ShippingByStockupTaskId", deviceInteractiveTaskId, null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            lockManager.Lock();
            var dataService = unity.Resolve<CrudRepositoryBase>();
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var taskService = unity.Resolve<ITaskControlService>();
            var taskRelatedData = unity.Resolve<ShippingOrderRelatedData>();
            unitOfWorkWrap.ProhibitCommit();

            taskService.Init(deviceInteractiveTaskId);
            var task = taskService.Task;
            var taskDetails = taskService.GetDetails(deviceInteractiveTaskId);
            // ORDER_ID is a comma list with empty entries dropped, for example "SO1,,SO2" gives
            // ["SO1", "SO2"].
            var Ids = task.ORDER_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var lpnIds = taskDetails.Select(x => x.LPN_ID).ToList();
            var Skuids = taskDetails.Select(x => x.SKU_ID).ToList();
            // Only pick details still in Stockup status are shipped; the order, SKU and LPN lists
            // above narrow the query.
            var pickDetails = dataService.GetByQuery<shipping_pick_detail>(x => Ids.Contains(x.SHIPPING_ORDER_ID) && x.ORDER_STATUS_SC == (int)ShippingOrderStatusSC.Stockup && Skuids.Contains(x.SKU_ID) && lpnIds.Contains(x.LPN_ID));

            ShippingProcessor processor = unity.Resolve<ShippingProcessor>();
            // Configured to skip reloading details, since the pick details are passed in directly.
            processor.IsUsedNewUpdateOrder = true;
            processor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
            // 禁用ShippingProcessor的提交和相关数据设置，改为外部设置，这样的好处是外部可以统一进行处理
            processor.DisabledAutoCommit();

            // Grouped per shipping order, so each order is processed once with just its own pick
            // details.
            var pickDetailGroup = pickDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToArray();
            var orderIds = pickDetailGroup.Select(n => n.Key).ToList();
            // Locks on every order id are taken before any order is processed and are held until
            // all orders are done.
            using (var shippingLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", null, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                shippingLock.SetWhId(CommonMethod.GetWhGid(unity));
                orderIds.ForEach(orderId =>
                {
                    shippingLock.Init(orderId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    shippingLock.Lock();
                });
                // 因为出库单只有一个，所以一个一个的来处理
                foreach (var groupDetail in pickDetailGroup)
                {
                    var orderId = groupDetail.Key;
                    // Related data is registered for the order and set on the processor before
                    // each Exceute call.
                    taskRelatedData.Register(orderId);
                    processor.SetRelatedData(taskRelatedData);
                    processor.SetIsProcessIgnoreStatus(true);
                    processor.SetProcessData(groupDetail.ToList());
                    processor.Exceute(orderId);
                }
            }

           
            // All orders commit together; a failure on one order leaves none of them saved by this
            // call.
            unitOfWorkWrap.ResetCommit();
            unitOfWorkWrap.Commit();
        }


        /// <summary>
        /// Creates a call-out LPN task that moves an LPN with stock from its current location to
        /// toLoc, after checking that toLoc is valid.
        /// </summary>
        public void CallEmptyLpn(string lpnId,string toLoc)
        {
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var locationService = unity.Resolve<LocationService>();
            locationService.Init(toLoc);
            locationService.CheckIsValidLoc();
            var inventories = crudRepository.GetByQuery<vinv_lot_loc_lpn_case>(x => x.LPN_ID == lpnId && x.INV_QTY > 0);
            // An LPN without positive inventory is rejected before any task is created.
            if (!inventories.Any())
            {
                throw new BusinessException($"托盘{lpnId}未查找到库存");
            }
            var deviceLpnTask = new DeviceLpnTaskDTO();
            var unitOfWorkWrap = this.unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            unitOfWorkWrap.ProhibitCommit();
            var handler = unity.Resolve<DeviceInteractiveTaskBase>(Module.Lpn.ToString());
            var extension = LpnDeviceInteractiveTask.Operate.CallOut.ToString();
            // Task-id matching is switched off for this call-out operation.
            handler.RegisterTaskInfo(extension, new DeviceInteractiveTaskOptions() { IsMatchTaskId = false });
            var taskDetails = new List<DeviceLpnTaskDetailDTO>()
            {
                new DeviceLpnTaskDetailDTO()
                {
                    // The source location is the first inventory row's location, and the LPN moves
                    // as itself (LPN_ID equals TO_LPN_ID).
                    LOC=inventories.FirstOrDefault().LOC,
                    TO_LOC=toLoc,
                    LPN_ID=lpnId,
                    TO_LPN_ID=lpnId,
                }
            };
            handler.BindingEquipment(taskDetails.FirstOrDefault().LOC);
            handler.SendTask<DeviceLpnTaskDTO, List<DeviceLpnTaskDetailDTO>>(extension, deviceLpnTask, taskDetails);
            unitOfWorkWrap.ResetCommit();
            unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Like SendDeviceTaskResult but without sending a device result: it updates UDF values
        /// and, only for a non-blank message, records the response and execute status.
        /// </summary>
        public void UpdateDeviceTaskUdf(List<string> taskIdList, DeviceTaskUDFSettingDTO udfSetting,
             DeviceExcuteStatus status,string responseMessage)
        {
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>(
                    "SendDeviceTaskResult", null,
                    null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            lockManager.SetWhId(CommonMethod.GetWhGid(unity));
            foreach (var taskId in taskIdList)
            {
                lockManager.Init(taskId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                // Every id in the list is locked before any task is updated.
                lockManager.Lock();
            }
            var taskControlService = unity.Resolve<TaskControlService>();
            var relatedData = unity.Resolve<ITaskRelatedData>();
            foreach (var taskId in taskIdList)
            {
                // Re-blocked each pass because ResetCommit in the previous pass lifted the block.
                unitOfWorkWrap.ProhibitCommit();
                relatedData.Register(taskId);

                taskControlService.Init(taskId);
                taskControlService.UpdateUdf(udfSetting);
                if (!string.IsNullOrWhiteSpace(responseMessage))
                {
                    taskControlService.AddResponse(responseMessage);
                    taskControlService.ResponseExcute(status);

                }
                                // Runs for every task, whether or not a response was added.
                                taskControlService.AutoFillModelDataForTask();
                unitOfWorkWrap.ResetCommit();
                // Each task commits on its own, so tasks updated before a failing one stay saved.
                unitOfWorkWrap.Commit();

                SendMessage();
            }
        }

        /// <summary>
        /// Cancels several tasks without locks, one commit per id; the related order data is
        /// cancelled by the type processor when there is any.
        /// </summary>
        public List<SyncResult> CancelDeviceTasks(List<string> deviceInteractiveTaskIds)
        {
            var result = new List<SyncResult>();
            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var taskControlService = unity.Resolve<ITaskControlService>();
            taskControlService.PrepareOrderTaskData(deviceInteractiveTaskIds);

            foreach (var deviceInteractiveTaskId in deviceInteractiveTaskIds)
            {
                try
                {
                    taskControlService.Init(deviceInteractiveTaskId);
                    // 更改任务状态
                    taskControlService.Cancel();
                    // 取消相关数据
                    var taskData = taskControlService.GetOrderTaskDatas();
                    ITaskDataProcessor relatedDataProcessor = null;
                    // With no order task data no processor is resolved, so only the task itself
                    // and its dependents are cancelled.
                    if (taskData.Length != 0)
                    {
                        // Registers on the shared related-data field before resolving the
                        // processor, as GetTaskDataProcessor does.
                        relatedData.Register(deviceInteractiveTaskId);
                        relatedDataProcessor = unity.Resolve<ITaskDataProcessor>(taskControlService.TaskTypeKey);
                    }
                    if (relatedDataProcessor != null)
                    {
                        relatedDataProcessor.Cancel(taskData);
                    }
                    CancelCarryTask(taskControlService.Task);
                    CancelAdditionProcessor(taskControlService.Task, taskControlService.Details);
                    taskControlService.ResponseCancel();
                    unitOfWorkWrap.Commit();
                    // Follow-up work runs only after the commit of this id has succeeded.
                    relatedDataProcessor?.AfterExecute(false);
                    result.Add(new SyncResult()
                    {
                        IS_OK = Symbol.Y.ToString(),
                        DATA_ID = deviceInteractiveTaskId
                    });
                }
                catch (Exception ex)
                {
                    // A failure discards only this id's pending changes; earlier ids stay
                    // cancelled.
                    unitOfWorkWrap.Reset();
                    BusinessException busExc = ex as BusinessException;
                    result.Add(new SyncResult()
                    {
                        IS_OK = Symbol.N.ToString(),
                        DATA_ID = deviceInteractiveTaskId,
                        ERROR_MSG = ex.Message,
                        ERROR_MSG_CODE = busExc?.MesssageCode
                    });
                }

            }
            return result;
        }

        /// <summary>
        /// Deletes each carry task listed in CARRY_TASK_ID, a comma-separated list of task ids; an
        /// empty value is skipped.
        /// </summary>
        private void DeleteCarryTask(device_interactive_task task)
        {
            if (string.IsNullOrEmpty(task.CARRY_TASK_ID))
            {
                return;
            }
            var taskService = unity.Resolve<ITaskControlService>();
            foreach (var carryId in task.CARRY_TASK_ID.Split(","))
            {
                // Each carry id is initialised before Delete because the service works on the task
                // selected by the last Init.
                taskService.Init(carryId);
                taskService.Delete();
            }
        }

        /// <summary>
        /// Cancels each carry task listed in the task's comma-separated CARRY_TASK_ID, in list
        /// order.
        /// </summary>
        private void CancelCarryTask(device_interactive_task task)
        {
            if (string.IsNullOrEmpty(task.CARRY_TASK_ID))
            {
                return;
            }

            var taskService = unity.Resolve<ITaskControlService>();

            foreach (var carryId in task.CARRY_TASK_ID.Split(","))
            {
                taskService.Init(carryId);
                taskService.Cancel();
            }
        }

        #endregion


        /// <summary>
        /// Calls SendMessage from a background context; the context parameter u is not used,
        /// because SendMessage builds its own context from this.unity.
        /// </summary>
        private void SendMessageInNewContext()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), u => SendMessage());
        }
    }
}
