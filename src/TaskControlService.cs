/*
 * Manages one device interactive task at a time and its detail lines. Init selects the task, and
 * each state call (Sending, SendCompleted, Processing, Execute, Complete, Failed, Cancel, Reopen,
 * Delete) first checks the task's EXECUTE_STATUS, then moves the task and often its details to a
 * new status, stamps them through AutoFillModelData and, for some transitions, saves a standard
 * post event message. Task and detail rows come from a shared cache keyed by the id given to Init.
 * The business rows behind a task are resolved per module and task type through repositories
 * looked up by a generated key. Query methods read through four repositories that SwitchToHistory
 * can redirect together. The instance keeps mutable state between calls, so Init must come before
 * any transition, and setters such as SetOptions, SetUdf or CanDeleteProcessTask affect every
 * later call on the same instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.WES;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.DeviceInteractiveTask;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Repository.HistoryRepository.DeviceInteractiveTask;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class TaskControlService : BaseService, ITaskControlService
    {
        #region 字段

        private int? version = null;
        private IWmsWorkContext _unity;
        /// <summary>
        /// Direct query repository; the constructor also hands it to the four history repositories.
        /// </summary>
        private CrudRepositoryBase _crud = null;
        /// <summary>
        /// Unit of work that receives Update and Delete calls; in this class only UpdatePriorty
        /// calls Commit.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap = null;
        /// <summary>
        /// Set to this instance, so every AutoFillModelData call runs the BaseService
        /// implementation on this object.
        /// </summary>
        private BaseService _baseService = null;
        /// <summary>
        /// Id given to Init; used in error messages, as the response task id and as a detail filter
        /// in ModifyTaskControlProcess. Init(task) with a null task leaves it null.
        /// </summary>
        private string _taskId = null;
        /// <summary>
        /// Filter values and target status set by InitData and read only by
        /// ModifyTaskControlProcess and its expression builders; the target status defaults to
        /// Open.
        /// </summary>
        private string _orderId = null;
        private DeviceExcuteStatus _excuteStatus = DeviceExcuteStatus.Open;
        /// <summary>
        /// Current task; null until Init, and CheckExist guards every transition against that.
        /// </summary>
        private device_interactive_task _task = null;
        /// <summary>
        /// Shared task/detail cache; Init(string) points it at one task, and Details reads that
        /// task's lines from it.
        /// </summary>
        private CacheDeviceInteractiveTaskData _cache = null;
        /// <summary>
        /// Related-data helper; it is re-registered with a task id before each response read or
        /// write.
        /// </summary>
        private ITaskRelatedData _relatedData;
        private WHConfigQueryDTO _wh;
        private string operateUserId = null;
        /// <summary>
        /// Once CanDeleteProcessTask sets it, it stays true for the life of the instance; nothing
        /// resets it.
        /// </summary>
        private bool isCanDeleteProcessTask;
        /// <summary>
        /// Business data grouped per module and task type, accumulated across PrepareOrderTaskData
        /// calls; Reset does not clear it.
        /// </summary>
        private List<TaskDataInfo> taskDataInfos = null;
        /// <summary>
        /// Lazily loaded business data for _task, cleared by Reset on every Init.
        /// </summary>
        private ITaskData[] taskDatas = null;
        /// <summary>
        /// Detail rows and tasks loaded by ModifyTaskControlProcess; the other transitions do not
        /// use them.
        /// </summary>
        private List<device_interactive_task_detail> _taskDetail = null;
        /// <summary>
        /// Adds an EXECUTE_STATUS = Open condition to the detail query of ModifyTaskControlProcess.
        /// </summary>
        private bool _isSearchOpenStatus;
        /// <summary>
        /// When false, CheckDetailStatus returns at once and ModifyTaskControlProcess sets any
        /// status.
        /// </summary>
        private bool _isCheckProcess = false;
        /// <summary>
        /// Switches CheckDetailStatus and CheckStatus(int,int) from ascending to descending status
        /// order.
        /// </summary>
        private bool _isReverseProcess = false;
        private string _taskType = null;
        private string _module = null;
        private ITaskDataProcessor _taskDataProcessor = null;
        /// <summary>
        /// Statuses that GetProcessingTaskIds excludes; null means the default set is used.
        /// </summary>
        private int[] _processingTaskStatues = null;
        private List<device_interactive_task> _tasks = null;
        #endregion

        /// <summary>
        /// The fields below were read but set nowhere: taken from the warehouse's container.
        /// </summary>
        public TaskControlService(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._crud = unity.Resolve<CrudRepositoryBase>();
            this._unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this._baseService = this;
            this._cache = unity.Resolve<CacheDeviceInteractiveTaskData>();
            this._relatedData = unity.Resolve<ITaskRelatedData>();
            // All four repositories share _crud, and SwitchToHistory redirects them together.
            this.deviceTaskRepository = new DeviceInteractiveTaskHistoryRepository(unity, this._crud);
            this.vDeviceTaskRepository = new VDeviceInteractiveTaskHistoryRepository(unity, this._crud);
            this.deviceTaskDetailRepository = new DeviceInteractiveTaskDetailHistoryRepository(unity, this._crud);
            this.deviceTaskRespRepository = new DeviceInteractiveTaskRespHistoryRepository(unity, this._crud);
            // Built once per instance; only two device-reported statuses map to event codes.
            this.InitDeviceTaskStatusEventCode();
        }

        /// <summary>
        /// Fluent switch that lets CheckCanDeleteStatus skip its status check for tasks still in
        /// process.
        /// </summary>
        public ITaskControlService CanDeleteProcessTask()
        {
            this.isCanDeleteProcessTask = true;
            
            return this;
        }

        /// <summary>
        /// Read from the cache on every access. Init(device_interactive_task) does not re-point the
        /// cache, so after it these are the lines of whatever task the cache was last initialised
        /// with.
        /// </summary>
        public List<device_interactive_task_detail> Details
        {
            get
            {
                return this._cache.GetDetails();
            }
        }



        /// <summary>
        /// Read by BuilderLambdaExpression to restrict ModifyTaskControlProcess to Open detail
        /// lines.
        /// </summary>
        public void SetIsSearchOpenStatus(bool isSearchOpenStatus)
        {
            this._isSearchOpenStatus = isSearchOpenStatus;
        }

        /// <summary>
        /// Turns on the step-by-step status checks of CheckDetailStatus in
        /// ModifyTaskControlProcess.
        /// </summary>
        public void SetIsCheckProcess(bool isCheckProcess)
        {
            this._isCheckProcess = isCheckProcess;
        }

        /// <summary>
        /// Makes CheckDetailStatus and CheckStatus(int,int) expect statuses to move downward
        /// instead of upward.
        /// </summary>
        public void SetIsReverseProcess(bool isReverseProcess)
        {
            this._isReverseProcess = isReverseProcess;
        }

        /// <summary>
        /// Status to event map used by SendDeviceTaskResult; statuses not in it post no message.
        /// </summary>
        private Dictionary<DeviceExcuteStatus, StandardPostEventCode> DeviceTaskStatusEventCode;

        private DeviceTaskUDFSettingDTO _udf;

        /// <summary>
        /// The stored settings are applied by UpdateUdf in SendCompleted, SendFailed, Processing,
        /// Failed and the parameterless Complete; null turns that into a no-op.
        /// </summary>
        public void SetUdf(DeviceTaskUDFSettingDTO udf)
        {
            this._udf = udf;
        }

        private DeviceInteractiveTaskHistoryRepository deviceTaskRepository;
        private VDeviceInteractiveTaskHistoryRepository vDeviceTaskRepository;
        private DeviceInteractiveTaskDetailHistoryRepository deviceTaskDetailRepository;
        private DeviceInteractiveTaskRespHistoryRepository deviceTaskRespRepository;

        /// <summary>
        /// Lazily resolves the business rows of the current task. If no group data exists yet, only
        /// this task's data is loaded. If group data was already prepared by an earlier call
        /// without this task, the result is an empty array rather than a reload. The result is kept
        /// until Reset.
        /// </summary>
        public ITaskData[] TaskDatas
        {
            get
            {
                if (this.taskDatas == null)
                {
                    // Seeds taskDataInfos with just the current task when no batch preparation has
                    // run.
                    if (this.taskDataInfos == null)
                        this.PrepareOrderTaskData(new List<string>() {this._task.DEVICE_INTERACTIVE_TASK_ID});
                    // The group is matched by the task's MODULE and TASK_TYPE, the same pair
                    // PrepareOrderTaskData groups by.
                    var taskDataInfo =this.taskDataInfos.FirstOrDefault(n => n.Module == this._task.MODULE && n.Operation == this._task.TASK_TYPE);
                    if (taskDataInfo != null && taskDataInfo.TaskDatas.ContainsKey(this._task.DEVICE_INTERACTIVE_TASK_ID))
                    {
                        this.taskDatas = taskDataInfo.TaskDatas[this._task.DEVICE_INTERACTIVE_TASK_ID];
                    }
                    else
                    {
                        // A missing group or task id yields an empty array, which Delete treats as
                        // having no business data.
                        this.taskDatas =new ITaskData[0];
                    }
                    
                }
                return this.taskDatas;
            }
        }

        public device_interactive_task Task
        {
            get { return this._task; }
        }


        public string TaskTypeKey
        {
            get { return this.GetTypeKey(this._task); }
        }

        /// <summary>
        /// Key built from MODULE and TASK_TYPE; it selects the ITaskDataRepository and
        /// ITaskDataProcessor registered for that task kind.
        /// </summary>
        private string GetTypeKey(device_interactive_task task)
        {
            return CommonMethod.GenerateUniqueKey(task.MODULE, task.TASK_TYPE);
        }


        #region 历史数据处理

        /// <summary>
        /// Redirects the task, detail, response and view repositories together, so SearchTask,
        /// SearchTaskDetail, SearchTaskRespDetail, GetTaskControlDetail and GetTaskWaveDic read the
        /// same store.
        /// </summary>
        public void SwitchToHistory()
        {
            this.deviceTaskRepository.SwitchToHistory();
            this.deviceTaskDetailRepository.SwitchToHistory();
            this.deviceTaskRespRepository.SwitchToHistory();
            this.vDeviceTaskRepository.SwitchToHistory();
        }

        #endregion

        /// <summary>
        /// Lets the parameterless Complete return quietly on a task that is already Succeed instead
        /// of throwing.
        /// </summary>
        private bool isAllowDuplateExecute;

        /// <summary>
        /// 允许重复调用Execute
        /// </summary>
        /// <param name="isAllowDuplateExecute"></param>
        public void SetAllowDuplateExecute(bool isAllowDuplateExecute)
        {
            this.isAllowDuplateExecute = isAllowDuplateExecute;
        }

        private void InitDeviceTaskStatusEventCode()
        {
            // Only SendToDeviceFailed and Failed post an event when a device result is reported.
            this.DeviceTaskStatusEventCode = new Dictionary<DeviceExcuteStatus, StandardPostEventCode>()
            {
                {DeviceExcuteStatus.SendToDeviceFailed,StandardPostEventCode.DEVICE_TASK_SEND_FAILED},
                {DeviceExcuteStatus.Failed,StandardPostEventCode.DEVICE_TASK_FAILED}
            };
        }

        #region 任务接口

        /// <summary>
        /// 设置操作人
        /// </summary>
        /// <param name="userId"></param>
        public ITaskControlService SetOperateUserId(string userId)
        {
            this.operateUserId = userId;

            return this;
        }

        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<device_interactive_task> Search(SearchParameters searchParameters)
        {
            // Paged query through _crud directly; results are entities, not DTOs.
            var entities = this._crud.GetByPage<device_interactive_task>(searchParameters).ToList();

            return entities;
        }

        /// <summary>
        /// 搜索任务
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<DeviceInterActiveTaskQueryDTO> SearchTask(SearchParameters searchParameters)
        {
            // A WAVE_ID condition is not a column of the view. It is turned into a list of task
            // ids: waves to shipping orders, then orders to detail lines, then the task ids on
            // those lines.
            var taskList = new List<DeviceInterActiveTaskQueryDTO>();
            // Note that this rewrites the caller's searchParameters: the WAVE_ID items are removed
            // and a task id condition is added.
            var srhList = searchParameters.QueryModel.Items.Where(x=>x.Field == "WAVE_ID");
            if(srhList.Any())
            {
                var waveIds = new List<string>();
                foreach(var x in srhList)
                {
                    if (x.Method == QueryMethod.Contains)
                    {
                        // A Contains condition contributes its value as text; a ContainsList
                        // contributes only its first element, so ["W1","W2"] searches wave W1
                        // alone.
                        waveIds.Add(x.Value.ToString());
                    }
                    else if (x.Method == QueryMethod.ContainsList)
                    {
                        waveIds.Add(((string[])x.Value)[0]);
                    }
                }
                var orderIds = this._crud.GetQueryableByQuery<shipping_order>(n => waveIds.Contains(n.WAVE_ID))
                    .Select(a => a.SHIPPING_ORDER_ID).ToList();
                var taskIds = deviceTaskDetailRepository.Repository.GetByPage(CommonMethod.BuildSearchParameters(9999,
                    new ConditionItem
                    {
                        Field = "ORDER_ID",
                        Method = QueryMethod.ContainsList,
                        Value = orderIds
                    }))
                    .Select(n => n.DEVICE_INTERACTIVE_TASK_ID)
                    .Distinct();
                // No matching detail lines means no task can match, so an empty list is returned
                // without querying the view.
                if (!taskIds.Any())
                {
                    return new List<DeviceInterActiveTaskQueryDTO>();
                }
                searchParameters.QueryModel.Items.RemoveAll(x => x.Field == "WAVE_ID");
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "DEVICE_INTERACTIVE_TASK_ID",
                    Method = QueryMethod.ContainsList,
                    Value = taskIds.ToArray()
                });
            }
            // Paged view query, then mapping to DTOs and filling the display-only fields.
            var entities = this.vDeviceTaskRepository.Repository.GetByPage(searchParameters).ToList();
            if (!entities.Any())
            {
                return taskList;
            }
            taskList = entities.Map<List<v_device_interactive_task>, List<DeviceInterActiveTaskQueryDTO>>();

            var dic = this.GetTaskWaveDic(taskList.Select(x => x.DEVICE_INTERACTIVE_TASK_ID));
            foreach(var task in taskList)
            {
                // The joined wave ids are shown only on Outbound module tasks that have at least
                // one detail line.
                if (dic.ContainsKey(task.DEVICE_INTERACTIVE_TASK_ID) && task.MODULE == Module.Outbound.Code())
                {
                    task.WAVE_ID = dic[task.DEVICE_INTERACTIVE_TASK_ID];
                }
                // Device style and label styling are derived from the row's own equipment type,
                // label content and colour.
                task.DEVICE_TYPE_STYLE = Utility.GetDeviceTypeStyle(task.EQUIPMENT_TYPE);
                task.LABEL_CONTENT = Utility.GetDeviceLabelStyle(task.LABEL_CONTENT, task.LABEL_COLOR);
            }
            
            return taskList;
        }

        /// <summary>
        /// 查询任务明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<device_interactive_task_detail> SearchTaskDetail(SearchParameters searchParameters)
        {
            // Without paging, the dynamic QueryModel is applied to the whole detail queryable;
            // with paging, GetByPage handles filter and page together.
            if (!searchParameters.PageInfo.IsPaging)
            {
                return this.deviceTaskDetailRepository.Repository.GetQueryableByQuery().AsQueryable().Where(searchParameters.QueryModel).ToList();
            }
            return this.deviceTaskDetailRepository.Repository.GetByPage(searchParameters).ToList();
        }

        /// <summary>
        /// 根据任务ID查询明细数据
        /// </summary>
        /// <param name="deviceInteractiveTaskIds"></param>
        /// <returns></returns>
        public List<device_interactive_task_detail> GetDetails(string deviceInteractiveTaskIds)
        {
            // Reads straight from _crud rather than the cache, so it reflects stored rows for any
            // task id, not the one selected by Init.
            return this._crud.GetByQuery<device_interactive_task_detail>(n =>
                    n.DEVICE_INTERACTIVE_TASK_ID == deviceInteractiveTaskIds)
                .ToList();
        }

        /// <summary>
        /// 查询任务响应详细信息
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<device_interactive_task_resp> SearchTaskRespDetail(SearchParameters searchParameters)
        {
            return deviceTaskRespRepository.Repository.GetByPage(searchParameters).ToList();
        }

        /// <summary>
        /// 得到任务控制详细
        /// </summary>
        /// <returns></returns>
        public DeviceInterActiveTaskEditDTO GetTaskControlDetail(string id)
        {
            // Maps the stored task to the edit DTO; WAVE_ID is set only when the task has detail
            // lines.
            var taskData = this.deviceTaskRepository.Repository.GetByID(id).Map<device_interactive_task, DeviceInterActiveTaskEditDTO>();

            // The entry can be an empty string when none of the task's orders carries a wave.
            var dic = this.GetTaskWaveDic(new List<string> { id });
            if (dic.Any())
            {
                taskData.WAVE_ID = dic[id];
            }

            return taskData;
        }

        public SyncResult SaveTaskControlDetail(DeviceInterActiveTaskEditDTO deviceInterActiveTaskEditDTO)
        {
            // Returns IS_OK "Y" with the task id as DATA_ID; if reading the DTO throws, the
            // message comes back with IS_OK "N" instead of the exception propagating.
            try
            {
                return new SyncResult()
                {
                    IS_OK = "Y",
                    DATA_ID = deviceInterActiveTaskEditDTO.DEVICE_INTERACTIVE_TASK_ID.ToString()
                };

            }
            catch (Exception ex)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                };

            }

        }

        #endregion

        /// <summary>
        /// 任务重新打开
        /// </summary>
        /// <returns></returns>
        public void Reopen()
        {
            // V2 tasks reopen only from SendToDeviceFailed. Other tasks reopen from any status
            // except Open, Succeed, Cancelled, SendToDeviceSucceed and ProcessIng. Only the task
            // row is reset to Open; detail lines keep their statuses.
            this.CheckExist();
            if (this._task.IsV2())
            {
                this.CheckStatus(DeviceExcuteStatus.SendToDeviceFailed);
            }
            else
            {
                this.CheckCanReOpenStatus();
            }


            this._task.EXECUTE_STATUS = DeviceExcuteStatus.Open.Ordinal();

            this._baseService.AutoFillModelData(this._task);
            if (this._task.IsV2())
            {
                // Only V2 tasks post a reopen event.
                this.SaveMessage(StandardPostEventCode.DEVICE_TASK_REOPENV2, "DeviceTask");
            }


        }

        #region 执行

        /// <summary>
        /// 设置选项
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(TaskControlOptions options)
        {
            // Replaces the options object; otherwise Options lazily creates a default one.
            this.options = options;
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="processData"></param>
        public void Execute(Dictionary<device_interactive_task_detail, decimal> processData)
        {
            // The checks run in this order: data present, quantities within limits, task loaded,
            // status executable. Each dictionary value is an increment added to the line's
            // EXECUTE_QTY, not a new total.
            this.CheckHasProcessData(processData);
            this.CheckProcessDataQty(processData);
            this.CheckExist();
            this.CheckCanExecuteStatus();

            foreach (var item in processData)
            {
                var detail = item.Key;
                detail.EXECUTE_QTY += item.Value;

                // A line that ends at zero is Cancelled. Example: TASK_QTY 10, EXECUTE_QTY 0,
                // increment 0 gives 0 and Cancelled. Only non-zero lines are stamped.
                if (detail.EXECUTE_QTY == 0m)
                {
                    detail.EXECUTE_STATUS = DeviceExcuteStatus.Cancelled.Ordinal();
                }
                else
                {
                    // Example: TASK_QTY 10, EXECUTE_QTY 4, increment 3 gives 7 and ProcessIng,
                    // unless IsLineExecuteMustCompleted forces Succeed. An increment of 6 reaches
                    // 10 and Succeed.
                    if (detail.EXECUTE_QTY >= detail.TASK_QTY ||
                        this.Options.IsLineExecuteMustCompleted)
                    {
                        detail.EXECUTE_STATUS = DeviceExcuteStatus.Succeed.Ordinal();
                    }
                    else
                    {
                        detail.EXECUTE_STATUS = DeviceExcuteStatus.ProcessIng.Ordinal();
                    }

                    this._baseService.AutoFillModelData(detail);
                }
            }

            // The task total grows by the sum of the increments, not by a recount of the lines.
            this._task.TOTAL_EXECUTE_QTY += processData.Values.Sum();

            // Completion is judged over all cached detail lines, not only those in processData.
            if (this.IsExecuteCompleted())
            {
                this._task.EXECUTE_STATUS = DeviceExcuteStatus.Succeed.Ordinal();
            }
            else
            {
                this._task.EXECUTE_STATUS = DeviceExcuteStatus.ProcessIng.Ordinal();
            }

            this._baseService.AutoFillModelData(this._task);

            this.SaveMessage(StandardPostEventCode.DEVICE_TASK_EXECUTE, "DeviceTask");
        }

        /// <summary>
        /// 判断任务是否已经完成
        /// </summary>
        /// <returns></returns>
        private bool IsExecuteCompleted()
        {
            // True when no detail line is outside Succeed and Cancelled; an empty detail list
            // counts as completed.
            return !this.Details.Any(n => n.EXECUTE_STATUS.IsNotIn(DeviceExcuteStatus.Succeed.Ordinal(), DeviceExcuteStatus.Cancelled.Ordinal()));
        }

        /// <summary>
        /// 检查有无执行数据
        /// </summary>
        /// <param name="processData"></param>
        private void CheckHasProcessData(Dictionary<device_interactive_task_detail, decimal> processData)
        {
            // An empty dictionary is rejected before any other check, including the existence
            // check.
            if (processData.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有需要执行的数据"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId));
            }
        }

        /// <summary>
        /// 检验确认量
        /// </summary>
        /// <param name="processData"></param>
        private void CheckProcessDataQty(Dictionary<device_interactive_task_detail, decimal> processData)
        {
            // With IsAllowExcessExecute the upper bound is skipped entirely and lines may go past
            // TASK_QTY.
            if (this.Options.IsAllowExcessExecute)
            {
                return;
            }

            foreach (var item in processData)
            {
                // Example: TASK_QTY 10, EXECUTE_QTY 8 leaves 2 confirmable, so an increment of 3
                // throws. Only the upper bound is checked.
                if (item.Value > item.Key.TASK_QTY - item.Key.EXECUTE_QTY)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]确认量[{4}]大于可确认量[{5}]"),
                C.R("DEVICE_INTERACTIVE_TASK_ID"), item.Key.DEVICE_INTERACTIVE_TASK_ID, C.R("GUID"), item.Key.GUID, item.Value, item.Key.TASK_QTY - item.Key.EXECUTE_QTY));
                }
            }
        }


        #endregion


        #region 引擎处理

        /// <summary>
        /// 完成任务
        /// </summary>
        /// <returns></returns>
        public void Complete()
        {
            this.CheckExist();

            // Returns only when duplicate execution is allowed and the task is already Succeed;
            // otherwise CheckCanCompleteStatus rejects a Succeed task.
            if (this.IsIdempotentExecute(DeviceExcuteStatus.Succeed))
            {
                return;
            }
            this.CheckCanCompleteStatus();
            // Forces full completion: the task total and every line's EXECUTE_QTY are set to their
            // task quantities, whatever was executed before.
            this._task.TOTAL_EXECUTE_QTY = this._task.TOTAL_TASK_QTY;
            this._task.EXECUTE_STATUS = DeviceExcuteStatus.Succeed.Ordinal();
            foreach (var detail in this.Details)
            {
                detail.EXECUTE_QTY = detail.TASK_QTY;
                detail.EXECUTE_STATUS = DeviceExcuteStatus.Succeed.Ordinal();
                this._baseService.AutoFillModelData(detail);
            }

            this._baseService.AutoFillModelData(this._task);
            this.UpdateUdf(this._udf);

            // V2 tasks post the V2 completion event, all others the plain one.
            StandardPostEventCode eventCode = this._task.IsV2() ? StandardPostEventCode.DEVICE_TASK_COMPLETEDV2 : StandardPostEventCode.DEVICE_TASK_COMPLETED;
            this.SaveMessage(eventCode, "DeviceTask");
        }

        /// <summary>
        /// 判断是否可以幂等执行(任务已经完成情况下)
        /// </summary>
        /// <param name="toStatus"></param>
        /// <returns></returns>
        private bool IsIdempotentExecute(DeviceExcuteStatus toStatus)
        {
            if (!this.isAllowDuplateExecute)
            {
                return false;
            }
           
            return this._task.EXECUTE_STATUS == toStatus.Ordinal();
        }

        public string GetCanExecuteTaskIdByLpnId(string lpnId)
        {
            // Executable means SendToDeviceSucceed or ProcessIng. With several matches, the query
            // sets no order for which id is returned; null when none match.
            var canExecuteStatus = this.GetCanExecuteStatus();

            return this._crud.GetQueryableByQuery<device_interactive_task>(n => n.LPN_ID == lpnId && canExecuteStatus.Contains(n.EXECUTE_STATUS)).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).FirstOrDefault();
        }

        public string GetCanExecuteLpnId(string deviceInteractiveTaskId)
        {
            var canExecuteStatus = this.GetCanExecuteStatus();

            return this._crud.GetQueryableByQuery<device_interactive_task>(n => n.DEVICE_INTERACTIVE_TASK_ID == deviceInteractiveTaskId && canExecuteStatus.Contains(n.EXECUTE_STATUS)).Select(n => n.LPN_ID).FirstOrDefault();
        }

        /// <summary>
        /// A negative quantity always throws; zero throws only when isEqual0 is true.
        /// </summary>
        private void CheckDecimal(decimal qty, string msg, bool isEqual0 = false)
        {
            if (qty < 0 || (isEqual0 == true && qty == 0))
            {
                throw new BusinessException(msg);
            }
        }


        /// <summary>
        /// 完成任务
        /// </summary>
        /// <returns></returns>
        public void Complete(DeviceTaskDetailDTO execData)
        {
            this.CheckExist();

            this.CheckCanCompleteStatus();
            // Called with isEqual0 left false, so a zero quantity passes this check.
            this.CheckDecimal(execData.EXECUTE_QTY, C.R("任务") + C.R("执行") + C.R("数量必须大于0"));

            var executeQty = execData.EXECUTE_QTY;

            var searchParameters = new SearchParameters();

            // Builds a filter from the DTO's fields, leaving out SKU_NAME, TO_LOC, TO_LPN_ID and
            // TO_CASE_ID, so only lines that match the remaining DTO values receive quantity.
            Common.CommonMethod.GetSqlWhereByModel<DeviceTaskDetailDTO, device_interactive_task_detail>(searchParameters, execData, "", true, false, false, true,
                new List<string>() { "SKU_NAME", "TO_LOC", "TO_LPN_ID", "TO_CASE_ID" }, false);
            
            // The quantity is spread over unfinished matching lines in cache order. Each line
            // takes its reduceQty when executeQty covers it, otherwise all that is left.
            foreach (var detail in this.Details.Where(w => w.EXECUTE_STATUS != DeviceExcuteStatus.Succeed.Ordinal()).AsQueryable().Where(searchParameters.QueryModel))
            {
                var reduceQty = CommonMethod.GetDecReduce(detail.TASK_QTY, detail.EXECUTE_QTY);

                // Example: executeQty 7, first line reduceQty 5: it takes 5, leaving 2; the next
                // line with reduceQty 4 takes 2, executeQty reaches 0 and the loop ends.
                if (executeQty >= reduceQty)
                {
                    detail.EXECUTE_QTY = CommonMethod.GetDecPlus(detail.EXECUTE_QTY, reduceQty);

                    executeQty -= reduceQty;
                }
                else
                {
                    detail.EXECUTE_QTY = CommonMethod.GetDecPlus(detail.EXECUTE_QTY, executeQty);

                    executeQty = 0;
                }

                // A line becomes Succeed only when EXECUTE_QTY equals TASK_QTY exactly; partly
                // filled lines keep their status.
                if (detail.EXECUTE_QTY == detail.TASK_QTY)
                {
                    detail.EXECUTE_STATUS = DeviceExcuteStatus.Succeed.Ordinal();
                }

                this._baseService.AutoFillModelData(detail);

                if (executeQty == decimal.Zero)
                {
                    break;
                }
            }

            // Any quantity left after all matching lines are filled means more was reported than
            // the lines could take. The exception stops the call, but the line changes above have
            // already been made to the cached entities.
            if (executeQty > decimal.Zero)
            {
                throw new BusinessException(string.Format("{0}{1}{2}{3}{4}",C.R("任务"),C.R("执行"),C.R("数量"), C.R("大于"),C.R("CAN_EXEC_QTY")));
            }

            // The task total is recounted from every cached line rather than incremented.
            this._task.TOTAL_EXECUTE_QTY = this.Details.Sum(s => s.EXECUTE_QTY);

            // Relies on the numeric order of the status values: any status below ProcessIng is
            // raised to ProcessIng once something has been executed.
            if (this._task.TOTAL_EXECUTE_QTY > decimal.Zero && this._task.EXECUTE_STATUS < DeviceExcuteStatus.ProcessIng.Ordinal())
            {
                this._task.EXECUTE_STATUS = DeviceExcuteStatus.ProcessIng.Ordinal();
            }

            if (this._task.TOTAL_EXECUTE_QTY == this._task.TOTAL_TASK_QTY)
            {
                this._task.EXECUTE_STATUS = DeviceExcuteStatus.Succeed.Ordinal();
            }

            this._baseService.AutoFillModelData(this._task);

            this.SaveMessage(StandardPostEventCode.DEVICE_TASK_EXECUTE, "DeviceTask");
        }

        /// <summary>
        /// 完成任务
        /// </summary>
        /// <returns></returns>
        public void Complete(ITaskData[] completedtaskDatas)
        {
            this.CheckExist();

            this.CheckCanCompleteStatus();

            // The incoming items are treated as detail rows and matched to cached lines by GUID.
            var completedDetails = completedtaskDatas as device_interactive_task_detail[];

            // The total grows by what each completed detail still lacked.
            foreach (device_interactive_task_detail completedTaskDetail in completedDetails)
            {
                var detail = this.Details.FirstOrDefault(x => x.GUID == completedTaskDetail.GUID);
                // Example: a line with TASK_QTY 10 and EXECUTE_QTY 4 adds 6 to the task total and
                // ends at 10.
                this._task.TOTAL_EXECUTE_QTY += detail.TASK_QTY - detail.EXECUTE_QTY;
                detail.EXECUTE_QTY = detail.TASK_QTY;
                detail.EXECUTE_STATUS = DeviceExcuteStatus.Succeed.Ordinal();

                this._baseService.AutoFillModelData(detail);
            }

            // Every cached line must be Succeed; a Cancelled line keeps the task at ProcessIng.
            if (this.Details.All(x => x.EXECUTE_STATUS == DeviceExcuteStatus.Succeed.Ordinal()))
            {
                this._task.EXECUTE_STATUS = DeviceExcuteStatus.Succeed.Ordinal();
            }
            else
            {
                this._task.EXECUTE_STATUS = DeviceExcuteStatus.ProcessIng.Ordinal();
            }

            this._baseService.AutoFillModelData(this._task);

            this.SaveMessage(StandardPostEventCode.DEVICE_TASK_EXECUTE, "DeviceTask");
        }

        /// <summary>
        /// 任务发送中
        /// </summary>
        /// <returns></returns>
        public void Sending()
        {
            this.CheckExist();
            // Sending is allowed from Open or, for a retry, from SendToDeviceFailed.
            this.CheckStatus(DeviceExcuteStatus.Open,DeviceExcuteStatus.SendToDeviceFailed);


            this._task.EXECUTE_STATUS = DeviceExcuteStatus.SendToDeviceing.Ordinal();

            this._baseService.AutoFillModelData(this._task);
        }

        /// <summary>
        /// 发送任务到设备成功
        /// </summary>
        /// <returns></returns>
        public void SendCompleted()
        {
            this.CheckExist();
            // V2 tasks may be marked sent straight from Open; other tasks must be in
            // SendToDeviceing first.
            if (this._task.IsV2())
            {
                this.CheckStatus(DeviceExcuteStatus.Open, DeviceExcuteStatus.SendToDeviceing);
            }
            else
            {
                this.CheckStatus(DeviceExcuteStatus.SendToDeviceing);
            }

            this._task.EXECUTE_STATUS = DeviceExcuteStatus.SendToDeviceSucceed.Ordinal();
            this._baseService.AutoFillModelData(this._task);

            this.UpdateUdf(this._udf);

            // Writes a log line with the current time, tied to the task's TRANSACTION_ID.
            this.RecordPushDate();

            // The event is posted only when VERSION equals 2.
            if (this._task.VERSION == 2)
            {
                this.SaveMessage(StandardPostEventCode.DEVICE_TASK_SEND_COMPLETEDV2, "DeviceTask");
            }

        }

        /// <summary>
        /// 发送任务到设备失败
        /// </summary>
        /// <returns></returns>
        public void SendFailed()
        {
            this.CheckExist();
            // A failure is accepted only while the task is SendToDeviceing; no event is posted.
            this.CheckStatus(DeviceExcuteStatus.SendToDeviceing);

            this._task.EXECUTE_STATUS = DeviceExcuteStatus.SendToDeviceFailed.Ordinal();
            this.UpdateUdf(this._udf);

            this._baseService.AutoFillModelData(this._task);
        }

        /// <summary>
        /// 设备操作中
        /// </summary>
        /// <returns></returns>
        public void Processing()
        {
            this.CheckExist();
            // Processing is accepted only after a successful send.
            this.CheckStatus(DeviceExcuteStatus.SendToDeviceSucceed);


            this._task.EXECUTE_STATUS = DeviceExcuteStatus.ProcessIng.Ordinal();

            this._baseService.AutoFillModelData(this._task);

            this.UpdateUdf(this._udf);
        }

        /// <summary>
        /// 任务失败
        /// </summary>
        /// <returns></returns>
        public void Failed()
        {
            this.CheckExist();
            // V2 tasks fail from SendToDeviceSucceed or ProcessIng; other tasks fail from Open or
            // SendToDeviceSucceed. Detail lines keep their statuses.
            if (this._task.IsV2())
            {
                this.CheckStatus(DeviceExcuteStatus.SendToDeviceSucceed, DeviceExcuteStatus.ProcessIng);
            }
            else
            {

                this.CheckStatus(DeviceExcuteStatus.Open, DeviceExcuteStatus.SendToDeviceSucceed);
            }

            this._task.EXECUTE_STATUS = DeviceExcuteStatus.Failed.Ordinal();
            this._baseService.AutoFillModelData(this._task);
            this.UpdateUdf(this._udf);
            if (this._task.VERSION == 2)
            {
                this.SaveMessage(StandardPostEventCode.DEVICE_TASK_FAILEDV2, "DeviceTask");
            }

        }

        private void RecordPushDate()
        {
            LogEx.LogInfoByTransactionId(DateTime.Now.ToDateTime("-", ":") + ":任务已下发", this._task.TRANSACTION_ID, false, true);

        }
        #endregion


        #region 取消

        private void CancelToLocHold()
        {
            // Distinct non-null target locations of the cached lines; locations in status "Hold"
            // among them are set to "OK".
            var toLocs = Quantum.FrameWorkCore.Utility.Extensions.RemoveNull(this.Details.Select(s => s.TO_LOC).Distinct()).ToList();

            if (toLocs.Any())
            {
                // Blocks on the asynchronous query through Result.
                var locs = this._crud.GetByQueryAsync<location>(q => toLocs.Contains(q.LOC) && q.STATUS == "Hold").Result;

                if (locs.Any())
                {
                    locs.ForEach(f => f.STATUS = "OK");
                }
            }
        }

        /// <summary>
        /// 取消: releases the held target locations and marks the task and its details Cancelled.
        /// </summary>
        public void Cancel()
        {
            this.CheckExist();
            // CheckCanCancelStatus rejects Cancelled and Succeed, compared through ExecuteStatus
            // ordinals rather than DeviceExcuteStatus.
            this.CheckCanCancelStatus();
            this.CancelToLocHold();

            this._task.EXECUTE_STATUS = DeviceExcuteStatus.Cancelled.Ordinal();
            this._baseService.AutoFillModelData(this._task);
            // Unlike the other transitions, Cancel queues explicit Update calls for the task and
            // each line.
            this._unitofWorkWrap.Update(this._task);

            foreach (var detail in this.Details)
            {
                detail.EXECUTE_STATUS = DeviceExcuteStatus.Cancelled.Ordinal();
                this._baseService.AutoFillModelData(detail);
                this._unitofWorkWrap.Update(detail);
            }
        }

        public void Delete()
        {
            this.CheckExist();
            // A task with no business data, or a V2 task, is deleted directly. Otherwise the
            // business rows go through CancelTaskData, with their device-task fields cleared and
            // the device task deleted.
            if (this.TaskDatas == null || this.TaskDatas.Length == 0|| this._task.IsV2())
            {
                this.OnlyDelete();
            }
            else
            {
                this.CancelTaskData(this.TaskDatas, true, true);
            }
        }

        private void OnlyDelete()
        {
            this.CheckExist();
            // Status check first, then the task and its cached lines are queued for deletion.
            this.CheckCanDeleteStatus();

            this._unitofWorkWrap.Delete(this._task);

            this._unitofWorkWrap.Delete(this.Details);
        }


        #endregion


        #region 初始化
        public void Init(string taskId)
        {

            this._taskId = taskId;
            // Points the shared cache at this id before reading, so Details and the cache getters
            // follow this task. The task is null when the id is unknown.
            this._cache.Init(this._taskId);

            this._task = this._cache.Get();


            this.Reset();
        }

        /// <summary>
        /// Takes the entity as given without touching the cache, so Details still reflects the
        /// cache's previous task.
        /// </summary>
        public void Init(device_interactive_task task)
        {

            this._taskId = task?.DEVICE_INTERACTIVE_TASK_ID;

            this._task = task;

            this.Reset();
        }


        /// <summary>
        /// Only fills the filters and target status used by ModifyTaskControlProcess; it does not
        /// load a task.
        /// </summary>
        public void InitData(DeviceInteractiveTaskOptions taskOptionsDto)
        {
            this._orderId = taskOptionsDto.OrderId;
            this._excuteStatus = taskOptionsDto.ExcuteStatus;
            this._taskType=taskOptionsDto.TaskType;
            this._module= taskOptionsDto.Module;
        }

        private void Reset()
        {
            // Clears only the per-task business data; the grouped taskDataInfos survive so later
            // tasks can reuse them.
            this.taskDatas = null;
        }
        #endregion


        #region 任务数据缓存

        public void PrepareTaskData(List<string> deviceInteractiveTaskIds)
        {
            // Registers the ids with the cache so later GetByIds and GetDetailsByIds calls cover
            // them.
            this._cache.Register(deviceInteractiveTaskIds);
        }

        /// <summary>
        /// Loads business data for a batch of tasks, one repository call per module and task type
        /// pair, and merges the results into taskDataInfos.
        /// </summary>
        public void PrepareOrderTaskData(List<string> deviceInteractiveTaskIds)
        {
            this.PrepareTaskData(deviceInteractiveTaskIds);
            if (this.taskDataInfos == null)
                this.taskDataInfos = new List<TaskDataInfo>();

            var tasks = this._cache.GetByIds(deviceInteractiveTaskIds);
            var taskGroups = tasks.GroupBy(n => new { n.MODULE, n.TASK_TYPE });
            foreach (var taskGroup in taskGroups)
            {
                var typeKey = this.GetTypeKey(taskGroup.First());
                try
                {
                    // Repository resolved by the module/type key; the orders behind the group come
                    // from the ORDER_ID of the group's cached detail lines.
                    var taskDataRepository = this._unity.Resolve<ITaskDataRepository>(typeKey);
                    var orderIds = taskGroup.Select(n => n.DEVICE_INTERACTIVE_TASK_ID).ToList();
                    var details = this._cache.GetDetailsByIds(orderIds);
                    var objsIds = details.Select(n => n.ORDER_ID).Distinct().ToList();

                    var taskDatas = taskDataRepository.GetTaskDataMap(orderIds, objsIds);

                    var taskDataInfo = this.taskDataInfos.FirstOrDefault(n => n.Module == taskGroup.Key.MODULE && n.Operation == taskGroup.Key.TASK_TYPE);

                    // A new module/type pair gets its own entry; an existing one has its map
                    // extended by task id.
                    if (taskDataInfo == null)
                    {
                        
                        this.taskDataInfos.Add(
                            new TaskDataInfo()
                            {
                                Module = taskGroup.Key.MODULE,
                                Operation = taskGroup.Key.TASK_TYPE,
                                TaskDatas = taskDatas
                            });
                    }
                    else
                    {
                        foreach (var VAR in taskDatas)
                        {
                            // Dictionary.Add throws on a task id already present.
                            taskDataInfo.TaskDatas.Add(VAR.Key, VAR.Value);
                        }
                    }

                }
                catch
                {
                }


            }

            
        }


        /// <summary>
        /// 根据外部的数据，准备缓存数据
        /// </summary>
        /// <param name="taskDatas"></param>
        /// <returns></returns>
        public Dictionary<string,List<ITaskData>> PrepareTaskData(ITaskData[] taskDatas)
        {

            // Groups the incoming rows by task id, dropping rows whose id is empty or equals
            // DataNull.TheNull; only the ids that remain are registered with the cache.
            var map = taskDatas.Where(n => !string.IsNullOrEmpty(n.DEVICE_INTERACTIVE_TASK_ID) && n.DEVICE_INTERACTIVE_TASK_ID != DataNull.TheNull)
                               .GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID)
                               .ToDictionary(n => n.Key, n => n.ToList());


            if (map.Count == 0)
            {
                return map;
            }

            string[] ids = map.Keys.ToArray();

            this._cache.Register(ids);

            return map;

        }
        #endregion

        #region 取消任务数据

        /// <summary>
        /// 直接取消任务
        /// </summary>
        /// <param name="taskData"></param>
        public void CancelTaskData(ITaskData taskData)
        {
            // Cancels one business row: its device fields are kept, and the device task is deleted
            // when this row covers all of its lines.
            this.CancelTaskData(new[] { taskData }, false, true);

        }

        /// <summary>
        /// 取消当前任务（取消当前任务数据）
        /// </summary>
        public void CancelTaskData()
        {
            // Cancels the current task's business rows: their device fields are cleared, but the
            // device task and its lines are not deleted.
            this.CancelTaskData(this.TaskDatas, true, false);
        }

        public void CancelTaskDataV2( ITaskData[] taskDatas)
        {
            // A row may carry several comma-separated task ids, and each is checked separately.
            var deviceInteractiveTaskIds = taskDatas.Where(w => !string.IsNullOrEmpty(w.DEVICE_INTERACTIVE_TASK_ID))
                .SelectMany(s => s.DEVICE_INTERACTIVE_TASK_ID.Split(',')).ToList();
            // Only validation: it throws at the first task that is missing, not version 2, or not
            // yet Succeed/Cancelled, and changes no row. The instance ends on the last id it was
            // given.
            foreach (var deviceInteractiveTaskId in deviceInteractiveTaskIds)
            {
                this.Init(deviceInteractiveTaskId);
                this.CheckExist();
                this.CheckVersion(2);
                this.CheckTaskDataCanCancel();

            }
        }
        private void CheckVersion(int version)
        {
            if (this._task.VERSION != version)
            {
                throw new BusinessException(string.Format(C.R("{0}:[{1}] 版本:[{2}]不能进行此操作"), "DEVICE_INTERACTIVE_TASK_ID", this._task.DEVICE_INTERACTIVE_TASK_ID, this._task.VERSION) ?? "");
            }
        }

        /// <summary>
        /// 作废任务数据
        /// 1、如果任务没有任务明细，作废任务
        /// 2、如果任务的最后一条明细，作废任务
        /// </summary>
        /// <param name="taskDatas"></param>
        /// <param name="isDeviceTaskCancel">作废设备任务数据（作废任务明细）</param>
        /// <param name="isDeleteDeviceTask"></param>
        public void CancelTaskData(ITaskData[] taskDatas, bool isDeviceTaskCancel = false, bool isDeleteDeviceTask = true)
        {
            // An empty array returns at once; any row with a TASK_GENERATION_RULE sends the whole
            // batch down the V2 path.
            if (taskDatas.Length == 0)
            {
                return;
            }

            if (this.IsV2TaskData(taskDatas))
            {
                this.CancelTaskDataV2(taskDatas);
                return;
            }
            var map = this.PrepareTaskData(taskDatas);

            // First pass: every affected task must exist and be deletable before any row is
            // changed, so one failing task stops the whole batch.
            foreach (var itaskDatas in map)
            {
                var deviceInteractiveTaskId = itaskDatas.Key;
                this.Init(deviceInteractiveTaskId);
                this.CheckExist();
                this.CheckCanDeleteStatus();
            }



            foreach (var itaskDatas in map)
            {
                this.Init(itaskDatas.Key);

                // Device fields are cleared only when the first row's IS_CREATE_DEVICE_TASK
                // property is a mapped column; the first row's type stands for all rows of that
                // task.
                if (isDeviceTaskCancel && itaskDatas.Value.Count > 0
                    && !itaskDatas.Value.First().GetType()
                        .GetProperty("IS_CREATE_DEVICE_TASK")
                        .GetCustomAttributes(typeof(NotMappedAttribute), true).Any())
                {
                    foreach (var taskData in itaskDatas.Value)
                    {
                        taskData.EQUIPMENT_CODE = string.Empty;
                        taskData.IS_CREATE_DEVICE_TASK = "C";
                        taskData.DEVICE_INTERACTIVE_TASK_ID = null;
                    }
                }

                var details = this._cache.GetDetails();
                // When the number of cancelled rows equals the number of cached lines, the whole
                // task is treated as cancelled. This compares counts, not identities.
                if (details.Count == itaskDatas.Value.Count)
                {
                        if (isDeleteDeviceTask)
                        {
                            // The task, its lines and the LPN are removed unless TASK_EXECUTE_MODE
                            // is "10" and the task is already Succeed or Cancelled.
                            if ((this._task.TASK_EXECUTE_MODE != "10") || (this._task.EXECUTE_STATUS != DeviceExcuteStatus.Succeed.Ordinal() && this._task.EXECUTE_STATUS != DeviceExcuteStatus.Cancelled.Ordinal()))
                            {
                                this._unitofWorkWrap.Delete(this._task);
                                this._unitofWorkWrap.Delete(details);
                                this.CancelAdditionProcessor(this._task, details);

                            }
                        }

                }
                else
                {
                        var availTaskDetails = new List<device_interactive_task_detail>();

                        foreach (var taskData in itaskDatas.Value)
                        {

                            // Because && binds tighter than ||, a line matches by SKU only when
                            // its DETAIL_LINE_ID is null, or by DETAIL_LINE_ID directly; order,
                            // LPN, case and quantity must match in both cases.
                            var detail = details.FirstOrDefault(n => n.ORDER_ID == taskData.GetOrderId() &&
                                                                     (n.DETAIL_LINE_ID == null &&
                                                                      n.SKU_ID == taskData.GetSkuId() ||
                                                                      n.DETAIL_LINE_ID == taskData.GetDetailLineId()) &&
                                                                     n.LPN_ID == taskData.GetLpnId() &&
                                                                     n.CASE_ID == taskData.GetCaseId() &&
                                                                     n.TASK_QTY == taskData.GetTaskQty());
                            if (detail != null)
                            {
                                if (isDeleteDeviceTask)
                                {
                                    if (this._task.TASK_EXECUTE_MODE != "10" ||
                                        this._task.EXECUTE_STATUS != DeviceExcuteStatus.Succeed.Ordinal() &&
                                        this._task.EXECUTE_STATUS != DeviceExcuteStatus.Cancelled.Ordinal())
                                    {
                                        this._unitofWorkWrap.Delete(detail);
                                    }
                                }



                                availTaskDetails.Add(detail);
                            }
                        }

                        // The lines not matched stay on the task, and its TOTAL_TASK_QTY and order
                        // ids are recomputed from them.
                        var processDetails = details.Except(availTaskDetails).ToList();

                        this._task.TOTAL_TASK_QTY = processDetails.Sum(n => n.TASK_QTY);
                        var arrOrderId = processDetails.Select(n => n.ORDER_ID).Distinct().ToArray();
                        var arrOrderIdSrc = this._task.ORDER_ID == null ? new string[0] : this._task.ORDER_ID.Split(',');

                        //删除明细调整orderid
                        if (arrOrderIdSrc.Length != arrOrderId.Length)
                        {
                            this._task.ORDER_ID = arrOrderId.Plain(null, ",");
                            // A result longer than 100 characters is cut to its first 99.
                            if (this._task.ORDER_ID.Length > 100)
                            {
                                this._task.ORDER_ID = this._task.ORDER_ID.Substring(0, 99);
                            }


                            var externalOrderIdSrc = this._task.EXTERNAL_ORDER_ID == null ? new string[0] : this._task.EXTERNAL_ORDER_ID.Split(',');
                            //删除明细重写汇总结果
                            if (externalOrderIdSrc.Length == arrOrderIdSrc.Length)
                            {
                                var externalOrderIds = new string[arrOrderId.Length];
                                for (int i = 0; i < arrOrderId.Length; i++)
                                {
                                    var j = Array.IndexOf(arrOrderIdSrc, arrOrderId[i]);
                                    if (j == -1)
                                    {
                                        externalOrderIds[i] = string.Empty;
                                    }
                                    else
                                    {
                                        externalOrderIds[i] = externalOrderIdSrc[j];
                                    }
                                }
                                this._task.EXTERNAL_ORDER_ID = externalOrderIds.Plain(null, ",");
                            }
                        }
                }
            }
        }

        private bool IsV2TaskData(ITaskData[] taskDatas)
        {
            // One row with a non-empty TASK_GENERATION_RULE is enough to treat the whole batch as
            // V2.
            return taskDatas.Any(f => !string.IsNullOrEmpty(f.TASK_GENERATION_RULE));
        }
        #endregion

        #region 取消

        private Dictionary<string, string> GetTaskWaveDic(IEnumerable<string> taskIds)
        {
            // Maps each task id to its orders' wave ids joined with commas. Example: orders O1 and
            // O2 in wave W1 and O3 with no wave give "W1". Tasks without detail lines get no
            // entry.
            var result = new Dictionary<string, string>();
            var orderIds = deviceTaskDetailRepository.Repository.GetByPage(CommonMethod.BuildSearchParameters(9999,
                    new ConditionItem
                    {
                        Field = "DEVICE_INTERACTIVE_TASK_ID",
                        Method = QueryMethod.ContainsList,
                        Value = taskIds.ToList()
                    })).Select(x => new { x.DEVICE_INTERACTIVE_TASK_ID, x.ORDER_ID })
                .ToList();
            var currentOrderIds = orderIds.Select(x => x.ORDER_ID).Distinct().ToList();
            // Shipping orders with a blank WAVE_ID are dropped, so a task whose orders have no
            // wave maps to an empty string.
            var shippingOrders = this._crud.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, currentOrderIds)
                .Where(x => !string.IsNullOrWhiteSpace(x.WAVE_ID));
            foreach (var orderGroup in orderIds.GroupBy(x => x.DEVICE_INTERACTIVE_TASK_ID))
            {
                var groupOrderIds = orderGroup.Select(x => x.ORDER_ID);
                var waveIds = shippingOrders.Where(x => groupOrderIds.Contains(x.SHIPPING_ORDER_ID)).Select(x => x.WAVE_ID).Distinct();
                result.Add(orderGroup.Key, string.Join(",", waveIds));
            }
            return result;
        }
        #endregion

        #region 修改任务控制Process

        /// <summary>
        /// Moves every task and detail line found by the InitData filters or the task id to the
        /// target status; each is checked by CheckDetailStatus when process checking is on. Only
        /// details loaded by the query are changed, so with the Open filter non-Open lines keep
        /// their status. Lines of tasks removed by the module/type filter are also left unchanged.
        /// </summary>
        public void ModifyTaskControlProcess(string ShippingPortLoc = null)
        {
            //检查参数
            this.CheckGetDataParameter();

            //根据条件获取到任务详细数据
            this.GetTaskDetail(this.BuilderLambdaExpression());

            //校验是否存在任务详细
            this.CheckDetailsExist(C.R("ORDER_ID"), this._orderId);

            //根据任务详细获取到任务数据
            this.GetTask(this.BuilderTaskLambdaExpression(this._taskDetail.Select(s => s.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList()));

            //校验是否存在任务
            this.CheckTaskExist(C.R("ORDER_ID"), this._orderId);

            foreach (var task in this._tasks)
            {
                //检查状态是否可以处理
                this.CheckDetailStatus(this._excuteStatus.Ordinal(), task.EXECUTE_STATUS);

                //处理任务的状态
                task.EXECUTE_STATUS = this._excuteStatus.Ordinal();

                //处理下架台库位号
                if (ShippingPortLoc.IsNotNullOrEmpty())
                {
                    task.SHIPPING_PORT_LOC = ShippingPortLoc;
                }

                foreach (var detail in this._taskDetail.Where(w => w.DEVICE_INTERACTIVE_TASK_ID == task.DEVICE_INTERACTIVE_TASK_ID))
                {
                    //检查状态是否可以处理
                    this.CheckDetailStatus(this._excuteStatus.Ordinal(), detail.EXECUTE_STATUS);

                    //处理明细的状态
                    detail.EXECUTE_STATUS = this._excuteStatus.Ordinal();

                    //处理下架台库位号
                    if (ShippingPortLoc.IsNotNullOrEmpty())
                    {
                        detail.TO_LOC = ShippingPortLoc;
                    }

                    //自动填充数据
                    this._baseService.AutoFillModelData(detail);
                }

                //自动填充数据
                this._baseService.AutoFillModelData(task);
            }
        }

        #endregion

        #region 下位机发送结果给WMS

        public void SendDeviceTaskResult(string taskID, DeviceExcuteStatus status)
        {
            // Loads the task by id, so the cache and Details follow it.
            this.Init(taskID);


            this.CheckExist();
            // The reported status must not lie behind the current one, and a task already
            // SendToDeviceFailed, Succeed or Failed rejects any further report.
            this.CheckCanExcuteSendResult(status);
            this.CheckSendTaskResultStatus(this._task.EXECUTE_STATUS);


            // The task and every cached line take the reported status, and all of them are queued
            // as updates.
            this._task.EXECUTE_STATUS = status.Ordinal();

            foreach (var detail in this.Details)
            {
                detail.EXECUTE_STATUS = status.Ordinal();

                this._baseService.AutoFillModelData(detail);

                this._unitofWorkWrap.Update(detail);
            }

            this._baseService.AutoFillModelData(this._task);

            this._unitofWorkWrap.Update(this._task);

            if (this.DeviceTaskStatusEventCode.ContainsKey(status))
            {
                this.SaveMessage(this.DeviceTaskStatusEventCode[status], "");
            }
        }

        public void ResponseExcute(DeviceExcuteStatus status)
        {
            // SendToDeviceSucceed and Succeed close the open response as Succeed; every other
            // status closes it as Failed.
            if (new DeviceExcuteStatus[] { DeviceExcuteStatus.SendToDeviceSucceed, DeviceExcuteStatus.Succeed }.Contains(status))
            {
                this.ResponseComplete();
                return;
            }

            this.ResponseFail();
        }
        #endregion

        #region 出库分播

        private decimal GenerateResponseMaxLineId()
        {
            // The next response line number is one above the highest stored one; with no responses
            // the query yields 0, so the first line is 1.
            return this.GetResponseMaxLineId() + 1;
        }
        public decimal GetResponseMaxLineId()
        {
            var maxResponse = this._crud.GetQueryableByQuery<device_interactive_task_resp>(a => this.Task.DEVICE_INTERACTIVE_TASK_ID == a.DEVICE_INTERACTIVE_TASK_ID).OrderByDescending(s => s.LINE_ID).Select(s => s.LINE_ID).FirstOrDefault();

            return maxResponse;
        }
        #endregion

        #region

        private void GetTask(Expression<Func<device_interactive_task, bool>> expression)
        {
            this._tasks = this._crud.GetQueryableByQuery(predicate: expression).ToList();
        }

        private void CheckDetailStatus(int status, int orderStatus)
        {
            // Without process checking, any transition is accepted.
            if (!this._isCheckProcess)
            {
                return;
            }

            var enumList= Enum.GetValues(typeof(DeviceExcuteStatus)).Cast<int>().OrderBy(a => a).ToList();
            
            // Forward mode: in the ascending list of status values, the value just before the
            // target must equal the current status, and the current status must be below the
            // target. Example with values 1<2<3: target 3 requires current 2.
            var currentEnumIndex = enumList.IndexOf(status);

            // Reverse mode applies the same rule to the descending list, so the current status
            // must be the next higher value. Example with values 1<2<3: target 1 requires current
            // 2.
            if (this._isReverseProcess)
            {
                //降序
                var enumListR = Enum.GetValues(typeof(DeviceExcuteStatus)).Cast<int>().OrderByDescending(a => a).ToList();
                
                var currentEnumIndexR = enumListR.IndexOf(status);
                if (orderStatus < enumListR[currentEnumIndexR-1])
                {
                    throw new BusinessException(string.Format(
                        C.R("Setting_000736"),
                        C.R(Enum.GetName(typeof(DeviceExcuteStatus), enumListR[currentEnumIndexR-1])), C.R(Enum.GetName(typeof(DeviceExcuteStatus), status))));
                }

                if (orderStatus > enumListR[currentEnumIndexR-1])
                {
                    throw new BusinessException(string.Format(
                        C.R("Setting_000737"),
                        C.R(Enum.GetName(typeof(DeviceExcuteStatus), enumListR[currentEnumIndexR-1])), C.R(Enum.GetName(typeof(DeviceExcuteStatus), status))));
                }
                if (orderStatus <= status)
                {
                    throw new BusinessException(string.Format(
                        C.R("Setting_000736"),
                        C.R(Enum.GetName(typeof(DeviceExcuteStatus), enumListR[currentEnumIndexR-1])), C.R(Enum.GetName(typeof(DeviceExcuteStatus), status))));
                }
            }
            else
            {
                //升序
                if (orderStatus < enumList[currentEnumIndex - 1])
                {
                    throw new BusinessException(string.Format(
                        C.R("Setting_000738"),
                        C.R(Enum.GetName(typeof(DeviceExcuteStatus), enumList[currentEnumIndex - 1])), C.R(Enum.GetName(typeof(DeviceExcuteStatus), status))));
                }

                if (orderStatus > enumList[currentEnumIndex - 1])
                {
                    throw new BusinessException(string.Format(
                        C.R("Setting_000739"),
                        C.R(Enum.GetName(typeof(DeviceExcuteStatus), enumList[currentEnumIndex - 1])), C.R(Enum.GetName(typeof(DeviceExcuteStatus), status))));
                }

                if (orderStatus >= status)
                {
                    throw new BusinessException(string.Format(
                        C.R("Setting_000739"),
                        C.R(Enum.GetName(typeof(DeviceExcuteStatus), enumList[currentEnumIndex - 1])), C.R(Enum.GetName(typeof(DeviceExcuteStatus), status))));
                }
            }
        }

        private void CheckSendTaskResultStatus(int currentStatus)
        {
            // These current statuses accept no device result; the message names the status through
            // its description.
            if (new[]
                {
                    DeviceExcuteStatus.SendToDeviceFailed.Ordinal(),
                    DeviceExcuteStatus.Succeed.Ordinal(),
                    DeviceExcuteStatus.Failed.Ordinal()
                }.Contains(currentStatus))
            {
                var taskStatus = (DeviceExcuteStatus) Enum.Parse(typeof (DeviceExcuteStatus), currentStatus.ToString());

                throw new BusinessException(string.Format(C.R("Setting_000740"), this.Task.DEVICE_INTERACTIVE_TASK_ID, taskStatus.GetDescription()));
            }
        }

        private void CheckStatus(int currentStatus, int taskStatus)
        {
            // Forward mode throws when some status value at or below the current one exceeds the
            // target, which for a current value of the enum means a target lower than the current
            // one. Example: current 3, target 2 throws; target 3 passes.
            var cctStatus = Enum.GetValues(typeof(DeviceExcuteStatus)).Cast<int>().ToList();
            var currenStatusS = this._isReverseProcess
                ? cctStatus.OrderBy(a => a).ToList()
                : cctStatus.OrderByDescending(a => a).ToList();
            // The message lists every status value at or below the current one.
            var lessStatus = currenStatusS.Where(w => w <= currentStatus);
            //降序
            if (this._isReverseProcess)
            {
                // Reverse mode throws when any status value at or below the current one is lower
                // than the target.
                if (lessStatus.Any(a=>a < taskStatus))
                {
                    var needStatus = lessStatus.Select(s => C.R(Enum.GetName(typeof(DeviceExcuteStatus), s))).ToArray();
                    throw new BusinessException(string.Format(
                        C.R("Setting_000741"),
                        string.Join(",", needStatus), C.R(Enum.GetName(typeof(DeviceExcuteStatus),  taskStatus))));
                }

                return;
            }else
            if (lessStatus.Any(a => a > taskStatus))
            {
                var needStatus = lessStatus.Select(s => C.R(Enum.GetName(typeof(DeviceExcuteStatus), s))).ToArray();
                throw new BusinessException(string.Format(
                    C.R("Setting_000741"),
                    string.Join(",", needStatus), C.R(Enum.GetName(typeof(DeviceExcuteStatus), taskStatus))));
            }
        }
        private Expression<Func<device_interactive_task_detail, bool>> BuilderLambdaExpression()
        {
            // Combines the set filters: order id, task id and, when requested, Open status;
            // CheckGetDataParameter ensures at least one id is given.
            var lambdaExpression = new DefaultLambdaExpression<device_interactive_task_detail>();

            if (!string.IsNullOrEmpty(this._orderId))
            {

                lambdaExpression.Append(nameof(device_interactive_task_detail.ORDER_ID), this._orderId);

            }
            if (!string.IsNullOrEmpty(this._taskId))
            {
                lambdaExpression.Append(nameof(device_interactive_task_detail.DEVICE_INTERACTIVE_TASK_ID), this._taskId);

            }

            if (this._isSearchOpenStatus)
            {
                lambdaExpression.Append(nameof(device_interactive_task_detail.EXECUTE_STATUS), DeviceExcuteStatus.Open.Ordinal());

            }

            return lambdaExpression.GetExpression();
        }

        private Expression<Func<device_interactive_task, bool>> BuilderTaskLambdaExpression(List<string> ids)
        {
            // Restricts tasks to the ids found on the detail lines, optionally narrowed by module
            // and task type.
            var lambdaExpression = new DefaultLambdaExpression<device_interactive_task>();

            lambdaExpression.Contains(nameof(device_interactive_task.DEVICE_INTERACTIVE_TASK_ID), ids);

            if (!string.IsNullOrEmpty(this._module))
            {
                lambdaExpression.Append(nameof(device_interactive_task.MODULE), this._module);

            }
            if (!string.IsNullOrEmpty(this._taskType))
            {
                lambdaExpression.Append(nameof(device_interactive_task.TASK_TYPE), this._taskType);

            }

            return lambdaExpression.GetExpression();
        }

        private void CheckGetDataParameter()
        {
            // Both ids empty would load every detail line, so at least one is required.
            if (string.IsNullOrEmpty(this._orderId) && string.IsNullOrEmpty(this._taskId))
            {
                throw new BusinessException(string.Format(C.R("Setting_000742"), C.R(nameof(device_interactive_task_detail.DEVICE_INTERACTIVE_TASK_ID)), C.R("ORDER_ID")));
            }
        }

        private void GetTaskDetail(Expression<Func<device_interactive_task_detail, bool>> exp)
        {
            this._taskDetail = this._crud.GetQueryableByQuery(predicate: exp).ToList();
        }

        private void CheckExist()
        {
            // Every transition calls this first; the message shows the id given to Init.
            if (this._task == null)
            {
                throw new BusinessException(string.Format(C.R("LongBarcodeRuleController_000001"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId));
            }
        }

        private void CheckDetailsExist()
        {
            // Throws when the cache holds no lines for the current task.
            if (this.Details.IsEmpty())
            {
                throw new BusinessException(string.Format(C.R("LongBarcodeRuleController_000001"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId));
            }
        }

        private void CheckDetailsExist(string fileName, string fileValue)
        {
            if (this._taskDetail == null || !this._taskDetail.Any())
            {
                throw new BusinessException(string.Format(C.R("LongBarcodeRuleController_000001"), fileName, fileValue));
            }
        }

        private void CheckTaskExist(string fileName, string fileValue)
        {
            if (this._tasks == null || !this._tasks.Any())
            {
                throw new BusinessException(string.Format(C.R("LongBarcodeRuleController_000001"), fileName, fileValue));
            }
        }

        private void CheckCanCancelStatus()
        {
            // Compared with ExecuteStatus ordinals; Cancelled and Succeed tasks cannot be
            // cancelled again.
            if (new[] { ExecuteStatus.Cancelled.Ordinal(), ExecuteStatus.Succeed.Ordinal() }.Contains(this._task.EXECUTE_STATUS))
            {
                throw new BusinessException(string.Format(C.R("Setting_000743"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId));
            }
        }

        /// <summary>
        /// A task in process (any status but Open, Succeed, Cancelled, Failed, as in
        /// GetProcessingTaskIds) is deleted only after CanDeleteProcessTask().
        /// </summary>
        private void CheckCanDeleteStatus()
        {
            if (!this.isCanDeleteProcessTask)
            {
                this.CheckStatus(DeviceExcuteStatus.Open, DeviceExcuteStatus.Succeed, DeviceExcuteStatus.Cancelled, DeviceExcuteStatus.Failed);
            }
        }

        /// <summary>
        /// The reported result must be reachable from the task's current status: CheckStatus takes the task's
        /// status first and the requested one second (forward, no status the task has passed may lie above it).
        /// </summary>
        private void CheckCanExcuteSendResult(DeviceExcuteStatus status)
        {
            this.CheckStatus(this._task.EXECUTE_STATUS, status.Ordinal());
        }

        /// <summary>
        /// As DeviceTaskAppService.CancelAdditionProcessor: the LPN of the first detail is cancelled.
        /// </summary>
        private void CancelAdditionProcessor(device_interactive_task task, List<device_interactive_task_detail> details)
        {
            if (details.Count > 0)
            {
                this._unity.Resolve<SCM.WMS7.Service.Common.DeviceInteractiveTask.AdditionProcessor.LpnProcessor.IDeviceLpnProcessor>().Cancel(task, details[0].LPN_ID);
            }
        }

        private void CheckStatus(params DeviceExcuteStatus[] status)
        {
            // The task's stored status is cast to DeviceExcuteStatus and must be one of those
            // listed; the message shows all allowed descriptions.
            if (!status.Contains((DeviceExcuteStatus) this._task.EXECUTE_STATUS))
            {
                throw new BusinessException(string.Format(C.R("Setting_000744"),C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId, status.Select(n => C.R(n.GetDescription())).Plain(",")));
            }
        }

        private void CheckTaskDataCanCancel()
        {
            // Only Succeed or Cancelled tasks pass; the V2 cancel path uses this to refuse
            // unfinished tasks.
            if (this._task.EXECUTE_STATUS.IsNotIn(DeviceExcuteStatus.Succeed.Ordinal(), DeviceExcuteStatus.Cancelled.Ordinal()))
            {
                throw new BusinessException(string.Format(C.R("{0}:[{1}]未处理完成"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId));
            }
        }

        /// <summary>
        /// 保存标准消息: the current task under the standard post event code, keyed by its task id
        /// (as InvSerialManagerService.SaveMessage saves a serial).
        /// </summary>
        private void SaveMessage(StandardPostEventCode code, string secondGroup)
        {
            var messageTool = this._unity.Resolve<MessageTool>();
            messageTool.RegisterStandardPostEventCode(code);
            messageTool.SaveStandardPostEventLog(this._task, this._task.DEVICE_INTERACTIVE_TASK_ID, secondGroup);
        }

        private void CheckCanReOpenStatus()
        {
            // Reopening is refused from Open, Succeed, Cancelled, SendToDeviceSucceed and
            // ProcessIng; the message shows the current status description.
            if (this._task.EXECUTE_STATUS.IsIn(DeviceExcuteStatus.Open.Ordinal(), DeviceExcuteStatus.Succeed.Ordinal(), DeviceExcuteStatus.Cancelled.Ordinal(), DeviceExcuteStatus.SendToDeviceSucceed.Ordinal(),
               DeviceExcuteStatus.ProcessIng.Ordinal()))
            {
                throw new BusinessException(string.Format(C.R("Setting_000746"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId, C.R("EXECUTE_STATUS"), C.R(this._task.EXECUTE_STATUS.ToString().ToEnum<DeviceExcuteStatus>()?.GetDescription())));
            }
        }

        private void CheckCanCompleteStatus()
        {
            // Succeed and Cancelled always block completion. Only version 2 tasks must also be in
            // an executable status; other versions can be completed from any other status,
            // including Open.
            if (this._task.EXECUTE_STATUS.Equals(DeviceExcuteStatus.Succeed.Ordinal()))
            {
                throw new BusinessException(string.Format(C.R("Setting_000747"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId, C.R(DeviceExcuteStatus.Succeed.GetDescription())));
            }

            if (this._task.EXECUTE_STATUS.Equals(DeviceExcuteStatus.Cancelled.Ordinal()))
            {
                throw new BusinessException(string.Format(C.R("Setting_000747"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId, C.R(DeviceExcuteStatus.Cancelled.GetDescription())));
            }

            var canExecuteStatus = this.GetCanExecuteStatus();

            if (this._task.VERSION == 2 && !canExecuteStatus.Contains(this._task.EXECUTE_STATUS))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不是[{3}]不能执行"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId, C.R("EXECUTE_STATUS"), string.Join(",", (from n in canExecuteStatus select ((DeviceExcuteStatus)n).GetDescription()).ToArray())));
            }
        }


        private int[] GetCanExecuteStatus()
        {
            // SendToDeviceSucceed and ProcessIng, used by the completion and execution checks and
            // by the LPN lookups.
            return new int[] {
                  DeviceExcuteStatus.SendToDeviceSucceed.Ordinal(),
                    DeviceExcuteStatus.ProcessIng.Ordinal() };
        }

        private void CheckCanExecuteStatus()
        {
            // Execute requires an executable status for every version, unlike the completion check
            // alone.
            this.CheckCanCompleteStatus();
            if (!this.GetCanExecuteStatus().Contains(this._task.EXECUTE_STATUS))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}为[{3}]不能执行"), C.R("DEVICE_INTERACTIVE_TASK_ID"), this._taskId, C.R("EXECUTE_STATUS"), C.R(this._task.EXECUTE_STATUS.ToString().ToEnum<DeviceExcuteStatus>()?.GetDescription())));
            }
        }


        public ITaskData[] GetOrderTaskDatas(List<device_interactive_task_detail> details=null)
        {
            // With no task the result is empty; with no detail list it is all business rows of the
            // task; an empty list gives an empty result.
            if (this._task == null)
            {
                return new ITaskData[0];
            }

            if (details == null)
            {
                return this.TaskDatas;
            }

            if (details.Count == 0)
            {
                return new ITaskData[0];
            }


            // The repository for the first detail's task type filters the task's business rows
            // down to the given details; an unknown task gives an empty result.
            var taskDataRepository = this.GetTaskDataRepository(details.First().DEVICE_INTERACTIVE_TASK_ID);
            if (taskDataRepository != null)
            {
                return taskDataRepository.Filter(this.TaskDatas,details);
            }
            return new ITaskData[0];

        }

        private ITaskDataRepository GetTaskDataRepository(string taskId)
        {
            // Finds the task in the cache by id and resolves the repository registered for its
            // module/type key; returns null when the cache does not hold the task.
            var task = this._cache.GetByIds(new List<string>() { taskId }).FirstOrDefault();
            if (task == null)
            {
                return null;
            }

            var typeKey = this.GetTypeKey(task);

            return this._unity.Resolve<ITaskDataRepository>(typeKey);
        }
        #endregion

        #region 响应

        public void ResponseComplete()
        {
            this.ExecuteResponse(ExecuteStatus.Succeed);
        }

        public void ResponseCancel()
        {
            this.ExecuteResponse(ExecuteStatus.Cancelled);
        }

        public void ResponseFail()
        {
            this.ExecuteResponse(ExecuteStatus.Failed);
        }

        /// <summary>
        /// Sets the status of the task's open response.
        /// </summary>
        private void ExecuteResponse(ExecuteStatus status)
        {
            // Does nothing when the task has no open response; otherwise the status change is
            // queued as an update.
            this._relatedData.Register(this._taskId);
            var response = this._relatedData.GetResponse();
            if (response == null)
            {
                return;
            }

            response.EXECUTE_STATUS = status.Ordinal();
            this._unitofWorkWrap.Update(response);
        }

        /// <summary>
        /// 添加响应信息: a new open response line of the current task holding the message.
        /// </summary>
        public device_interactive_task_resp AddResponse<T>(T response) where T : class
        {
            this._relatedData.Register(this._taskId);
            // The new line is numbered one above the highest stored line and created Open, with
            // the message built from the given object by the related-data helper.
            var taskResponse = new device_interactive_task_resp
            {
                DEVICE_INTERACTIVE_TASK_ID = this._taskId,
                LINE_ID = this.GenerateResponseMaxLineId(),
                EXECUTE_STATUS = ExecuteStatus.Open.Ordinal(),
                RESPONSE_MESSAGE = this._relatedData.GetResponseMessage(response),
                CREATED_DATE = DateTime.Now
            };
            this._relatedData.AddResponse(taskResponse);
            return taskResponse;
        }

        /// <summary>
        /// 添加响应信息: the request, the response and the call direction in one response line.
        /// </summary>
        public device_interactive_task_resp AddResponse<TRequest, TRespone>(TRequest requestMsg, TRespone responseMsg, CallDirectionInfo callDirectionInfo) where TRequest : class
        {
            // Request, response and call direction are wrapped into one anonymous object and
            // stored as a single response message.
            return this.AddResponse(new { CALL_DIRECTION = this.GenerateCallDirection(callDirectionInfo), REQUEST = requestMsg, RESPONSE = responseMsg });
        }

        private string GenerateCallDirection(CallDirectionInfo callDirectionInfo)
        {
            // WES2BS puts the origin system first; any other direction swaps them. Example: origin
            // A, business B, character ">" gives "A>B" for WES2BS and "B>A" otherwise.
            var isWms = callDirectionInfo.Direction == Direction.WES2BS;

            var originBusinessSystem = isWms ? callDirectionInfo.OriginBusinessSystem : callDirectionInfo.BusinessSystem;

            var businessSystem = isWms ? callDirectionInfo.BusinessSystem : callDirectionInfo.OriginBusinessSystem;

            return $"{originBusinessSystem}{callDirectionInfo.DirectionCharacter}{businessSystem}";
        }
        #endregion

        /// <summary>
        /// 合并任务为任务组
        /// </summary>
        /// <param name="taskGroupId"></param>
        /// <param name="taskIds"></param>
        public void MergeTaskGroup(string taskGroupId,params string[] taskIds)
        {
            // Tasks missing from the stored rows are also looked up through the unit of work, and
            // the first match per id is used.
            var tasks = this._crud.GetByQuery<device_interactive_task>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID));
            if (tasks.Count < taskIds.Length)
                tasks.AddRange(this._unitofWorkWrap.GetByQuery<device_interactive_task>(n=>taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)));

            // Numbers follow the order of taskIds and count only tasks that were found. Example:
            // ids [T1, unknown, T2] with group G give T1 "G-1" and T2 "G-2".
            var index = 1;
            foreach (var taskId in taskIds)
            {
                var task = tasks.FirstOrDefault(n => n.DEVICE_INTERACTIVE_TASK_ID == taskId);
                if (task != null)
                {
                    task.TASK_GROUP_ID = $"{taskGroupId}-{index++}";
                }
            }
        }

        /// <summary>
        /// 获取搬运任务的去向
        /// </summary>
        /// <param name="taskIds"></param>
        /// <returns></returns>
        public List<device_interactive_task_detail> GetTaskToLoc(List<string> taskIds)
        {
            // Returns one detail line per task, the first of each group, for reading its target
            // location.
            return this._crud.GetByQuery<device_interactive_task_detail>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)).GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID).Select(n=>n.First()).ToList();
        }

        /// <summary>
        /// 获取出入口缓存位移动任务号
        /// </summary>
        /// <param name="outsideLoc"></param>
        /// <returns></returns>
        public string GetOutsideTaskId(location outsideLoc)
        {
            var completedStatus = new[] { ExecuteStatus.Succeed.Ordinal(), ExecuteStatus.Cancelled.Ordinal() };
            // Finds unfinished lines at the location, then returns the first of their tasks that
            // is still Open, or null.
            var taskIds = this._crud.GetQueryableByQuery<device_interactive_task_detail>(n => n.LOC == outsideLoc.LOC && completedStatus.Contains(n.EXECUTE_STATUS) == false).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();

            if(taskIds.Count == 0)
            {
                return null;
            }
            var newStatus = ExecuteStatus.Open.Ordinal();
            return this._crud.GetQueryableByQuery<device_interactive_task>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID) && n.EXECUTE_STATUS == newStatus).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).FirstOrDefault();
        }


        /// <summary>
        /// 获取搬运任务组
        /// </summary>
        /// <param name="insideTaskId"></param>
        /// <returns></returns>
        public List<device_interactive_task> GetTaskGroups(string insideTaskId)
        {
            this._relatedData.Register(insideTaskId);
            var task = this._relatedData.GetOrder();
            if (task == null || string.IsNullOrEmpty(task.TASK_GROUP_ID))
            {
                return new List<device_interactive_task>();
            }

            // The group id is the text before the first '-'. Tasks are matched by prefix, so any
            // TASK_GROUP_ID starting with that text counts, and only Open tasks are returned,
            // ordered by TASK_GROUP_ID.
            var groupId = task.TASK_GROUP_ID.Split('-')[0];
            var newStatus = ExecuteStatus.Open.Ordinal();
            var taskGroups = this._crud.GetQueryableByQuery<device_interactive_task>(n =>n.EXECUTE_STATUS == newStatus && n.TASK_GROUP_ID.StartsWith(groupId)).OrderBy(n=>n.TASK_GROUP_ID).ToList();
            // A group with one Open task or none is returned as empty.
            if (taskGroups.Count <= 1)
            {
                return new List<device_interactive_task>();
            }
            return taskGroups;
        }


        /// <summary>
        /// 设置处理中的任务状态
        /// </summary>
        /// <param name="taskStatus"></param>
        public void SetProcessingTaskStatues(int[] taskStatus)
        {
            // These statuses are excluded by GetProcessingTaskIds, so tasks in any other status
            // count as processing.
            this._processingTaskStatues = taskStatus;
        }

        public List<string> GetProcessingTaskIds(QueryModel filter = null)
        {
            if (this._processingTaskStatues == null)
            {
                // The default set is stored in the field, so later calls keep it until
                // SetProcessingTaskStatues replaces it.
                this._processingTaskStatues = new[]
                                   {
                                       DeviceExcuteStatus.Open.Ordinal(),
                                       DeviceExcuteStatus.Succeed.Ordinal(),
                                       DeviceExcuteStatus.Cancelled.Ordinal(),
                                       DeviceExcuteStatus.Failed.Ordinal(),
                                   };
            }

            var res = this._crud.GetQueryableByQuery<device_interactive_task>(n =>!this._processingTaskStatues.Contains(n.EXECUTE_STATUS));
            if (filter != null)
            {
                // An optional dynamic filter narrows the processing tasks further.
                res = res.Where(filter);
            }
            return res.Select(n => n.DEVICE_INTERACTIVE_TASK_ID).ToList();
        }

        public void UpdateUdf(DeviceTaskUDFSettingDTO udfSetting)
        {
            if (udfSetting == null)
            {
                return;
            }
            // Applies the settings to the task through Extend with the DIT_ prefix, then sets
            // EXCEPTION_MESSAGE directly, even when it is null.
            this._task.Extend(udfSetting, "DIT_");
            this._task.EXCEPTION_MESSAGE = udfSetting.EXCEPTION_MESSAGE;
        }

        public void AutoFillModelDataForTask()
        {
            this._baseService.AutoFillModelData(this._task);
        }

        public void SetExecuteProcess()
        {
            // Resolves the processor registered for the current task's module/type key, so Init
            // must come first.
            this._taskDataProcessor = this._unity.Resolve<ITaskDataProcessor>(this.TaskTypeKey);
        }

        public ITaskDataProcessor TaskDataProcessor
        {
            get { return this._taskDataProcessor; }
        }

        private TaskControlOptions options = null;
        public TaskControlOptions Options
        {
            get
            {
                // Created on first access when SetOptions was never called.
                if (options == null)
                {
                    this.options = new TaskControlOptions();
                }
                return options;
            }
        }



        public bool IsCanManualPushTask(device_interactive_task task)
        {
            // Manual push is offered only for V2 tasks that are still Open.
            return task.IsV2()
                   && task.EXECUTE_STATUS.IsIn(DeviceExcuteStatus.Open.Ordinal());
        }
        public List<v_device_task_resp> SearchDeviceTaskRespone(SearchParameters search)
        {
            return this._crud.GetByPage<v_device_task_resp>(search).ToList();
        }

        public void UpdatePriorty(int priorty)
        {
            this.CheckExist();
            // Priority changes only while the task is Open, and the unit of work is committed at
            // once, including any other changes already queued on it.
            this.CheckStatus(DeviceExcuteStatus.Open);

            this.Task.PRIORITY = priorty;

            this._unitofWorkWrap.Commit();
        }
        #region 组合对象
        /// <summary>
        /// One entry per module and task type, mapping each task id to its business rows.
        /// </summary>
        private class TaskDataInfo
        {
            public string Module { get; set; }
            public string Operation { get; set; }
            public Dictionary<string, ITaskData[]> TaskDatas { get; set; }
        }

        #endregion
    }
}
