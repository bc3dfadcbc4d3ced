using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 任务现状控制类
    /// </summary>
    public interface ITaskControlService
    {

        /// <summary>
        /// 任务单
        /// </summary>
        device_interactive_task Task { get; }

        /// <summary>
        /// 任务明细
        /// </summary>
        List<device_interactive_task_detail> Details { get; }

        /// <summary>
        /// 任务类型
        /// </summary>
        string TaskTypeKey { get; }

        /// <summary>
        /// 切换至历史任务
        /// </summary>
        void SwitchToHistory();

        /// <summary>
        /// 搜索任务
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<device_interactive_task> Search(SearchParameters searchParameters);
        /// <summary>
        /// Returns query DTOs, whereas Search returns the entities themselves.
        /// </summary>
        List<DeviceInterActiveTaskQueryDTO> SearchTask(SearchParameters searchParameters);
        List<device_interactive_task_detail> SearchTaskDetail(SearchParameters searchParameters);
        List<device_interactive_task_resp> SearchTaskRespDetail(SearchParameters searchParameters);
        DeviceInterActiveTaskEditDTO GetTaskControlDetail(string id);
        /// <summary>
        /// Returns a single SyncResult for the whole save.
        /// </summary>
        SyncResult SaveTaskControlDetail(DeviceInterActiveTaskEditDTO deviceInterActiveTaskEditDTO);

        /// <summary>
        /// Binds the instance to one task. Task, Details and the state-changing members without
        /// arguments act on this bound task.
        /// </summary>
        void Init(string deviceInteractiveTaskId);

        /// <summary>
        /// Same binding as the id overload, but uses a task object the caller already has.
        /// </summary>
        void Init(device_interactive_task task);

        /// <summary>
        /// 任务预处理
        /// </summary>
        /// <param name="deviceInteractiveTaskIds"></param>
        void PrepareTaskData(List<string> deviceInteractiveTaskIds);

        /// <summary>
        /// 按订单生成任务数据
        /// </summary>
        /// <param name="deviceInteractiveTaskIds"></param>
        void PrepareOrderTaskData(List<string> deviceInteractiveTaskIds);

        /// <summary>
        /// 取消任务 自动下发至设备执行
        /// </summary>
        void Cancel();

        /// <summary>
        /// 取消任务数据
        /// </summary>
        void CancelTaskData();

        /// <summary>
        /// 取消任务响应
        /// </summary>
        void ResponseCancel();

        /// <summary>
        /// 删除任务
        /// </summary>
        void Delete();

        /// <summary>
        /// 重新打开任务 自动下发至设备执行
        /// </summary>
        void Reopen();

        /// <summary>
        /// 将任务标记为完成
        /// </summary>
        void Complete();

        /// <summary>
        /// 将任务标记为失败
        /// </summary>
        void Failed();

        /// <summary>
        /// 标记任务失败
        /// </summary>
        void ResponseFail();

        /// <summary>
        /// 标记任务成功
        /// </summary>
        void ResponseComplete();

        /// <summary>
        /// 添加响应信息
        /// </summary>
        /// <param name="response"></param>
        device_interactive_task_resp AddResponse<T>(T response)
            where T : class;

        /// <summary>
        /// 添加响应信息
        /// </summary>
        /// <param name="requestMsg"></param>
        /// <param name="responseMsg"></param>
        /// <param name="callDirectionInfo"></param>
        device_interactive_task_resp AddResponse<TRequest, TRespone>(TRequest requestMsg, TRespone responseMsg, DTO.Other.DeviceInteractiveTask.CallDirectionInfo callDirectionInfo)
            where TRequest : class;

        /// <summary>
        /// 获取指定任务类型任务
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        ITaskData[] GetOrderTaskDatas(List<device_interactive_task_detail> details = null);

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="taskOptionsDto"></param>
        void InitData(DeviceInteractiveTaskOptions taskOptionsDto);

        /// <summary>
        /// 修改当前的任务控制流程
        /// </summary>
        void ModifyTaskControlProcess(string ShippingPortLoc = null);

        /// <summary>
        /// 设置是否搜索任务状态为开启的任务
        /// </summary>
        /// <param name="isSearchOpenStatus"></param>
        void SetIsSearchOpenStatus(bool isSearchOpenStatus);

        /// <summary>
        /// 设置是否执行按需补货控制器
        /// </summary>
        /// <param name="isCheckProcess"></param>
        void SetIsCheckProcess(bool isCheckProcess);

        void SetIsReverseProcess(bool isReverseProcess);

        /// <summary>
        /// 根据任务id获取任务
        /// </summary>
        /// <param name="deviceInteractiveTaskIds"></param>
        /// <returns></returns>
        List<device_interactive_task_detail> GetDetails(string deviceInteractiveTaskIds);

        /// <summary>
        /// 更新任务UDF
        /// </summary>
        /// <param name="udf"></param>
        void SetUdf(DeviceTaskUDFSettingDTO udf);

        /// <summary>
        /// 合拼任务组
        /// </summary>
        /// <param name="taskGroupId"></param>
        /// <param name="taskIds"></param>
        void MergeTaskGroup(string taskGroupId, params string[] taskIds);

        /// <summary>
        /// 获取指定任务的目标库位
        /// </summary>
        /// <param name="taskIds"></param>
        /// <returns></returns>
        List<device_interactive_task_detail> GetTaskToLoc(List<string> taskIds);

        /// <summary>
        /// 获取启用状态的出口任务ID
        /// </summary>
        /// <param name="outsideLoc"></param>
        /// <returns></returns>
        string GetOutsideTaskId(location outsideLoc);

        /// <summary>
        /// 根据里面的任务ID 获取对应的任务组
        /// </summary>
        /// <param name="insideTaskId"></param>
        /// <returns></returns>
        List<device_interactive_task> GetTaskGroups(string insideTaskId);

        /// <summary>
        /// 将任务标记为下发中
        /// </summary>
        void Sending();

        /// <summary>
        /// 将任务标记为成功
        /// </summary>
        void SendCompleted();

        /// <summary>
        /// 将任务标记为失败
        /// </summary>
        void SendFailed();

        /// <summary>
        /// 获取等待处理状态的任务ID
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        List<string> GetProcessingTaskIds(QueryModel filter = null);

        /// <summary>
        /// 标记任务明细执行完成并将结果存储到WMS
        /// </summary>
        /// <param name="taskData"></param>
        void Complete(ITaskData[] taskData);

        /// <summary>
        /// 标记任务明细执行完成并将结果存储到WMS
        /// </summary>
        /// <param name="execDetail"></param>
        void Complete(DeviceTaskDetailDTO execDetail);

        /// <summary>
        /// Records the execution status reported for the bound task.
        /// </summary>
        void ResponseExcute(DTO.Enum.DeviceExcuteStatus status);

        /// <summary>
        /// Takes no arguments; it configures processing from instance state.
        /// </summary>
        void SetExecuteProcess();

        /// <summary>
        /// The processor in use for the bound task.
        /// </summary>
        ITaskDataProcessor TaskDataProcessor { get; }

        /// <summary>
        /// Sets the status codes that count as processing, which GetProcessingTaskIds uses when
        /// searching.
        /// </summary>
        void SetProcessingTaskStatues(int[] taskStatus);

        /// <summary>
        /// Maps each task detail to the quantity to process for it.
        /// </summary>
        void Execute(Dictionary<device_interactive_task_detail, decimal> processData);

        /// <summary>
        /// Options stored on the instance for later calls.
        /// </summary>
        void SetOptions(TaskControlOptions options);
        /// <summary>
        /// Looks up an executable task by LPN; GetCanExecuteLpnId goes the other way, from task to
        /// LPN.
        /// </summary>
        string GetCanExecuteTaskIdByLpnId(string lpnId);

        /// <summary>
        /// 将任务标记为处理中
        /// </summary>
        void Processing();

        /// <summary>
        /// Controls whether the same task may be executed more than once.
        /// </summary>
        void SetAllowDuplateExecute(bool isAllowDuplateExecute);

        /// <summary>
        /// Takes the task explicitly instead of using the bound one.
        /// </summary>
        bool IsCanManualPushTask(device_interactive_task order);

        string GetCanExecuteLpnId(string deviceInteractiveTaskId);
        /// <summary>
        /// Searches response rows across tasks rather than for the bound one.
        /// </summary>
        List<v_device_task_resp> SearchDeviceTaskRespone(SearchParameters search);

        /// <summary>
        /// Changes the priority of the bound task.
        /// </summary>
        void UpdatePriorty(int priorty);
    }


}
