/*
 * Device task processors: a base class takes task, location and device services from the work
 * context and passes the current task's order data to its data processor, and two subclasses add
 * steps before that. The constructor takes the processor only when the task service already holds
 * a task. Execute and AfterExecute delegate to that processor, and ReleaseToLoc frees the distinct
 * destination locations of the order task data. The putaway processor frees those locations and
 * then runs the base flow. The move-allocate processor frees them and confirms the inventory move
 * itself, so RegisterTaskOperation must be called first.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.LocationManage;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor
{
    public class BaseTaskProcessor : AppServiceBase, ITaskProcessor
    {
        protected ITaskControlService _taskService;
        protected CacheOwnerInfo _ownerInfo;
        protected LocationRelatedData _locRelatedData;
        protected DeviceTaskAppService _deviceTaskService;
        protected LocationService _locationService;
        protected ITaskDataProcessor _processor;

        public BaseTaskProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _taskService = unity.Resolve<ITaskControlService>();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _locRelatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheLocationData>();
            _deviceTaskService = unity.Resolve<DeviceTaskAppService>();
            _locationService = unity.Resolve<LocationService>();
            // The current task's data processor, resolved by the task service from the task type key.
            if (_taskService.Task != null)
            {
                // SetExecuteProcess runs before TaskDataProcessor is read. The processor is taken
                // only once, here, so _processor stays null when no task is loaded at
                // construction.
                _taskService.SetExecuteProcess();
                _processor = _taskService.TaskDataProcessor;
            }
        }
        protected device_interactive_task Task => _taskService.Task;
        protected List<device_interactive_task_detail> TaskDetails { get => _taskService.Details; }
        protected ITaskDataProcessor Processor => _processor;
        /// <summary>
        /// Set only through RegisterTaskOperation and null until then.
        /// </summary>
        protected TaskConfirmDTO TaskOperation { get; private set; }

        public void RegisterTaskOperation(TaskConfirmDTO taskOperation)
        {
            this.TaskOperation = taskOperation;
        }

        public virtual void Execute()
        {
            // Expects a loaded task. Only the YLHK execute mode reaches the processor; an empty
            // mode or any other mode makes Execute do nothing.
            if (!string.IsNullOrEmpty(Task.TASK_EXECUTE_MODE))
            {
                var taskModeExecute = Task.TASK_EXECUTE_MODE.ToEnum<TaskExecuteMode>();
                if (taskModeExecute == TaskExecuteMode.YLHK)
                {
                    var taskDatas = _taskService.GetOrderTaskDatas();
                    _processor.Execute(taskDatas);
                }
            }
        }

        public virtual void AfterExecute()
        {
            this._processor.AfterExecute();
        }

        /// <summary>
        /// 释放任务数据的目的货位
        /// </summary>
        protected void ReleaseToLoc()
        {
            // Distinct collapses repeated destinations, so each location goes to ReleaseLoc once;
            // rows pointing to A, A and B release [A, B].
            var releaseLocs = _taskService.GetOrderTaskDatas().Select(x => x.GetToLoc()).Distinct().ToList();
            _locationService.ReleaseLoc(releaseLocs);
        }
    }

    public class InBoundPutawayTaskProcessor : BaseTaskProcessor
    {
        public InBoundPutawayTaskProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public override void Execute()
        {
            // Destination locations are released before the processor runs.
            ReleaseToLoc();
            base.Execute();
        }
    }

    public class InvMoveAllocateTaskProcessor : BaseTaskProcessor
    {

        private InvMoveServiceNew _invMoveService;

        public InvMoveAllocateTaskProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _invMoveService = unity.Resolve<InvMoveServiceNew>();
        }
        public override void Execute()
        {
            // The base Execute is not called; the move service does the work instead of the task
            // data processor.
            ReleaseToLoc();
            MoveExecute();
        }

        private void MoveExecute()
        {
            // Order matters: Init with the task's order ID, then load the pick detail rows, then
            // Confirm against TaskOperation.EndLoc. That line throws if RegisterTaskOperation was
            // never called.
            var taskDatas = _taskService.GetOrderTaskDatas().ToList<inv_move_pick_detail>(",");
            _invMoveService.Init(Task.ORDER_ID);
            _invMoveService.SetProcessData(taskDatas);
            _invMoveService.Confirm(TaskOperation.EndLoc);
        }
    }
}
