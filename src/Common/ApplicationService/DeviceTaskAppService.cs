/*
 * Launches device interactive tasks for putaway, replenishment, inventory move allocation,
 * shipping stockup, allocation and pick, and inventory count. Each entry method sets the request's
 * Operation, takes a lock scoped to the warehouse and named for that task kind, and calls
 * LaunchDeviceTask with a Module value while the lock is held. The setters supply the generation,
 * pre-process and addition processors used during a run. Execute runs ExecuteAdditionProcessor,
 * then asks GetTaskDataProcessor for a processor and, if one comes back, gives it the quantities
 * and runs it on the task data. SendMessage pushes a WebSocket message for the warehouse
 * asynchronously.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.DapperEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.GenerateTaskDetailDataProcess;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Common.Message.Context;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Log;
using SCM.WMS7.Service.Common.Message;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 1.执行PreProcess
    /// 2.按规则生成作业明细
    /// 3.执行中间数据处理
    /// 4.执行结果处理
    /// 5.执行PostProcess
    /// </summary>
    public partial class DeviceTaskAppService : IAppService
    {
        #region Ioc
        /// <summary>
        /// Work context; supplies the warehouse id for every lock and the TaskContextWithWh used
        /// when sending messages.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// 引入应用事务工作单元，处理应用会话层面的事务提交，以保证企业系统各服务间的数据一致性。
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;
        /// <summary>
        /// 引入包装事务工作单元，以实现分层的独立事务控制
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        #endregion

        #region Property
        private ITaskRelatedData relatedData;
        /// <summary>
        /// 预处理
        /// </summary>
        private ICommandProcessor preProcess;
        /// <summary>
        /// 附加处理
        /// </summary>
        private IAdditionProcessor<ITaskDataProcessor> additionProcessor;
        /// <summary>
        /// 作业明细数据生成处理
        /// </summary>
        private IGenerateTaskDetailDataProcess generateProcess;
        #endregion

        #region Method
        /// <summary>
        /// Replaces the detail-generation process outright; set it before launching a task.
        /// </summary>
        public void SetGenerateProcess(IGenerateTaskDetailDataProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }
        /// <summary>
        /// 设定预处理
        /// </summary>
        /// <param name="preProcess"></param>
        public void SetPreProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }
        /// <summary>
        /// 设定附加处理
        /// </summary>
        /// <param name="additionProcessor"></param>
        public void SetAdditionProcessor(IAdditionProcessor<ITaskDataProcessor> additionProcessor)
        {
            this.additionProcessor = additionProcessor;
        }
        #endregion

        /// <summary>
        /// Exposes the application-level unit of work held by this service.
        /// </summary>
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }

        /// <summary>
        /// Exposes the wrapping unit of work held by this service.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        #region Entry
        #region 计划任务作业
        /// <summary>
        /// 上架作业下发
        /// </summary>
        public void LaunchPutawayDetailTaskDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            // Any Operation the caller set is overwritten with "Putaway" before launching.
            deviceInteractiveTaskRequest.Operation = "Putaway";
            // Non-generic lock overload named "PutawayDetailTaskDeviceTask", scoped to the current
            // warehouse by SetWhId before Lock.
            using(var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PutawayDetailTaskDeviceTask"))
            {
                fs.SetWhId(unity.GetWhGid());
                fs.Lock();
                this.LaunchDeviceTask(Module.Putaway, deviceInteractiveTaskRequest);
            }
        }
        /// <summary>
        /// 补货作业下发
        /// </summary>
        public void LaunchReplenishmentDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            // Operation becomes the enum member name, "Create".
            deviceInteractiveTaskRequest.Operation = ReplenishmentOperationDesc.Create.ToString();
            // The generic overload is typed with ReplenishmentOperationDesc, the same enum that
            // supplies the Operation above.
            using (var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ReplenishmentOperationDesc>("ReplenishmentTaskDeviceTask"))
            {
                fs.SetWhId(unity.GetWhGid());
                fs.Lock();
                this.LaunchDeviceTask(Module.Replenishment, deviceInteractiveTaskRequest);
            }
        }
        /// <summary>
        /// 库存移动分配作业下发
        /// </summary>
        public void LaunchInvMoveAllocateDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            // Operation becomes "Allocate" from InvMoveOperationDesc, and the lock below is typed
            // with the same enum.
            deviceInteractiveTaskRequest.Operation = InvMoveOperationDesc.Allocate.ToString();
            using(var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<InvMoveOperationDesc>("InvMoveAllocateTaskDeviceTask"))
            {
                fs.SetWhId(unity.GetWhGid());
                fs.Lock();
                this.LaunchDeviceTask(Module.InvMove, deviceInteractiveTaskRequest);
            }
        }
        #endregion

        #region 出货作业
        /// <summary>
        /// 出库备货作业下发
        /// </summary>
        public void LaunchShippingOrderStockupDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            deviceInteractiveTaskRequest.Operation = "Stockup";
            // Stockup uses the lock name "StockupTaskDeviceTask", the same name as Pick, so a
            // stockup launch and a pick launch in one warehouse contend for one lock.
            using (var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("StockupTaskDeviceTask"))
            {
                fs.SetWhId(unity.GetWhGid());
                fs.Lock();
                this.LaunchDeviceTask(Module.ShippingOrder, deviceInteractiveTaskRequest);
            }
        }
        /// <summary>
        /// 出库分配作业下发
        /// </summary>
        public void LaunchShippingOrderAllocateDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            deviceInteractiveTaskRequest.Operation = "Allocate";
            // Allocation has its own lock name, so it does not contend with stockup or pick
            // launches.
            using(var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AllocateDetailTaskDeviceTask"))
            {
                fs.SetWhId(unity.GetWhGid());
                fs.Lock();
                this.LaunchDeviceTask(Module.ShippingOrder, deviceInteractiveTaskRequest);
            }
        }
        /// <summary>
        /// 出库拣货作业下发
        /// </summary>
        public void LaunchShippingOrderPickDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            deviceInteractiveTaskRequest.Operation = "Pick";
            // Same lock name as Stockup, although Operation here is "Pick".
            using(var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("StockupTaskDeviceTask"))
            {
                fs.SetWhId(unity.GetWhGid());
                fs.Lock();
                this.LaunchDeviceTask(Module.ShippingOrder, deviceInteractiveTaskRequest);
            }
        }
        #endregion

        #region 盘点作业
        /// <summary>
        /// 盘点已下发明细作业下发
        /// </summary>
        public void LaunchInvCountReleasedDetailDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            // Unlike the other entry methods, this one keeps the caller's Operation and requires
            // it; null or empty throws with the name "deviceInteractiveTaskRequest.Operation".
            if (string.IsNullOrEmpty(deviceInteractiveTaskRequest.Operation))
            {
                throw new ArgumentNullException($"{nameof(deviceInteractiveTaskRequest)}.{nameof(DeviceInteractiveTaskRequestDTO.Operation)}");
            }
            // Operation "CReleased" selects the "InvCountFstDetailTaskDeviceTask" lock and any
            // other value selects "InvCountRecDetailTaskDeviceTask".
            using (var fs = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<InvCountOperationDesc>(deviceInteractiveTaskRequest.Operation == InvCountOperationDesc.CReleased.ToString() ? "InvCountFstDetailTaskDeviceTask" : "InvCountRecDetailTaskDeviceTask"))
            {
                fs.SetWhId(unity.GetWhGid());
                fs.Lock();
                this.LaunchDeviceTask(Module.InvCount, deviceInteractiveTaskRequest);
            }
        }
        #endregion
        #endregion

        private void SendMessage()
        {
            // Sends the WebSocket message for the warehouse id taken from a new TaskContextWithWh
            // built from unity.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), u => WebSocketMessageFacade.SendMessageAsync(u.GetWhId()));
        }

        #region Method
        /// <summary>
        /// 执行用户作业
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private ITaskDataProcessor Execute(device_interactive_task task, string taskTypeKey, ITaskData[] taskData, List<device_interactive_task_detail> details, DeviceTaskDetailDTO ExecDetail = null, ITaskDataProcessor processor = null, Dictionary<device_interactive_task_detail, decimal> processData = null)
        {
            //执行附加处理
            ExecuteAdditionProcessor(task, details);
            // A processor passed in is handed to GetTaskDataProcessor along with the task, type
            // key, data and ExecDetail, and its result replaces the argument.
            processor = GetTaskDataProcessor(task, taskTypeKey, taskData, ExecDetail, processor);
            // When no processor is found, nothing is executed and null is returned;
            // ExecuteAdditionProcessor has already run either way.
            if (processor != null)
            {
                //设置处理数量
                processor.SetProcessData(processData);
                //执行作业数据处理
                processor.Execute(taskData);
            }
            // Returns the processor that ran, or null, so the caller can reuse it on a later call.
            return processor;
        }
        #endregion

        private void SendMessageInNewContext()
        {
            // Runs SendMessage inside a new task context, and SendMessage then starts another one
            // of its own to do the send.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), u => SendMessage());
        }
    }
}
