/*
 * Collects device task registrations for a module's operations and dispatches them to
 * per-operation send-task objects. A derived class supplies the module and its operation infos,
 * and callers register operations with RegisterTaskInfo and may bind equipment or set flags.
 * SendTask then finds the last registration for the operation and gets or creates the send task
 * for "module.operation". It copies the current settings onto that send task and sends the master
 * and detail data. The send task used last is kept, so Task, TaskDetails and ResetToForNewTask
 * expose its result.
 */
using Quantum.FrameWorkCore.CQRSCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.SwitchJson;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Context;
using Quantum.Framework.Core.Service;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.QueryParms;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Helper;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.WorkShop;
using SCM.WMS7.Service.IService.Log;
using SCM.WMS7.Service.IService.Device;
using Panda.DynamicWebApi;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Common.ApiObj;
using SCM.WMS7.DTO.Api;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.Device;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask;
using SCM.WMS7.DTO.ViewModel.FeedBack.Carry;
using AutoMapper;
using SCM.WMS7.Service.Common.InterfaceTask;
using System.IdentityModel.Tokens.Jwt;
using SCM.WMS7.DTO.Common;
using Newtonsoft.Json;
using System.Net.Http;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.DTO.Commands.Tag;
using SCM.WMS7.Service.IService.Sku;
using SCM.WMS7.Service.Common.DynamicReport;
using SCM.WMS7.Service.IService.InterfaceTask;
using SCM.WMS7.Service.Common.Processor;
using System.ComponentModel;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common.Cache;
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public abstract class DeviceInteractiveTaskBase
    {
        IWmsWorkContext unity;

        /// <summary>
        /// Registrations in call order; GetTaskInfo takes the last match, so registering an
        /// operation twice makes the later options win. Reset replaces this list.
        /// </summary>
        List<DeviceInteractiveTaskDTO> taskInfos;
        /// <summary>
        /// Filled by the derived class in the constructor and only read afterwards.
        /// </summary>
        List<OperationInfo> operationInfos;

        //保存发送(任务对象)
        Dictionary<string, SendDeviceInteractiveTaskBase> taskMap;
        /// <summary>
        /// The send task of the latest SendTask; Task, TaskDetails and ResetToForNewTask go through
        /// it and are null or do nothing before any send.
        /// </summary>
        SendDeviceInteractiveTaskBase lastSendTask;
     
        /// <summary>
        /// Set by UsingTask and never cleared in this class, so from then on every SendTask passes
        /// task on, even when it is null.
        /// </summary>
        bool isUsingTask;
        device_interactive_task task;
        device_interactive_task fromGroupTask;
        public abstract Module Module { get; }
        protected abstract List<OperationInfo> InitOperationInfos();

        /// <summary>
        /// InitOperationInfos runs here, before any derived constructor body, so overrides must not
        /// depend on fields the derived constructor sets.
        /// </summary>
        protected DeviceInteractiveTaskBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.taskInfos = new List<DeviceInteractiveTaskDTO>();
            this.taskMap = new Dictionary<string, SendDeviceInteractiveTaskBase>();
            this.operationInfos = InitOperationInfos();
        }
        public string StrategyKey { get; set; }
        /// <summary>
        /// Rule key and equipment are set together by SetDeviceInfo and handed to each send task.
        /// </summary>
        string ruleKey;
        public equipment_management Equipment { get => equipment; }
        equipment_management equipment;
        /// <summary>
        /// Id of the task produced by the latest SendTask, or null if that send produced none.
        /// </summary>
        string _deviceInteractiveTaskId;
        protected bool HasEquipment { get => equipment != null; }

        /// <summary>
        /// Returns this for chaining; the given options also become the instance's current options.
        /// </summary>
        public DeviceInteractiveTaskBase RegisterTaskInfo(string operation, DeviceInteractiveTaskOptions options, DeviceInteractiveTaskStrategy? strategy = null)
        {
            taskInfos.Add(GenerateTaskInfo(operation, options));
            return this;
        }
        bool isMulitOrder;
        device_task_rule_detail defaultRule;
        DeviceInteractiveTaskOptions options;
        ITaskRelatedData relatedData;
        /// <summary>
        /// This and the setters below only store the value; it reaches the send task at the next
        /// SendTask, which copies it over.
        /// </summary>
        public void SetIsMulitOrder(bool isMulitOrder)
        {
            this.isMulitOrder = isMulitOrder;
        }
        IDeviceTaskIsCanMergeProcess canMergeProcess;
        public void SetCanMergeProcess(IDeviceTaskIsCanMergeProcess canMergeProcess)
        {
            this.canMergeProcess = canMergeProcess;
        }
        /// <summary>The task the next task sent joins the group of (read by its id; sent tasks take it through SetFromGroupTask).</summary>
        public void SetFromGroupTaskId(string taskId)
        {
            this.fromGroupTask = string.IsNullOrEmpty(taskId) ? null : unity.Resolve<global::Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByID<device_interactive_task>(taskId);
        }
        public void SetDefaultRule(device_task_rule_detail defaultRule)
        {
            this.defaultRule = defaultRule;
        }
        /// <summary>
        /// A different task, or null, is stored and turns on isUsingTask; passing the task already
        /// stored changes nothing. Passing null therefore makes later sends hand a null task to the
        /// send task.
        /// </summary>
        public void UsingTask(device_interactive_task task)
        {
            if (task == null || this.task != task)
            {
                this.task = task;
                isUsingTask = true;
            }
        }
        /// <summary>
        /// Each row is mapped to a DTO and kept beside it in a dictionary, so the same row twice in
        /// the list makes ToDictionary throw. Target fields take invKey's values where set, else
        /// the row's own; e.g. an invKey with only LOC set targets that LOC but keeps the row's LPN
        /// and case. TASK_QTY is the row's full INV_QTY.
        /// </summary>
        public List<DeviceTaskDetailDTO> GenerateTaskDetailDto(List<vinventory> invs, InvKey invKey)
        {
            var dict = invs.ToDictionary(n => n, n => n.Map<vinventory, DeviceTaskDetailDTO>());
            foreach (var item in dict)
            {
                item.Value.TO_LOC = invKey?.LOC ?? item.Value.LOC;
                item.Value.TO_LPN_ID = invKey?.LPN_ID ?? item.Value.LPN_ID;
                item.Value.TO_CASE_ID = invKey?.CASE_ID ?? item.Value.CASE_ID;
                item.Value.TASK_QTY = item.Key.INV_QTY;
            }
            return dict.Values.ToList();
        }

        /// <summary>
        /// LPN rows carry no case, so CASE_ID is DataNull.TheNull and TO_CASE_ID becomes that too
        /// unless invKey gives a case id. The source location is the pallet position and the
        /// quantity is the LPN's INV_QTY.
        /// </summary>
        public List<DeviceTaskDetailDTO> GenerateTaskDetailDto(List<lpn> invs, InvKey invKey)
        {
            var dtos = invs.Select(n => new DeviceTaskDetailDTO()
            {
                LPN_ID = n.LPN_ID,
                LOC = n.PALLET_POSITION,
                TASK_QTY = n.INV_QTY,
                CASE_ID = DataNull.TheNull
            }).ToList();

            foreach (var item in dtos)
            {
                item.TO_LOC = invKey?.LOC ?? item.LOC;
                item.TO_LPN_ID = invKey?.LPN_ID ?? item.LPN_ID;
                item.TO_CASE_ID = invKey?.CASE_ID ?? item.CASE_ID;
            }

            return dtos;
        }


        /// <summary>
        /// Throws a business exception with a localized message naming the location when no
        /// equipment was found.
        /// </summary>
        void CheckHasBindingEquipment(string loc, equipment_management equipment)
        {
            if (equipment is null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有匹配到设备"), C.R("LOC"), loc));
            }
        }

        /// <summary>
        /// When a derived class returns true, every registration is built from the first operation
        /// info. SendTask and MulitOrderComplete then use the last registration whatever operation
        /// they are given.
        /// </summary>
        protected virtual bool IsIgroneOperation => false;

        /// <summary>
        /// Sends the device task registered for the operation (RegisterTaskInfo) with the master
        /// and detail data, through the send task of the module and operation. Nothing is sent
        /// when no task is registered for the operation or there is no data.
        /// </summary>
        public virtual void SendTask<TMaster, TData>(string operation, TMaster master, TData data)
        {
            var taskInfo = GetTaskInfo(operation);
            if (taskInfo == null || IsNoMatchData(data))
            {
                return;
            }
            // Send tasks are cached per module and operation and reused, so these settings are
            // copied onto the shared object on every call.
            var sendTask = GetSendTask(taskInfo);
            sendTask.SetIsMulitOrder(isMulitOrder);
            sendTask.SetCanMergeProcess(canMergeProcess);
            sendTask.SetDefaultRule(defaultRule);
            sendTask.SetDeviceInfo(ruleKey, equipment);
            // Only after UsingTask; otherwise the send task's own task is left as it is.
            if (isUsingTask)
            {
                sendTask.UsingTask(task);
            }
            if (fromGroupTask != null)
            {
                sendTask.SetFromGroupTask(fromGroupTask);
            }
            sendTask.SendTask(taskInfo, master, data);
            // Kept so Task, TaskDetails and ResetToForNewTask refer to this send.
            lastSendTask = sendTask;
            _deviceInteractiveTaskId = sendTask.Task?.DEVICE_INTERACTIVE_TASK_ID;
        }

        /// <summary>
        /// Binds the equipment given, else the equipment at the location (its device location)
        /// or serving the location's passage; throws when the location has none.
        /// </summary>
        public void BindingEquipment(string loc, equipment_management equipment = null)
        {
            if (equipment == null)
            {
                var repo = unity.Resolve<CrudRepositoryBase>();
                // Equipment placed at the location wins; only without it is the location's passage
                // looked up and equipment on that passage taken.
                equipment = repo.Get<equipment_management>(n => n.DEVICE_LOC == loc, true);
                var passage = equipment == null ? repo.GetByID<location>(loc)?.PASSAGE?.ToString() : null;
                if (equipment == null && passage != null)
                {
                    equipment = repo.Get<equipment_management>(n => n.PASSAGE_ID == passage, true);
                }
            }
            CheckHasBindingEquipment(loc, equipment);
            // The equipment's DEVICE_TASK_RULE_ID becomes the rule key handed to send tasks.
            SetDeviceInfo(equipment.DEVICE_TASK_RULE_ID, equipment);
        }
        /// <summary>
        /// As BindingEquipment(loc), counting only the equipment that matches the conditions
        /// (without conditions: as BindingEquipment(loc)).
        /// </summary>
        public void BindingEquipment(string loc, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel equipmentConditions)
        {
            if (equipmentConditions == null)
            {
                BindingEquipment(loc);
                return;
            }
            var repo = unity.Resolve<CrudRepositoryBase>();
            // Conditions filter all equipment first, so both the location and the passage lookups
            // only see equipment that passes them.
            var equipments = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(repo.GetQueryableByQuery<equipment_management>(n => true, true), equipmentConditions, "");
            var equipment = equipments.FirstOrDefault(n => n.DEVICE_LOC == loc);
            var passage = equipment == null ? repo.GetByID<location>(loc)?.PASSAGE?.ToString() : null;
            if (equipment == null && passage != null)
            {
                equipment = equipments.FirstOrDefault(n => n.PASSAGE_ID == passage);
            }
            CheckHasBindingEquipment(loc, equipment);
            SetDeviceInfo(equipment.DEVICE_TASK_RULE_ID, equipment);
        }

        public void SetDeviceInfo(string ruleKey, equipment_management equipment)
        {
            this.ruleKey = ruleKey;
            this.equipment = equipment;
        }
        /// <summary>
        /// Clears registrations only; bound equipment, flags, cached send tasks and the last send
        /// task stay.
        /// </summary>
        public void Reset()
        {
            taskInfos = new List<DeviceInteractiveTaskDTO>();
        }
        /// <summary>
        /// Compares the operation exactly, even when IsIgroneOperation makes GetTaskInfo ignore it.
        /// </summary>
        public bool HasTask(string operation)
        {
            return taskInfos.Any(n => n.OPERATION == operation);
        }

        public device_interactive_task Task => lastSendTask?.Task;
        public List<device_interactive_task_detail> TaskDetails => lastSendTask?.TaskDetails;
        public void ResetToForNewTask()
        {
            if (lastSendTask is null) return;
            lastSendTask.ResetToForNewTask();
        }
        public string DeviceInteractiveTaskId => _deviceInteractiveTaskId;
        /// <summary>
        /// Recalculates the registered operation's send task with the task from UsingTask if any,
        /// else the send task's current task. Returns without action when the operation is not
        /// registered or neither task exists.
        /// </summary>
        public void MulitOrderComplete(string operation)
        {
            var taskInfo = GetTaskInfo(operation);
            if (taskInfo is null) return;
            var sendTask = GetSendTask(taskInfo);
            if (sendTask is null) return;
            if (task is null && sendTask.Task is null) return;
            //重算任务
            sendTask.RecalcTask(taskInfo, task ?? sendTask.Task);
        }

        
        /// <summary>
        /// Null data, or data that is an empty IList such as an empty List, counts as nothing to
        /// send; other empty collections do not.
        /// </summary>
        bool IsNoMatchData<TData>(TData data)
        {
            return data == null || (data is IList && (data as IList).Count == 0);
        }
        /// <summary>
        /// Operation codes; each value is its name, which with the module picks the send task
        /// class "{Operation}Task".
        /// </summary>
        public static class Operator
        {
            public const string New = nameof(New);
            public const string Stockup = nameof(Stockup);
            public const string Allocate = nameof(Allocate);
            public const string Pick = nameof(Pick);
            public const string ReturnLoc = nameof(ReturnLoc);
            public const string RoughcastOutBound = nameof(RoughcastOutBound);
            public const string Carry = nameof(Carry);
            public const string DistributionLineNearby = nameof(DistributionLineNearby);
            public const string Create = nameof(Create);
            public const string PelrirelReceiveRep = nameof(PelrirelReceiveRep);
            public const string RoughcastWarehourseRep = nameof(RoughcastWarehourseRep);
            public const string Edit = nameof(Edit);
            public const string SolnoRenPutaway = nameof(SolnoRenPutaway);
            public const string LightUp = nameof(LightUp);
            public const string LightOff = nameof(LightOff);
            public const string Udf = nameof(Udf);
        }

        /// <summary>
        /// Per operation, the task type and data source written into a registration; a blank
        /// DataSource defers to the options.
        /// </summary>
        protected class OperationInfo
        {
            public string Operation { get; set; }
            public string DataSource { get; set; }
            public string Type { get; set; }
        }
        
        /// <summary>
        /// Names are stored as text in TASK_SOURCE; registrations built here are always Send.
        /// </summary>
        enum TaskSource
        {
            [Description("发送任务")]
            Send,
            [Description("回馈任务")]
            Feedback
        }

        /// <summary>
        /// The key is module and operation joined by a dot. The first request for a key creates the
        /// send task through CommonMethod.MakeInstance with the "Task" suffix, and later requests
        /// return that same instance with its state.
        /// </summary>
        private SendDeviceInteractiveTaskBase GetSendTask(DeviceInteractiveTaskDTO taskInfo)
        {
            var key = taskInfo.MODULE + "." + taskInfo.OPERATION;
            if (!taskMap.ContainsKey(key))
            {
                LogEx.LogInfo($"SendTask，【{key}】，仓库信息");
                CommonMethod.GetWh(unity);
                taskMap.Add(key, CommonMethod.MakeInstance<SendDeviceInteractiveTaskBase>("Task", key, string.Empty, unity));
            }
            return taskMap[key];
        }

        /// <summary>
        /// Null when nothing is registered for the operation, or nothing at all in ignore mode,
        /// which makes SendTask and MulitOrderComplete return early.
        /// </summary>
        private DeviceInteractiveTaskDTO GetTaskInfo(string operation)
        {
            DeviceInteractiveTaskDTO taskInfo = null;
            //如果是不关心实际动作，取列表中，最后的动作
            if (IsIgroneOperation)
            {
                taskInfo = taskInfos.LastOrDefault();
            }
            else
            {
                //取动作
                taskInfo = taskInfos.LastOrDefault(n => n.OPERATION == operation);
            }
            return taskInfo;
        }

        /// <summary>
        /// Without an operation info for the operation, its name is used as both TASK_TYPE and
        /// OPERATION. In ignore mode the first operation info is always used, and First throws when
        /// the derived class supplied none.
        /// </summary>
        private DeviceInteractiveTaskDTO GenerateTaskInfo(string operation, DeviceInteractiveTaskOptions options)
        {
            options = options ?? new DeviceInteractiveTaskOptions();
            this.options = options;
            var odInfo = operationInfos.FirstOrDefault(n => n.Operation == operation);
            //不关心动作。将转变成第一项动作
            if (IsIgroneOperation)
            {
                odInfo = operationInfos.First();
            }
            DeviceInteractiveTaskDTO taskInfo = new DeviceInteractiveTaskDTO
            {
                MODULE = Module.ToString(),
                TASK_TYPE = odInfo?.Type ?? operation,
                OPERATION = odInfo?.Operation ?? operation,
                DATE_SOURCE = string.IsNullOrWhiteSpace(odInfo?.DataSource) ? options.DataSource : odInfo?.DataSource,
                EXECUTE_NUMBER = 0,
                PRIORITY = options.Priority ?? 0,
                TASK_SOURCE = TaskSource.Send.ToString(),
                Udf = options.Udf,
                DetailUdf = options.DetailUdf,
                TaskDetailFromInfo = options.TaskDetailFromInfo,
                IsMatchTaskId = options.IsMatchTaskId,
                IsUdfLpn = options.IsUdfLpn
            };
            // DATE_SOURCE becomes empty rather than null when neither the operation info nor the
            // options give a data source.
            taskInfo.DATE_SOURCE = taskInfo.DATE_SOURCE ?? string.Empty;
            return taskInfo;
        }
    }
}
