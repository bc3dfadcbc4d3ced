/*
 * Builds device interaction task headers and their detail rows from order data, and can merge
 * several sends into one header. A derived class supplies validation, order info and detail
 * generation. Setters such as SetDeviceInfo, SetDefaultRule, SetCanMergeProcess, SetIsMulitOrder
 * and UsingTask configure an instance before SendTask or SendComtainerTask is called. Between
 * calls the instance keeps the current task, the order IDs merged into it and its details, so
 * consecutive sends can extend one header until ResetToForNewTask clears that state. Equipment
 * rules fill modes, priority and field defaults, and each new or merged task ends with a location
 * and LPN refresh and a device-task-create event.
 */
using Dapper;
using FluentFTP.Helpers;
using Quantum.Framework;
using Quantum.Framework.Extend;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using SCM.Contract.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.AutoGenerate;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.AdditionProcessor.LpnProcessor;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.DeviceTaskFinder;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor;
using SCM.WMS7.Service.Common.Processor.RecordFilter;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WmsService.Location;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    using Module = SCM.WMS7.DTO.Enum.Module;

    /// <summary>
    /// Stateful: one instance accumulates one task at a time across SendTask calls, so it should
    /// not be shared between unrelated sends without calling ResetToForNewTask.
    /// </summary>
    public abstract class SendDeviceInteractiveTaskBase
    {
        protected IWmsWorkContext unity;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Distinct order IDs seen since the last reset or UsingTask; used to decide whether an
        /// order is new to the task and how many orders are already listed.
        /// </summary>
        private List<string> orderIds;
        /// <summary>
        /// Current header; null means the next SendTask always creates a new task instead of
        /// merging.
        /// </summary>
        private device_interactive_task task;
        private Lazy<CrudRepositoryBase> repo;
        private string ruleKey;
        private equipment_management equipment;
        /// <summary>
        /// Last task ID written by SendTask, exposed through DeviceInteractiveTaskId;
        /// ResetToForNewTask does not clear it.
        /// </summary>
        private string _deviceInteractiveTaskId;
        private device_interactive_task fromGroupTask;
        protected readonly ILocationManager locationManager;

        /// <summary>The location manager (virtual/physical locations), under the names the send tasks use.</summary>
        protected ILocationManager ExclusiveBusinessHelper => locationManager;

        protected ILocationManager aiyg => locationManager;
        /// <summary>
        /// Details added by the most recent SendTask or SendComtainerTask only, not the whole task.
        /// </summary>
        private List<device_interactive_task_detail> taskDetails;

        /// <summary>
        /// Details of every task built by this instance, keyed by task ID; ResetToForNewTask leaves
        /// it intact, so RecalcTask can still see a task's full detail set.
        /// </summary>
        private Dictionary<string, List<device_interactive_task_detail>> allTaskDetails;

        /// <summary>
        /// Returns the accumulated detail list of the current task, creating an empty entry for its
        /// ID on first access; with no current task it returns a throwaway list, so items added to
        /// it are lost.
        /// </summary>
        public List<device_interactive_task_detail> AllTaskDetails
        {
            get
            {
                if (task == null)
                {
                    return new List<device_interactive_task_detail>();
                }

                if (!allTaskDetails.ContainsKey(task.DEVICE_INTERACTIVE_TASK_ID))
                {
                    allTaskDetails.Add(task.DEVICE_INTERACTIVE_TASK_ID, new List<device_interactive_task_detail>());
                }
                return allTaskDetails[task.DEVICE_INTERACTIVE_TASK_ID];
            }
        }

        protected CrudRepositoryBase Repo
        {
            get { return repo.Value; }
        }

        /// <summary>
        /// The repository is resolved lazily on first use of Repo, while the unit of work and
        /// location manager are resolved immediately.
        /// </summary>
        public SendDeviceInteractiveTaskBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            repo = new Lazy<CrudRepositoryBase>(() => unity.Resolve<CrudRepositoryBase>());
            locationManager = unity.Resolve<ILocationManager>();
            allTaskDetails = new Dictionary<string, List<device_interactive_task_detail>>();
            ResetToForNewTask();
        }

        public void SetIsMulitOrder(bool isMulitOrder)
        {
            this.isMulitOrder = isMulitOrder;
        }

        private bool isMulitOrder;
        private IDeviceTaskIsCanMergeProcess canMergeProcess;

        public void SetCanMergeProcess(IDeviceTaskIsCanMergeProcess canMergeProcess)
        {
            this.canMergeProcess = canMergeProcess;
        }

        private device_task_rule_detail defaultRule;

        public void SetDefaultRule(device_task_rule_detail defaultRule)
        {
            this.defaultRule = defaultRule;
        }

        /// <summary>
        /// Clears the per-task state so the next SendTask cannot merge into the previous task;
        /// equipment, rules and allTaskDetails are kept.
        /// </summary>
        public void ResetToForNewTask()
        {
            orderIds = new List<string>();
            task = null;
            taskDetails = null;
        }

        protected abstract bool IsValid<TMaster, TData>(TMaster master, TData data);

        /// <summary>
        /// 获取订单相关信息
        /// </summary>
        /// <typeparam name="TMaster"></typeparam>
        /// <param name="master"></param>
        /// <returns></returns>
        protected abstract OrderInfo GetOrderInfo<TMaster>(TMaster master);

        /// <summary>
        /// Main path: validate, build a candidate header, either adopt it as a new task or merge
        /// into the current one, then create, fill and insert the details and, unless grouping is
        /// deferred, refresh the task.
        /// </summary>
        public void SendTask<TMaster, TData>(DeviceInteractiveTaskDTO taskInfo, TMaster master, TData data)
        {
            // Invalid input leaves all state untouched, including orderIds.
            if (!this.IsValid(master, data))
            {
                return;
            }

            LogEx.LogInfo("SendTask仓库信息");
            var wh = CommonMethod.GetWh(unity);

            var orderInfo = GetOrderInfo(master);
            var orderId = orderInfo.OrderId;
            bool isNewOrderInTask = false;
            // The order counts as new only if it is absent from every order seen since the last
            // reset, not just from the current task.
            if (!orderIds.Contains(orderId))
            {
                orderIds.Add(orderId);
                isNewOrderInTask = true;
            }

            BaseService baseService = new BaseService();
            // The candidate is fully built even when it ends up merged; it is still needed to
            // compare device type, shipping port and modes in IsTaskCanMerge.
            var newTask = GenerateTask(taskInfo, master, data, orderInfo, orderId, baseService);

            if (task == null || !IsTaskCanMerge(newTask))
            {
                task = newTask;
                NextNumGenService numGenService = unity.Resolve<NextNumGenService>();
                // A task ID is generated only for new tasks; merged sends reuse the current ID,
                // which the details below take.
                task.DEVICE_INTERACTIVE_TASK_ID = numGenService.GenNextNumStr(NextNumGenService.DEVICE_INTERACTIVE_TASK, CommonMethod.GetWh(unity));
                unitOfWork.Insert(task);
            }
            else
            {
                // Only the first ten distinct orders are appended to ORDER_ID; for example the
                // eleventh new order makes Count 11, so its ID is not added to the header although
                // its details still join the task.
                if (isNewOrderInTask && orderIds.Count <= 10)
                {
                    task.ORDER_ID = task.ORDER_ID + "," + orderId;
                    if (!string.IsNullOrEmpty(orderInfo.ExternalOrderId))
                    {
                        task.EXTERNAL_ORDER_ID = task.EXTERNAL_ORDER_ID + "," + orderInfo.ExternalOrderId;
                    }
                }
            }

            var details = GenerateDetails(data);

            // Added before the loop fills them, but the list holds the same objects, so
            // AllTaskDetails sees the filled values.
            AllTaskDetails.AddRange(details);
            foreach (var d in details)
            {
                d.EXECUTE_STATUS = ExecuteStatus.Open.Ordinal();
                d.GUID = CommonMethod.GenerateGUID();
                d.DEVICE_INTERACTIVE_TASK_ID = task.DEVICE_INTERACTIVE_TASK_ID;
                // The detail location is converted to the physical location from its LPN and
                // stored location.
                d.LOC = locationManager.GetPhysicsLoc(d.LPN_ID, d.LOC);
                if (d.ORDER_ID == null)
                {
                    d.ORDER_ID = string.Empty;
                }

                // Extra detail fields from the DTO are copied before AutoFillModelData and rule
                // defaults, so those later steps see them.
                if (taskInfo.TaskDetailFromInfo != null)
                {
                    AutoMapper.Extend(d, taskInfo.TaskDetailFromInfo);
                }
                if (taskInfo.DetailUdf != null)
                {
                    AutoMapper.Extend(d, taskInfo.DetailUdf, "DITD_");
                }
                baseService.AutoFillModelData(d);

                // Uses the current task's MODULE, so task must already be set, which the branch
                // above guarantees.
                FillDefaultDataInfo(d);
            }

            // Each ITaskData item in an enumerable data argument is told the equipment and the
            // task ID it was matched to; non-enumerable data is skipped.
            if (equipment != null || taskInfo.IsMatchTaskId)
            {
                if (data is System.Collections.IEnumerable l)
                {
                    foreach (var item in l)
                    {
                        if (item is ITaskData a)
                        {
                            a.SetMatchTask(equipment, task.DEVICE_INTERACTIVE_TASK_ID);
                        }
                    }
                }
            }

            // The passage comes from the first detail location registered here; with no usable
            // location PASSAGE becomes null.
            var cacheLocationData = RegisterLoction(task, details);

            task.PASSAGE = cacheLocationData.GetLocation()?.PASSAGE;
            
            // Adds to the running total so a merged task sums quantities across all its sends.
            task.TOTAL_TASK_QTY += details.Sum(n => n.TASK_QTY);
            unitOfWork.Insert(details);
            _deviceInteractiveTaskId = task?.DEVICE_INTERACTIVE_TASK_ID;
            taskDetails = details;
            // True only when this send created the task; a merged send reuses the older object.
            bool isNewTask = ReferenceEquals(task, newTask);

            // Since && binds tighter than ||, the refresh runs for single-order sends, or for
            // multi-order sends only when a merge process exists and does not group for a new
            // task; otherwise the caller is expected to call the public RecalcTask later.
            if (!isMulitOrder || canMergeProcess != null && !canMergeProcess.IsGroupForNewTask)
            {
                RecalcTask(isNewTask, taskInfo, task, details);
            }
        }

        /// <summary>
        /// Treats the task as new and uses all details collected for the current task, so a
        /// deferred multi-order task gets its type, putaway port, LPN processing and event over the
        /// full detail set.
        /// </summary>
        public void RecalcTask(DeviceInteractiveTaskDTO taskInfo, device_interactive_task task)
        {
            RecalcTask(true, taskInfo, task, AllTaskDetails);
        }

        /// <summary>
        /// Order matters: LPN and location are set first, the type and putaway port steps and the
        /// LPN processor run only for new tasks, and the event is saved last with the final values.
        /// </summary>
        private void RecalcTask(bool isNewTask, DeviceInteractiveTaskDTO taskInfo, device_interactive_task task,
            List<device_interactive_task_detail> details)
        {            
            FillLpnLoc(task, details);            

            if (isNewTask)
            {
                FillDataInfo(taskInfo, task, details);
                AdditionProcessor(taskInfo, task, details);
            }

            SaveMessage(task, details);
        }

        /// <summary>
        /// 需要获取下架口信息
        /// </summary>
        /// <returns></returns>
        protected virtual bool HasPutawayPortLoc()
        {
            return false;
        }

        /// <summary>
        /// 是否分配出货口不再限制，不用考虑订单
        /// </summary>
        protected virtual bool IsAssignShippingPortNoLimit { get; } = false;

        /// <summary>
        /// 需要获取Lpn任务类型
        /// </summary>
        /// <returns></returns>
        protected virtual bool HasLpnTaskType()
        {
            return false;
        }

        protected virtual DeviceDetailTaskType GetLpnTaskType()
        {
            return DeviceDetailTaskType.Default;
        }

        private void FillDataInfo(DeviceInteractiveTaskDTO taskInfo, device_interactive_task task, List<device_interactive_task_detail> details)
        {
            SetDeviceTaskType(taskInfo, task, details);
            SetPutawayPortLoc(task, details);
        }

        private void SetPutawayPortLoc(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            if (!HasPutawayPortLoc())
            {
                return;
            }

            // Only this one equipment execution way and type combination gets a putaway port;
            // equipment must be set, since its fields are read directly.
            if (equipment.EXECUTION_WAY != "70" || equipment.EQUIPMENT_TYPE != "100")
            {
                return;
            }

            var cachedLocationData = RegisterLoction(task, details);
            var loc = cachedLocationData.GetLocation();
            if (string.IsNullOrEmpty(loc?.LOC_GROUP))
            {
                return;
            }

            var locGroupRoute = cachedLocationData.GetLocGroupRoute(loc.LOC_GROUP);
            // Uses the pick route position of the location's group when it has one, else the group
            // code itself.
            task.PUTAWAY_PORT_LOC = string.IsNullOrEmpty(locGroupRoute?.PICK_ROUTE_POSITION) ? loc.LOC_GROUP : locGroupRoute.PICK_ROUTE_POSITION;
        }

        /// <summary>
        /// Inventory move tasks key the lookup on the first non-empty TO_LOC, other tasks on the
        /// first non-empty LOC; if none exists null is registered.
        /// </summary>
        private CacheLocationData RegisterLoction(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            var cacheLocationData = unity.Resolve<CacheLocationData>();

            if (task.MODULE == Module.Inventory.Code() && task.TASK_TYPE == DeviceTaskType.Move.Code())
            {
                cacheLocationData.Register(details.FirstOrDefault(n => !string.IsNullOrEmpty(n.TO_LOC))?.TO_LOC);
            }
            else
            {
                cacheLocationData.Register(details.FirstOrDefault(n => !string.IsNullOrEmpty(n.LOC))?.LOC);
            }

            return cacheLocationData;
        }

        private void SetDeviceTaskType(DeviceInteractiveTaskDTO taskInfo, device_interactive_task task, List<device_interactive_task_detail> details)
        {
            SetLpnTaskType(taskInfo, task, details);
        }

        private void SetLpnTaskType(DeviceInteractiveTaskDTO taskInfo, device_interactive_task task, List<device_interactive_task_detail> details)
        {
            if (!HasLpnTaskType())
            {
                return;
            }

            // A type is set only when every detail shares one LPN that is not blank; two different
            // LPNs or an empty one leave DEVICE_TASK_TYPE unchanged.
            var lpnIds = details.Select(n => n.LPN_ID).Distinct().ToList();
            if (lpnIds.Count != 1 || string.IsNullOrEmpty(lpnIds.First().GetRealString()))
            {
                return;
            }

            // For user-defined LPNs, the LPN must resolve through the LPN service or no type is
            // set.
            if (taskInfo.IsUdfLpn)
            {
                var lpnService = unity.Resolve<ILpnService>();
                lpnService.Init(lpnIds.First());
                if (lpnService.Lpn == null)
                {
                    return;
                }
            }

            task.DEVICE_TASK_TYPE = GetLpnTaskType().Code();
        }

        private void AdditionProcessor(DeviceInteractiveTaskDTO taskInfo, device_interactive_task task, List<device_interactive_task_detail> details)
        {
            // details must be non-empty here, since First throws on an empty list; only the first
            // detail's LPN is passed to the processor.
            var first = details.First();
            string lpnId = first.GetLpnId();

            unity.Resolve<IDeviceLpnProcessor>().Start(task, lpnId);
        }

        /// <summary>
        /// Headers merge only with the same device type, the same shipping port whenever either has
        /// one, approval by the optional merge process, and both waiting to merge or both in merge
        /// execute mode.
        /// </summary>
        private bool IsTaskCanMerge(device_interactive_task newTask)
        {
            if (task == null)
            {
                return false;
            }
            if (task.DEVICE_TYPE != newTask.DEVICE_TYPE)
            {
                return false;
            }
            // Two empty or null ports pass; an empty port against a set one fails, and so do two
            // different set ports.
            if (!string.IsNullOrEmpty(task.SHIPPING_PORT_LOC) || !string.IsNullOrEmpty(newTask.SHIPPING_PORT_LOC))
            {
                if (newTask.SHIPPING_PORT_LOC != task.SHIPPING_PORT_LOC)
                {
                    return false;
                }
            }

            if (canMergeProcess != null)
            {
                if (!canMergeProcess.IsCanMerge(task, newTask))
                {
                    return false;
                }
            }

            if (task.EXECUTE_STATUS == DeviceExcuteStatus.WaitMerge.Ordinal()
                && newTask.EXECUTE_STATUS == DeviceExcuteStatus.WaitMerge.Ordinal())
            {
                return true;
            }
            if (task.TASK_EXECUTE_MODE == TaskExecuteMode.Merge.OrdinalCode()
                && newTask.TASK_EXECUTE_MODE == TaskExecuteMode.Merge.OrdinalCode())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Order matters: equipment info first, then FillTask copies master fields that can
        /// override it, then the shipping port step, which reads MODULE and ORDER_ID, and finally
        /// AutoFillModelData.
        /// </summary>
        private device_interactive_task GenerateTask<TMaster, TData>(DeviceInteractiveTaskDTO taskInfo, TMaster master, TData data, OrderInfo orderInfo, string orderId, BaseService baseService)
        {
            var task = WmsAutoMapper.Mapper.Map<DeviceInteractiveTaskDTO, device_interactive_task>(taskInfo);
            task.EXECUTE_STATUS = ExecuteStatus.Open.Ordinal();
            task.ORDER_ID = orderId ?? string.Empty;
            task.EXTERNAL_ORDER_ID = orderInfo.ExternalOrderId;
            task.VERSION = 0;
            task.TRANSACTION_ID = LogEx.GetTransactionId();

            if (taskInfo.Udf != null)
            {
                AutoMapper.Extend(task, taskInfo.Udf, "DIT_");
            }

            FillEqumentInfo(task);
            FillTask(master, task);
            AssignShippingPortLoc(task, data, orderInfo);
            baseService.AutoFillModelData(task);

            return task;
        }

        private void FillEqumentInfo(device_interactive_task task)
        {
            // Without equipment set through SetDeviceInfo, no device type, rule key or modes are
            // filled.
            if (equipment == null)
            {
                return;
            }

            task.DEVICE_TYPE = equipment.EQUIPMENT_CODE;
            task.EQUIPMENT_TYPE = equipment.EQUIPMENT_TYPE;
            task.DEVICE_OPERATION = equipment.EXECUTION_WAY;

            task.DEVICE_RULE_KEY = ruleKey;

            if (string.IsNullOrEmpty(equipment.DEVICE_TASK_RULE_ID))
            {
                return;
            }

            var deviceTaskRuleRelatedData = unity.Resolve<IDeviceTaskRuleRelatedData>();
            deviceTaskRuleRelatedData.SetActiveOnly();
            // Only active rule details whose MODULE matches the task are registered; the first one
            // found supplies modes and priority.
            deviceTaskRuleRelatedData.Register(equipment.DEVICE_TASK_RULE_ID, n => n.MODULE == task.MODULE);
            var detail = deviceTaskRuleRelatedData.GetDetails().FirstOrDefault();
            if (detail == null)
            {
                // With no matching rule detail, the default rule supplies the three modes but no
                // priority; with neither, the modes stay as mapped from the DTO.
                if (defaultRule == null)
                {
                    return;
                }

                task.TASK_PUSH_MODE = defaultRule.TASK_PUSH_MODE;
                task.TASK_ISSUED_MODE = defaultRule.TASK_ISSUED_MODE;
                task.TASK_EXECUTE_MODE = defaultRule.TASK_EXECUTE_MODE;
                return;
            }
            // A priority from the DTO or master is kept if positive; only null, zero or negative
            // is replaced by the rule priority.
            if (task.PRIORITY.GetValueOrDefault() <= 0)
            {
                if (detail.TASK_PRIORITY.HasValue)
                {
                    task.PRIORITY = Convert.ToInt32(detail.TASK_PRIORITY.Value);
                }
            }

            task.TASK_PUSH_MODE = detail.TASK_PUSH_MODE;
            task.TASK_ISSUED_MODE = detail.TASK_ISSUED_MODE;
            task.TASK_EXECUTE_MODE = detail.TASK_EXECUTE_MODE;
        }

        protected abstract List<device_interactive_task_detail> GenerateDetails<TData>(TData data);

        /// <summary>
        /// Applies field defaults from the equipment rule to one detail, using the table provider
        /// registered under the task module; with no provider or no defaults nothing changes.
        /// </summary>
        private void FillDefaultDataInfo(device_interactive_task_detail d)
        {
            if (equipment == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(equipment.DEVICE_TASK_RULE_ID))
            {
                return;
            }

            var deviceTaskRuleRelatedData = unity.Resolve<IDeviceTaskRuleRelatedData>();

            deviceTaskRuleRelatedData.SetActiveOnly();
            deviceTaskRuleRelatedData.Register(equipment.DEVICE_TASK_RULE_ID, n => n.MODULE == task.MODULE);
            var defaults = deviceTaskRuleRelatedData.GetDetailDataDefaults();
            if (defaults.IsEmpty())
            {
                return;
            }

            // Exceptions inside are logged and swallowed, so a failing default never stops the
            // send; the detail keeps whatever was set before the failure.
            if (unity.IsRegistered<ITableDataProvide>(new KeyParameter(task.MODULE)))
            {
                try
                {
                    var table = unity.Resolve<ITableDataProvide>(new KeyParameter(task.MODULE));
                    var dataDefaultProcessor = unity.Resolve<IDataDefaultProcessor>();
                    table.InitDefaultData(d);
                    table.InitPropertyInfo(BuildPropertyInfo());
                    dataDefaultProcessor.InitDataRegister(table);
                    dataDefaultProcessor.InitRule(defaults.Select(s => new DataDefaultConfigSetting
                    {
                        CONSTRAINTS_ID = s.CONSTRAINTS_ID,
                        DEFAULT_VALUE = s.FIXED_DEFAULT_VALUE,
                        FIELD = s.FIELD,
                        FROM_FIELD = s.FROM_FIELD,
                        FROM_TABLE = s.FROM_TABLE_NAME_SC,
                        TABLE = s.TABLE_NAME,
                        IS_MUST_EVALUATION = s.IS_MUST_EVALUATION
                    }).ToList());
                    dataDefaultProcessor.SetDataDefault(d);
                }
                catch (Exception e)
                {
                    LogEx.LogFullException("数据默认错误:", e);
                }
            }
        }

        /// <summary>
        /// Tells the table provider that ORDER_ID is the primary field and ORDER_LINE_ID the
        /// primary detail field of a detail row.
        /// </summary>
        private Dictionary<TableProperty, PropertyInfo> BuildPropertyInfo()
        {
            var detailType = typeof(device_interactive_task_detail);
            return new Dictionary<TableProperty, PropertyInfo>
            {
                {
                    TableProperty.PrimaryField,
                    ReflectionTool.GetPropertyInfoFromCache(detailType, nameof(device_interactive_task_detail.ORDER_ID))
                },
                {
                    TableProperty.PrimaryDetailField,
                    ReflectionTool.GetPropertyInfoFromCache(detailType, nameof(device_interactive_task_detail.ORDER_LINE_ID))
                }
            };
        }

        /// <summary>
        /// Copies LPN, LOC and TO_LOC to the header only when all details agree. Empty values count
        /// as DataNull.TheNull, so details with LPN A and A set A, A and empty leave LPN_ID
        /// unchanged, and two empty ones set DataNull.TheNull.
        /// </summary>
        private void FillLpnLoc(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            if (details.IsEmpty())
            {
                return;
            }

            var lpnIds = details.Select(a => string.IsNullOrEmpty(a.LPN_ID) ? DataNull.TheNull : a.LPN_ID).Distinct().ToList();
            if (lpnIds.Count == 1)
            {
                task.LPN_ID = lpnIds.First();
            }

            var locs = details.Select(a => string.IsNullOrEmpty(a.LOC) ? DataNull.TheNull : a.LOC).Distinct().ToList();
            if (locs.Count == 1)
            {
                task.LOC = locs.First();
            }

            var toLocs = details.Select(a => string.IsNullOrEmpty(a.TO_LOC) ? DataNull.TheNull : a.TO_LOC).Distinct().ToList();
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
        /// Copies matching fields of the master onto the header; derived classes can replace this.
        /// </summary>
        protected virtual void FillTask<TMaster>(TMaster master, device_interactive_task task)
        {
            AutoMapper.Extend<device_interactive_task, TMaster>(task, master, null);
        }

        /// <summary>
        /// The event log is written only if the standard event is registered for posting; otherwise
        /// the mapped data is discarded.
        /// </summary>
        private void SaveMessage(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            var data = WmsAutoMapper.Mapper.Map<device_interactive_task, DeviceInterActiveTaskQueryDTO>(task);
            data.Details = WmsAutoMapper.Mapper.Map<List<device_interactive_task_detail>, List<DeviceInterActiveTaskDetailQueryDTO>>(details);
            data.WH_GID = CommonMethod.GetWhGid(unity);
            MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.DEVICE_TASK_CREATE);
            if (MessageTool.IsRegisterPostStandardEventLog)
                MessageTool.SaveStandardPostEventLog(data, null, "DeviceTask");
        }

        /// <summary>
        /// Resolved from the container on every access rather than cached.
        /// </summary>
        public MessageTool MessageTool
        {
            get
            {
                return unity.Resolve<MessageTool>();
            }
        }

        public device_interactive_task Task
        {
            get { return task; }
        }

        public List<device_interactive_task_detail> TaskDetails
        {
            get
            {
                return taskDetails;
            }
        }

        /// <summary>
        /// Attaches an existing task so later sends can merge into it; orderIds is rebuilt by
        /// splitting ORDER_ID on commas, but stays as it was when the task is null or has no order
        /// IDs.
        /// </summary>
        public void UsingTask(device_interactive_task task)
        {
            this.task = task;
            if (task != null && !string.IsNullOrEmpty(task.ORDER_ID))
            {
                orderIds = task.ORDER_ID.Split(',').ToList();
            }
        }

        public void SetDeviceInfo(string ruleKey, equipment_management equipment)
        {
            this.ruleKey = ruleKey;
            this.equipment = equipment;
        }

        /// <summary>
        /// Simpler path with no validation, merging checks, equipment rules or refresh: the first
        /// call creates the task, later calls add details to it until reset. master.ToString()
        /// becomes the order ID, and data.ToString() overwrites every detail LOC.
        /// </summary>
        public void SendComtainerTask<TMaster, TData>(DeviceInteractiveTaskDTO taskInfo, TMaster master, TData data)
        {
            BaseService baseService = new BaseService();

            if (task == null)
            {
                NextNumGenService numGenService = unity.Resolve<NextNumGenService>();
                task = WmsAutoMapper.Mapper.Map<DeviceInteractiveTaskDTO, device_interactive_task>(taskInfo);
                task.DEVICE_INTERACTIVE_TASK_ID = numGenService.GenNextNumStr(NextNumGenService.DEVICE_INTERACTIVE_TASK, CommonMethod.GetWh(unity));
                task.EXECUTE_STATUS = ExecuteStatus.Open.Ordinal();
                task.ORDER_ID = master.ToString();
                task.EXTERNAL_ORDER_ID = string.Empty;
                task.VERSION = 0;
                task.TRANSACTION_ID = LogEx.GetTransactionId();

                if (taskInfo.Udf != null)
                {
                    AutoMapper.Extend(task, taskInfo.Udf, "DIT_");
                }

                baseService.AutoFillModelData(task);
                unitOfWork.Insert(task);
            }

            var details = GenerateDetails(data);
            foreach (var d in details)
            {
                d.EXECUTE_STATUS = ExecuteStatus.Open.Ordinal();
                d.GUID = CommonMethod.GenerateGUID();
                d.ORDER_ID = master.ToString();
                d.DEVICE_INTERACTIVE_TASK_ID = task.DEVICE_INTERACTIVE_TASK_ID;
                d.LOC = data.ToString();
                baseService.AutoFillModelData(d);
            }

            task.TOTAL_TASK_QTY += details.Sum(n => n.TASK_QTY);
            unitOfWork.Insert(details);
            taskDetails = details;
        }

        /// <summary>
        /// Prefers the current task's shipping port and falls back to the putdown port of the given
        /// location.
        /// </summary>
        protected string GetOutboundPortLoc(string loc)
        {
            var portLoc = this.Task?.SHIPPING_PORT_LOC;
            if (!string.IsNullOrEmpty(portLoc))
            {
                return portLoc;
            }

            return locationManager.GetPutdownPortLoc(loc);
        }


        /// <summary>
        /// A shipping port from the order info wins; otherwise outbound tasks with an order and no
        /// port, or any task when the no-limit flag is set, get one from the assignment process.
        /// </summary>
        private void AssignShippingPortLoc<TData>(device_interactive_task task, TData data, OrderInfo orderInfo)
        {
            if (!string.IsNullOrEmpty(orderInfo.ShippingPortLoc))
            {
                task.SHIPPING_PORT_LOC = orderInfo.ShippingPortLoc;
                return;
            }

            if (((task.MODULE == Module.Outbound.Code() && task.SHIPPING_PORT_LOC == null && !string.IsNullOrEmpty(task.ORDER_ID)) || IsAssignShippingPortNoLimit))
            {

                // Details are generated a second time here and SendTask generates them again
                // later, so GenerateDetails must give the same result for the same data.
                List<device_interactive_task_detail> details = GenerateDetails(data);

                // The process sees a total that includes these details, and the old total is
                // restored afterwards so SendTask does not count them twice; for example 0 becomes
                // 5 during assignment and returns to 0.
                var totalTaskQty = task.TOTAL_TASK_QTY;
                task.TOTAL_TASK_QTY += details.Sum(n => n.TASK_QTY);

                var process = unity.Resolve<AssignShippingPortLocProcess>();
                process.Init(task, details);
                process.Execute();

                task.TOTAL_TASK_QTY = totalTaskQty;
            }
        }

        /// <summary>
        /// 设备交互任务ID
        /// </summary>
        public string DeviceInteractiveTaskId => _deviceInteractiveTaskId;
    }
}
