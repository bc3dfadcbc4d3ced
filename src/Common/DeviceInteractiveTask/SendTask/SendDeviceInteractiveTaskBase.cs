/*
 * Builds device interactive task headers and their detail rows from a master record and its detail
 * data, and keeps the task being built as shared state: the current task, its order IDs, its
 * details, and detail lists keyed by task ID. Subclasses supply the validity check, order info and
 * detail generation, and tune behavior through virtual hooks such as FillTask, HasPutawayPortLoc
 * and GetLpnTaskType. Callers configure an instance through the setters, adopt an existing task
 * with UsingTask, or clear state with ResetToForNewTask before a new one. RecalcTask rolls detail
 * values up onto the header, fills type and putaway port for new tasks, and records a creation
 * event. IsTaskCanMerge decides whether a newly generated task may join the current one.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Microsoft.Extensions.Configuration;
    using Newtonsoft.Json;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.BaseClass.Service.Select;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.Reflection;
    using Quantum.FrameWorkCore.Tools.ToolsEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Logic;
    using SCM.WMS7.DTO.PackMaterial;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.DTO.QueryParameter;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Common.Processor;
    using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor;
    using SCM.WMS7.Service.Common.Processor.TaskFitThresholdProcessor;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.mqseviceAccess;
    using SCM.WMS7.Service.Tools;

    public abstract partial class SendDeviceInteractiveTaskBase
    {
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork;

        /// <summary>
        /// Order IDs covered by the current task: UsingTask fills this by splitting the task's
        /// comma-separated ORDER_ID, and ResetToForNewTask replaces it with an empty list.
        /// </summary>
        private List<string> orderIds;
        /// <summary>
        /// Current task; while null, AllTaskDetails hands out a throwaway empty list and
        /// IsTaskCanMerge refuses every merge.
        /// </summary>
        private device_interactive_task task;
        /// <summary>
        /// Created on the first read of Repo, and that same instance is returned on every later
        /// read.
        /// </summary>
        private Lazy<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase> repo;

        private string ruleKey;
        /// <summary>
        /// Set together with ruleKey by SetDeviceInfo; SetPutawayPortLoc reads its EXECUTION_WAY
        /// and EQUIPMENT_TYPE, so it must be set before a new task is recalculated by a subclass
        /// whose HasPutawayPortLoc returns true.
        /// </summary>
        private equipment_management equipment;

        private string _deviceInteractiveTaskId;

        protected Quantum.Framework.IWmsWorkContext unity;

        private device_interactive_task fromGroupTask;

        protected readonly ILocationManager locationManager;

        private List<device_interactive_task_detail> taskDetails;

        /// <summary>
        /// Detail lists keyed by DEVICE_INTERACTIVE_TASK_ID; ResetToForNewTask does not clear this,
        /// so lists of earlier tasks stay under their IDs.
        /// </summary>
        private Dictionary<string, List<device_interactive_task_detail>> allTaskDetails;

        private SCM.WMS7.Model.Models.device_task_rule_detail defaultRule;

        /// <summary>
        /// Optional extra merge rule; when null, IsTaskCanMerge skips the custom check.
        /// </summary>
        private SCM.WMS7.Service.Common.Processor.IDeviceTaskIsCanMergeProcess canMergeProcess;

        private bool isMulitOrder;

        /// <summary>
        /// 当前操作数据有效性键，根据不同类型实现
        /// </summary>
        protected abstract bool IsValid<TMaster, TData>(TMaster master, TData data);

        protected abstract OrderInfo GetOrderInfo<TMaster>(TMaster master);

        /// <summary>
        /// 生成任务明细
        /// </summary>
        protected abstract List<device_interactive_task_detail> GenerateDetails<TData>(TData data);

        /// <summary>
        /// Returns the same list instance for the current task's ID and adds an empty entry on
        /// first access. Example: the first read for ID "T1" stores "T1"→[] and returns it, and
        /// later reads return that list. With no current task, a new list is returned each time, so
        /// items added to it are not kept.
        /// </summary>
        public List<device_interactive_task_detail> AllTaskDetails
        {
            get
            {
                if (this.task == null)
                {
                    return new List<device_interactive_task_detail>();
                }

                if (!this.allTaskDetails.ContainsKey(this.task.DEVICE_INTERACTIVE_TASK_ID))
                {
                    this.allTaskDetails.Add(this.task.DEVICE_INTERACTIVE_TASK_ID, new List<device_interactive_task_detail>());
                }

                return this.allTaskDetails[this.task.DEVICE_INTERACTIVE_TASK_ID];
            }
        }

        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase Repo
        {
            get
            {
                return this.repo.Value;
            }
        }

        /// <summary>
        /// 设置多订单操作
        /// </summary>
        public void SetIsMulitOrder(bool isMulitOrder)
        {
            this.isMulitOrder = isMulitOrder;
        }

        public void SetCanMergeProcess(SCM.WMS7.Service.Common.Processor.IDeviceTaskIsCanMergeProcess canMergeProcess)
        {
            this.canMergeProcess = canMergeProcess;
        }

        public void SetDefaultRule(SCM.WMS7.Model.Models.device_task_rule_detail defaultRule)
        {
            this.defaultRule = defaultRule;
        }

        /// <summary>
        /// 新建新的任务所需的状态恢复
        /// </summary>
        public void ResetToForNewTask()
        {
            // Clears only per-task state; equipment, rules and the merge process stay as
            // configured.
            this.orderIds = new List<string>();
            this.task = null;
            this.taskDetails = null;
        }

        public void RecalcTask(DeviceInteractiveTaskDTO taskInfo, device_interactive_task task)
        {
            // Always treated as a new task, and the details are looked up by the ID of the stored
            // current task, not by the ID of the task argument.
            this.RecalcTask(true, taskInfo, task, this.AllTaskDetails);
        }

        /// <summary>
        /// Detail values are rolled up onto the header before anything else, and SaveMessage runs
        /// last, so the logged event sees the final header fields.
        /// </summary>
        private void RecalcTask(bool isNewTask, DeviceInteractiveTaskDTO taskInfo, device_interactive_task task, List<device_interactive_task_detail> details)
        {
            this.FillLpnLoc(task, details);
            if (isNewTask)
            {
                this.FillDataInfo(taskInfo, task, details);
                this.AdditionProcessor(taskInfo, task, details);
            }

            this.SaveMessage(task, details);
        }

        private void FillDataInfo(DeviceInteractiveTaskDTO taskInfo, device_interactive_task task, List<device_interactive_task_detail> details)
        {
            this.SetDeviceTaskType(taskInfo, task, details);

            this.SetPutawayPortLoc(task, details);
        }

        /// <summary>
        /// Sets PUTAWAY_PORT_LOC only when a subclass opts in and the equipment matches both codes
        /// checked below. The location registered for the task supplies a LOC_GROUP: that group's
        /// pick route position is used when it has one, and otherwise the group itself. Example:
        /// group "G1" with no route position gives "G1". A missing location or an empty group
        /// leaves the task as it was.
        /// </summary>
        private void SetPutawayPortLoc(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            if (!this.HasPutawayPortLoc())
            {
                return;
            }

            if (this.equipment.EXECUTION_WAY != "70")
            {
                return;
            }

            if (this.equipment.EQUIPMENT_TYPE != "100")
            {
                return;
            }

            CacheLocationData cacheLoc = this.RegisterLoction(task, details);

            location loc = cacheLoc.GetLocation();
            if (string.IsNullOrEmpty(loc?.LOC_GROUP))
            {
                return;
            }

            location_pick_route pick = cacheLoc.GetLocGroupRoute(loc.LOC_GROUP);
            task.PUTAWAY_PORT_LOC = string.IsNullOrEmpty(pick?.PICK_ROUTE_POSITION) ? loc.LOC_GROUP : pick.PICK_ROUTE_POSITION;
        }

        private void SetDeviceTaskType(DeviceInteractiveTaskDTO taskInfo, device_interactive_task task, List<device_interactive_task_detail> details)
        {
            this.SetLpnTaskType(taskInfo, task, details);
        }

        /// <summary>
        /// Defaults to false; UdfTask returns true, with OnlyOne from GetLpnTaskType.
        /// </summary>
        protected virtual bool HasLpnTaskType()
        {
            return false;
        }

        /// <summary>
        /// 设置待上架料箱口
        /// </summary>
        protected virtual bool HasPutawayPortLoc()
        {
            return false;
        }

        protected virtual DeviceDetailTaskType GetLpnTaskType()
        {
            return default(DeviceDetailTaskType);
        }

        /// <summary>
        /// Rejects a merge when there is no current task or when the device types differ.
        /// </summary>
        private bool IsTaskCanMerge(device_interactive_task newTask)
        {
            if (this.task == null)
            {
                return false;
            }

            // 属性匹配规则
            if (this.task.DEVICE_TYPE != newTask.DEVICE_TYPE)
            {
                return false;
            }

            // Shipping ports are compared only when either side has one, so null and empty count
            // as the same. Example: current "P1" and new null is rejected, while both empty goes
            // on to the next checks.
            if (!string.IsNullOrEmpty(this.task.SHIPPING_PORT_LOC) || !string.IsNullOrEmpty(newTask.SHIPPING_PORT_LOC))
            {
                if (newTask.SHIPPING_PORT_LOC != this.task.SHIPPING_PORT_LOC)
                {
                    return false;
                }
            }

            // 自定义能否合并检查
            if (this.canMergeProcess != null && !this.canMergeProcess.IsCanMerge(this.task, newTask))
            {
                return false;
            }

            // After the custom check, a merge is allowed only when both tasks wait for history
            // dispatch or both use the Standard execute mode; every other case is rejected.
            if (this.task.EXECUTE_STATUS == DeviceExcuteStatus.WaitHistoryDispatch.Ordinal() && newTask.EXECUTE_STATUS == DeviceExcuteStatus.WaitHistoryDispatch.Ordinal())
            {
                return true;
            }

            if (this.task.TASK_EXECUTE_MODE == TaskExecuteMode.Standard.OrdinalCode() && newTask.TASK_EXECUTE_MODE == TaskExecuteMode.Standard.OrdinalCode())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the DTO to a task and starts it as Open at version 0, tagged with the current
        /// transaction ID. A null orderId becomes an empty string. UDF values are copied with the
        /// "DIT_" prefix. Equipment info, the subclass FillTask and the shipping port are then
        /// applied in that order. AutoFillModelData runs last, so the system default fields are
        /// filled after all other values are set.
        /// </summary>
        private device_interactive_task GenerateTask<TMaster, TData>(DeviceInteractiveTaskDTO taskInfo, TMaster master, TData data, OrderInfo orderInfo, string orderId, BaseService baseService)
        {
            device_interactive_task task = WmsAutoMapper.Mapper.Map<DeviceInteractiveTaskDTO, device_interactive_task>(taskInfo);
            task.EXECUTE_STATUS = ExecuteStatus.Open.Ordinal();

            // 订单信息
            task.ORDER_ID = orderId ?? string.Empty;
            task.EXTERNAL_ORDER_ID = orderInfo.ExternalOrderId;

            task.VERSION = 0;
            task.TRANSACTION_ID = LogEx.GetTransactionId();

            // 若存在 UDF 字段则赋值到任务
            if (taskInfo.Udf != null)
            {
                AutoMapper.Extend(task, taskInfo.Udf, "DIT_");
            }

            this.FillEqumentInfo(task);
            this.FillTask(master, task);
            this.AssignShippingPortLoc(task, data, orderInfo);

            // 添加系统默认属性
            baseService.AutoFillModelData(task);
            return task;
        }

        /// <summary>
        /// Handles LPN_ID, LOC and TO_LOC in the same way: empty values become DataNull.TheNull
        /// before the distinct values are counted, and the header gets a value only when exactly
        /// one distinct value exists. Example: LPNs "A","A" set task.LPN_ID to "A"; "A","" give two
        /// values and leave the header unchanged; all empty gives DataNull.TheNull.
        /// </summary>
        private void FillLpnLoc(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            // 当明细中存在多条则不进行归纳设置
            // 明细不存在则不处理主信息
            if (details.IsEmpty())
            {
                return;
            }

            List<string> lpns = details.Select(a => string.IsNullOrEmpty(a.LPN_ID) ? DataNull.TheNull : a.LPN_ID).Distinct().ToList();
            if (lpns.Count == 1)
            {
                task.LPN_ID = lpns.First();
            }

            List<string> locs = details.Select(a => string.IsNullOrEmpty(a.LOC) ? DataNull.TheNull : a.LOC).Distinct().ToList();
            if (locs.Count == 1)
            {
                task.LOC = locs.First();
            }

            List<string> toLocs = details.Select(a => string.IsNullOrEmpty(a.TO_LOC) ? DataNull.TheNull : a.TO_LOC).Distinct().ToList();
            if (toLocs.Count == 1)
            {
                task.TO_LOC = toLocs.First();
            }
        }

        public void SetFromGroupTask(device_interactive_task fromGroupTask)
        {
            this.fromGroupTask = fromGroupTask;
        }

        /// <summary>
        /// The default copies the master's matching values onto the task; UdfTask overrides this to
        /// validate and default the mode fields first.
        /// </summary>
        protected virtual void FillTask<TMaster>(TMaster master, device_interactive_task task)
        {
            AutoMapper.Extend(task, master);
        }

        /// <summary>
        /// Maps the task and its details to a query DTO and adds the warehouse GID from the work
        /// context. The DEVICE_TASK_CREATE code is registered first, and the log is written only
        /// when MessageTool then reports a registered post event log.
        /// </summary>
        private void SaveMessage(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            DeviceInterActiveTaskQueryDTO taskQuery = WmsAutoMapper.Mapper.Map<device_interactive_task, DeviceInterActiveTaskQueryDTO>(task);
            taskQuery.Details = WmsAutoMapper.Mapper.Map<List<device_interactive_task_detail>, List<DeviceInterActiveTaskDetailQueryDTO>>(details);
            taskQuery.WH_GID = CommonMethod.GetWhGid(this.unity);

            // 注册事件日志记录
            MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.DEVICE_TASK_CREATE);
            if (MessageTool.IsRegisterPostStandardEventLog)
            {
                MessageTool.SaveStandardPostEventLog(taskQuery, null, "DeviceTask");
            }
        }

        /// <summary>
        /// Adopts an existing task. Example: ORDER_ID "A,B" gives orderIds ["A","B"]. A null task
        /// or an empty ORDER_ID leaves orderIds as they were.
        /// </summary>
        public void UsingTask(device_interactive_task task)
        {
            this.task = task;
            if (task != null && !string.IsNullOrEmpty(task.ORDER_ID))
            {
                this.orderIds = task.ORDER_ID.Split(',').ToList();
            }
        }

        public void SetDeviceInfo(string ruleKey, equipment_management equipment)
        {
            this.ruleKey = ruleKey;
            this.equipment = equipment;
        }

        public string DeviceInteractiveTaskId => this._deviceInteractiveTaskId;

        /// <summary>
        /// Maps the primary and detail-key roles to the ORDER_ID and ORDER_LINE_ID properties of
        /// the detail type, read through the cached reflection lookup.
        /// </summary>
        private Dictionary<SCM.WMS7.Service.Common.Processor.DataDefaultProcessor.TableProperty, PropertyInfo> BuildPropertyInfo()
        {
            Type taskDetailType = typeof(device_interactive_task_detail);
            return new Dictionary<SCM.WMS7.Service.Common.Processor.DataDefaultProcessor.TableProperty, PropertyInfo>
            {
                { SCM.WMS7.Service.Common.Processor.DataDefaultProcessor.TableProperty.PrimaryField, ReflectionTool.GetPropertyInfoFromCache(taskDetailType, nameof(device_interactive_task_detail.ORDER_ID)) },
                { SCM.WMS7.Service.Common.Processor.DataDefaultProcessor.TableProperty.PrimaryDetailField, ReflectionTool.GetPropertyInfoFromCache(taskDetailType, nameof(device_interactive_task_detail.ORDER_LINE_ID)) },
            };
        }

        public device_interactive_task Task => this.task;

        public List<device_interactive_task_detail> TaskDetails => this.taskDetails;

        /// <summary>
        /// The current task's shipping port wins when set; otherwise the location manager resolves
        /// a putdown port for the given location.
        /// </summary>
        protected string GetOutboundPortLoc(string loc)
        {
            string shippingPortLoc = this.Task?.SHIPPING_PORT_LOC;
            if (!string.IsNullOrEmpty(shippingPortLoc))
            {
                return shippingPortLoc;
            }

            return this.locationManager.GetPutdownPortLoc(loc);
        }

        protected virtual bool IsAssignShippingPortNoLimit
        {
            get
            {
                return false;
            }
        }
    }
}
