/*
 * Works with device interactive tasks on the WES side: it sends a pallet straight back to a
 * location, finds and pushes device tasks, records a device response, and looks up task ids. Every
 * push goes through the private PushDeviceTasks(List<string>). It gets ids either from the
 * dispatcher (PushDeviceTasks with a filter, or PushDeviceTaskByCompletedId, which builds the
 * filter) or from a checked manual list, and both routes take the lock named DeviceTaskPush. That
 * private step commits the Sending state first and then pushes; on a failed push it puts each task
 * back with SendFailed or Reopen and commits before rethrowing. LpnReturnLoc stores the id of the
 * device task it sends in DeviceTaskId for the caller to read.
 */
using Autofac.Features.Indexed;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Message.DTO.WMSDTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.PushTask;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.WES.LpnReturnLoc;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class WESAppService : AppServiceBase
    {
        /// <summary>
        /// Set by LpnReturnLoc to the id returned by SendDeviceTask; read it after that call.
        /// </summary>
        public string DeviceTaskId { get; private set; }

        public WESAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        #region 托盘直接退货位
        /// <summary>
        /// 托盘直接退货位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="options"></param>
        /// <param name="isHoldLoc"></param>
        /// <returns></returns>
        public string LpnReturnLoc(string lpnId, string type, LpnReturnLocOptions options, bool isHoldLoc)
        {
            // The factory picks the implementation from the pallet id and type; options are set
            // before the lock, whose name comes from the implementation's Type description.
            var factory = Unity.Resolve<ILpnReturnLocFactory>();
            var lpnReturnLoc = factory.Create(lpnId, type);
            lpnReturnLoc.SetOptions(options);
            // Keyed by the pallet id with NoWait, scoped to the warehouse, and disposed at the end
            // of the using block.
            var QuantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager(lpnReturnLoc.Type.GetDescription(),
                lpnId, null, QuantumLockManagerProxy.LockCondition.NoWait);
            using (QuantumLockManager)
            {
                QuantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                QuantumLockManager.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                // The location is found first and the device task is sent after it; when isHoldLoc
                // is set, that returned location is held.
                var locId = lpnReturnLoc.ReturnLoc(lpnId);
                DeviceTaskId = lpnReturnLoc.SendDeviceTask();
                if (isHoldLoc)
                {
                    Unity.Resolve<ILocationService>().HoldLoc(new List<string>() { locId });
                }
                // additionProcess, when set, runs before the commit, after the pallet, device task
                // and hold steps.
                additionProcess?.Exceute();
                // SendMessage is passed to AppServiceCommon.Commit as its callback, and the
                // location id is returned after the commit call.
                AppServiceCommon.Commit(this, () => {
                    SendMessage();
                });
                return locId;
            }
        }
        private void SendMessage()
        {
            // The event log is sent through RunAsync on a new warehouse task context, resolving
            // MessageTool from that context's taskUnity rather than from Unity.
            new TaskContextWithWh(this.Unity).RunAsync(taskUnity =>
            {
                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
            });
        }

        /// <summary>
        /// 获取托盘退货位任务指令【then1和then5逻辑】
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public List<string> GetLpnReturnLocTaskIds(string lpnId)
        {
            // Returns null, not an empty list, when lpnId.GetRealString() is null or empty.
            if (string.IsNullOrEmpty(lpnId.GetRealString())) return null;
            var repository = this.Unity.Resolve<CrudRepositoryBase>();
            var completedStatus = new int[] { DeviceExcuteStatus.DeviceTaskExcuteCompleted.Ordinal(), DeviceExcuteStatus.TryconductFailed.Ordinal() };
            var moudules = new string[] { Module.IBOUND.Code(), Module.OUTBOUND.Code(), Module.INVENTORY.Code() };
            // Takes the distinct task ids of this pallet's detail rows that are neither completed
            // nor failed, then keeps only tasks in module IBOUND, OUTBOUND or INVENTORY; no match
            // gives an empty list.
            var taskIds = repository.GetQueryableByQuery<device_interactive_task_detail>(n => n.LPN_ID == lpnId && !completedStatus.Contains(n.EXECUTE_STATUS)).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
            return repository.GetQueryableByQuery<device_interactive_task>(n => moudules.Contains(n.MODULE) && taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).ToList();
        }

        /// <summary>
        /// 退货位下架任务
        /// </summary>
        /// <param name="deviceInteractiveTaskId"></param>
        /// <returns></returns>
        public bool IsLpnReturnLocTask(string deviceInteractiveTaskId)
        {
            var repository = this.Unity.Resolve<CrudRepositoryBase>();
            var moudules = new string[] { Module.IBOUND.Code(), Module.OUTBOUND.Code(), Module.INVENTORY.Code() };
            // True when a task with this id exists in module IBOUND, OUTBOUND or INVENTORY; its
            // status is not checked.
            return repository.GetQueryableByQuery<device_interactive_task>(n => moudules.Contains(n.MODULE) && n.DEVICE_INTERACTIVE_TASK_ID == deviceInteractiveTaskId).Any();
        }

        /// <summary>
        /// 推送完成任务关联的设备指令
        /// </summary>
        /// <param name="taskId"></param>
        public void PushDeviceTaskByCompletedId(string taskId)
        {
            var taskRelatData = this.Unity.Resolve<ITaskRelatedData>();
            taskRelatData.Register(taskId);
            // An unknown task id ends the call without pushing.
            var task = taskRelatData.GetOrder();
            if (task == null) return;
            List<ConditionItem> filter = null;
            // A FlowBoard task needs a positive PASSAGE (null counts as 0) and pushes the
            // FlowBoard tasks of that passage; for example, PASSAGE 3 filters on PASSAGE 3 and
            // FlowBoard mode.
            if (task.TASK_ISSUED_MODE == TaskIssuedMode.FlowBoard.OrdinalCode())
            {
                if (task.PASSAGE.GetValueOrDefault() <= 0) return;
                filter = new List<ConditionItem>()
                {
                    new ConditionItem(){ Field= nameof(task.PASSAGE), Value= task.PASSAGE},
                    new ConditionItem(){ Field= nameof(task.TASK_ISSUED_MODE), Value= TaskIssuedMode.FlowBoard.OrdinalCode()},
                };
            }
            else
            {
                // Any other task pushes only when it is an OUTBOUND task of type
                // CONVERYORREALICOUNT, and then the dispatcher picks among HostIssued tasks.
                if (!(task.MODULE == Module.OUTBOUND.Code() && task.TASK_TYPE == DeviceTaskType.CONVERYORREALICOUNT.Code()))
                    return;
                filter = new List<ConditionItem>()
                {
                    new ConditionItem(){ Field= nameof(task.TASK_ISSUED_MODE), Value= TaskIssuedMode.HostIssued.OrdinalCode()},
                };
            }
            PushDeviceTasks(filter);
        }

        /// <summary>
        /// 推送符合条件的关联指令
        /// </summary>
        /// <param name="filter"></param>
        public void PushDeviceTasks(List<ConditionItem> filter)
        {
            // The lock has no key, only the name DeviceTaskPush and the warehouse id, and
            // ManualPushDeviceTasks takes it the same way.
            var QuantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>("DeviceTaskPush", lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            using (QuantumLockManager)
            {
                // The expiry is set to 10 * 60 * 1000 = 600000 before locking.
                QuantumLockManager.SetExpireTime(10 * 60 * 1000);
                QuantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                QuantumLockManager.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                var dispatcher = Unity.Resolve<IDispatcher>();
                // A null filter becomes an empty list before the dispatcher chooses which task ids
                // to push.
                dispatcher.SetTaskFilter(filter ?? new List<ConditionItem>());
                var taskIds = dispatcher.GetPushTaskIds();
                PushDeviceTasks(taskIds);
            }
        }

        /// <summary>
        /// 列表手动推送
        /// </summary>
        /// <param name="taskIds"></param>
        public void ManualPushDeviceTasks(List<string> taskIds, bool checkIssuedMode = true)
        {
            var QuantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>("DeviceTaskPush", lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            using (QuantumLockManager)
            {
                QuantumLockManager.SetExpireTime(10 * 60 * 1000);
                QuantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                QuantumLockManager.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                // The checks run inside the lock, before any task state changes.
                CheckManualPushTask(taskIds, checkIssuedMode);
                PushDeviceTasks(taskIds);
            }
        }

        /// <summary>
        /// 推送任务
        /// </summary>
        /// <param name="taskIds"></param>
        private void PushDeviceTasks(List<string> taskIds)
        {
            // An empty list returns at once, before anything is resolved or committed.
            if (taskIds.Count == 0) return;
            var whLlotconfig = Unity.Resolve<WHConfigQueryDTO>();
            var deviceInteractiveTaskModel = this.Unity.Resolve<CacheDeviceInteractiveTaskData>();
            var taskRelatData = this.Unity.Resolve<ITaskRelatedData>();
            var taskControlService = this.Unity.Resolve<ITaskControlService>();
            // All tasks and details are loaded into taskRelatData at once, and each id is then
            // registered in turn.
            taskRelatData.Fill(taskIds, new List<device_interactive_task>(), new List<device_interactive_task_detail>());
            var taskStatus = new List<string>();
            foreach (var taskId in taskIds)
            {
                taskRelatData.Register(taskId);
                var task = taskRelatData.GetOrder();
                // Ids whose task was in HandlException before sending are remembered, because a
                // failed push treats them differently.
                if (task.EXECUTE_STATUS == DeviceExcuteStatus.HandlException.Ordinal())
                {
                    taskStatus.Add(taskId);
                }
                taskControlService.Init(task);
                taskControlService.Sending();
            }

            // The Sending state of all tasks is committed before the push, and the commit callback
            // sends the event log asynchronously.
            AppServiceCommon.Commit(this, () =>
            {
                new TaskContextWithWh(this.Unity).RunAsync(taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            });

            // ProhibitCommit is called again so the push's outcome is committed by a second,
            // separate commit.
            UnitOfWorkWrap.ProhibitCommit();
            var push = this.Unity.Resolve<IPushTask>();
            try
            {
                push.Push(taskIds);

                AppServiceCommon.Commit(this, () =>
                {
                    new TaskContextWithWh(this.Unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
            catch (Exception)
            {
                // On failure each task goes back: those remembered as HandlException get
                // SendFailed and the rest Reopen, so A in HandlException and B not give A
                // SendFailed and B Reopen. This is committed and the exception rethrown.
                foreach (var taskId in taskIds)
                {
                    taskRelatData.Register(taskId);
                    var task = taskRelatData.GetOrder();
                    taskControlService.Init(task);
                    if (taskStatus.Contains(taskId))
                        taskControlService.SendFailed();
                    else
                        taskControlService.Reopen();
                }
                AppServiceCommon.Commit(this);
                throw;
            }
        }

        /// <summary>
        /// 修改扎盘位置
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="palletPosition"></param>
        public void UpdatePalletPosition(string lpnId, string palletPosition)
        {
            // The pallet is initialised, its position updated, and the change committed through
            // AppServiceCommon.Commit.
            var lpn = Unity.Resolve<ILpnService>();
            lpn.Init(lpnId);
            lpn.UpdatePalletPosition(palletPosition);
            AppServiceCommon.Commit(this);
        }

        #endregion

        #region 消息
        /// <summary>The request's message tool (scoped, so each call gets the same one).</summary>
        private MessageTool MessageTool => Unity.Resolve<MessageTool>();

        /// <summary>
        /// The log is saved only when IsRegisterPostStandardEventLog is true after the code is
        /// registered; secondGroup defaults to empty.
        /// </summary>
        private void SaveMessage(DeviceTaskMessageDTO data, StandardPostEventCode code, string secondGroup = "")
        {
            MessageTool.RegisterStandardPostEventCode(code);
            if (MessageTool.IsRegisterPostStandardEventLog)
            {
                MessageTool.SaveStandardPostEventLog(data, secondGroup);
            }
        }
        #endregion

        /// <summary>
        /// 检查是否手动推送任务
        /// </summary>
        /// <param name="taskIds"></param>
        /// <param name="checkIssuedMode"></param>
        private void CheckManualPushTask(List<string> taskIds, bool checkIssuedMode = true)
        {
            // Statuses and issued modes of the given tasks are read in one query; ids with no task
            // are not checked, and an empty list passes.
            var taskData = this.Unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<device_interactive_task>(x => taskIds.Contains(x.DEVICE_INTERACTIVE_TASK_ID));
            var taskInfo = taskData.Select(x => new { x.EXECUTE_STATUS, x.TASK_ISSUED_MODE }).ToList();
            // Every task must still be DeviceTaskNotExcute or HandlException, or Setting_000731 is
            // thrown.
            if (taskInfo.Any(x => x.EXECUTE_STATUS.IsNotIn(new[] { DeviceExcuteStatus.DeviceTaskNotExcute.Ordinal(), DeviceExcuteStatus.HandlException.Ordinal() })))
            {
                throw new BusinessException(C.R("Setting_000731"));
            }
            if (checkIssuedMode)
            {
                // With checkIssuedMode, every task must be HostIssued, or Setting_000732 is
                // thrown; ManualPushDeviceTasks passes true by default.
                if (taskInfo.Any(x => x.TASK_ISSUED_MODE != TaskIssuedMode.HostIssued.OrdinalCode()))
                {
                    throw new BusinessException(C.R("Setting_000732"));
                }
            }
        }

        #region 响应
        public void ResponseExcute(DeviceExcuteStatus value)
        {
            // ResponseExcute is called between ProhibitCommit and AppServiceCommon.Commit with the
            // given status.
            var taskControlService = this.Unity.Resolve<ITaskControlService>();
            UnitOfWorkWrap.ProhibitCommit();
            taskControlService.ResponseExcute(value);
            AppServiceCommon.Commit(this);
        }
        #endregion

        /// <summary>
        /// 根据料箱编码获取任务ID
        /// </summary>
        /// <param name="containerCode"></param>
        /// <returns></returns>
        public List<string> GetContainerCodeTaskIds(string containerCode)
        {
            // A null or empty code gives an empty list.
            if (string.IsNullOrEmpty(containerCode))
            {
                return new List<string>();
            }

            var repository = this.Unity.Resolve<CrudRepositoryBase>();
            int[] status = new int[] { DeviceExcuteStatus.HaveInExcuted.Ordinal(), DeviceExcuteStatus.WaitingInShelf.Ordinal() };
            // Distinct ids of tasks whose PUTAWAY_PORT_LOC equals the code and whose status is
            // HaveInExcuted or WaitingInShelf.
            return repository.GetQueryableByQuery<device_interactive_task>(n => n.PUTAWAY_PORT_LOC == containerCode && status.Contains(n.EXECUTE_STATUS)).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
        }

        /// <summary>
        /// 根据查询条件获取任务ID
        /// </summary>
        /// <param name="search"></param>
        /// <param name="detailSearch"></param>
        /// <returns></returns>
        public List<string> GetTaskIds(QueryModel search, QueryModel detailSearch)
        {
            var query = this.Unity.Resolve<CrudRepositoryBase>();
            // detailSearch selects detail rows and through them task ids, and search then filters
            // those tasks, so a task must match both.
            var taskIds = query.GetQueryableByQuery<device_interactive_task_detail>().Where(detailSearch).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
            return query.GetQueryableByQuery<device_interactive_task>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)).Where(search).Distinct().Select(n => n.DEVICE_INTERACTIVE_TASK_ID).ToList();
        }
    }
}
