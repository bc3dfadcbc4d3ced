/*
 * Declares control of device interactive tasks: searching tasks, details and responses, loading a
 * task, moving it through lifecycle states, and recording device responses. Task, Details,
 * TaskTypeKey and TaskDataProcessor are get-only. Most lifecycle members, such as Cancel,
 * Complete, Failed, Sending and Processing, take no arguments, so they can only act on the task
 * held by the instance; load it with an Init overload first. The Set members take flags or options
 * and return nothing, so they can only shape later calls on the same instance.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.DeviceInteractiveTask;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Service;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.IService
{
    public interface ITaskControlService
    {
        /// <summary>
        /// The current task, read-only here; the parameterless lifecycle members have no other way
        /// to know which task they act on.
        /// </summary>
        device_interactive_task Task { get; }

        List<device_interactive_task_detail> Details { get; }

        string TaskTypeKey { get; }

        /// <summary>
        /// Takes no task id, so it applies to the instance's current task.
        /// </summary>
        void SwitchToHistory();

        List<device_interactive_task> Search(SearchParameters searchParameters);

        List<DeviceInterActiveTaskQueryDTO> SearchTask(SearchParameters searchParameters);

        List<device_interactive_task_detail> SearchTaskDetail(SearchParameters searchParameters);

        List<device_interactive_task_resp> SearchTaskRespDetail(SearchParameters searchParameters);

        DeviceInterActiveTaskEditDTO GetTaskControlDetail(string id);

        SyncResult SaveTaskControlDetail(DeviceInterActiveTaskEditDTO deviceInterActiveTaskEditDTO);

        /// <summary>
        /// Loads a task by its id; the next overload loads it from an entity the caller already
        /// holds.
        /// </summary>
        void Init(string deviceInteractiveTaskId);

        void Init(device_interactive_task task);

        /// <summary>
        /// Batch preparation takes task ids directly instead of using the loaded task;
        /// PrepareOrderTaskData has the same shape.
        /// </summary>
        void PrepareTaskData(List<string> deviceInteractiveTaskIds);

        void PrepareOrderTaskData(List<string> deviceInteractiveTaskIds);

        void Cancel();

        void CancelTaskData();

        void ResponseCancel();

        void Delete();

        void Reopen();

        void Complete();

        void Failed();

        void ResponseFail();

        void ResponseComplete();

        /// <summary>
        /// Generic response recording, where T must be a reference type. The overload below also
        /// records a request message and the call direction, and only its request type is
        /// constrained.
        /// </summary>
        device_interactive_task_resp AddResponse<T>(T response) where T : class;

        device_interactive_task_resp AddResponse<TRequest, TRespone>(TRequest requestMsg, TRespone responseMsg, CallDirectionInfo callDirectionInfo) where TRequest : class;

        /// <summary>
        /// details defaults to null, so callers may omit it.
        /// </summary>
        ITaskData[] GetOrderTaskDatas(List<device_interactive_task_detail> details = null);

        void InitData(DeviceInteractiveTaskOptions taskOptionsDto);

        void ModifyTaskControlProcess(string ShippingPortLoc = null);

        void SetIsSearchOpenStatus(bool isSearchOpenStatus);

        void SetIsCheckProcess(bool isCheckProcess);

        void SetIsReverseProcess(bool isReverseProcess);

        List<device_interactive_task_detail> GetDetails(string deviceInteractiveTaskIds);

        /// <summary>
        /// 设置任务的自定义数据
        /// </summary>
        /// <param name="udf"></param>
        void SetUdf(DeviceTaskUDFSettingDTO udf);

        /// <summary>
        /// 合并任务组
        /// </summary>
        /// <param name="taskGroupId"></param>
        /// <param name="taskIds"></param>
        void MergeTaskGroup(string taskGroupId, params string[] taskIds);

        /// <summary>
        /// 获取任务的目标位置
        /// </summary>
        /// <param name="taskIds"></param>
        /// <returns></returns>
        List<device_interactive_task_detail> GetTaskToLoc(List<string> taskIds);

        /// <summary>
        /// 从目标位置获取外部的任务Id
        /// </summary>
        /// <param name="outsideLoc"></param>
        /// <returns></returns>
        string GetOutsideTaskId(location outsideLoc);

        /// <summary>
        /// 根据目标位置获取任务组
        /// </summary>
        /// <param name="insideTaskId"></param>
        /// <returns></returns>
        List<device_interactive_task> GetTaskGroups(string insideTaskId);

        /// <summary>
        /// Marks the send state; SendCompleted and SendFailed below complete the set, and none of
        /// the three take arguments.
        /// </summary>
        void Sending();

        void SendCompleted();

        void SendFailed();

        /// <summary>
        /// 获取正在处理中的任务
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        List<string> GetProcessingTaskIds(QueryModel filter = null);

        /// <summary>
        /// 完成
        /// </summary>
        /// <param name="taskData"></param>
        void Complete(ITaskData[] taskData);

        /// <summary>
        /// 完成
        /// </summary>
        /// <param name="execDetail"></param>
        void Complete(DeviceTaskDetailDTO execDetail);

        /// <summary>
        /// 任务执行响应
        /// </summary>
        /// <param name="status"></param>
        void ResponseExcute(DeviceExcuteStatus status);

        void SetExecuteProcess();

        ITaskDataProcessor TaskDataProcessor { get; }

        /// <summary>
        /// Takes an int array, so several task statuses can be given in one call.
        /// </summary>
        void SetProcessingTaskStatues(int[] taskStatus);

        /// <summary>
        /// Pairs each detail with a decimal; because the detail is the dictionary key, each detail
        /// can appear at most once.
        /// </summary>
        void Execute(Dictionary<device_interactive_task_detail, decimal> processData);

        void SetOptions(TaskControlOptions options);

        /// <summary>
        /// Lookup from an LPN to a task id; GetCanExecuteLpnId below goes the other way, from a
        /// task id to an LPN.
        /// </summary>
        string GetCanExecuteTaskIdByLpnId(string lpnId);

        void Processing();

        /// <summary>
        /// A flag setter that returns nothing, like the other Set members, so it only affects later
        /// calls on this instance.
        /// </summary>
        void SetAllowDuplateExecute(bool isAllowDuplateExecute);

        bool IsCanManualPushTask(device_interactive_task order);

        string GetCanExecuteLpnId(string deviceInteractiveTaskId);

        List<v_device_task_resp> SearchDeviceTaskRespone(SearchParameters search);

        /// <summary>
        /// Takes only a priority and no task id, so it applies to the current task.
        /// </summary>
        void UpdatePriorty(int priorty);
    }
}
