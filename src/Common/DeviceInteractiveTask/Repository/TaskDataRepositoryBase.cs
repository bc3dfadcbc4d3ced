/*
 * Shared state and defaults for the task-data repositories. Callers set state through
 * SetTaskDataQuery, RegisterTasks, RegisterMaster and the two flag setters before they use the
 * abstract queries, because derived classes read that state when they build their queries. Filter
 * throws a BusinessException unless a derived class overrides it.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public abstract class TaskDataRepositoryBase : ITaskDataRepository
    {
        protected TaskDataRepositoryBase()
        {
        }

        /// <summary>
        /// 执行明细与任务明细行绑定
        /// </summary>
        protected DTO.Api.DeviceTaskDetailDTO ExecDetail { get; private set; }

        /// <summary>
        /// Holds a copy of the list given to RegisterTasks, not the list itself.
        /// </summary>
        protected Model.TaskData.ITaskData[] Datas { get; private set; }

        protected object Master { get; private set; }

        /// <summary>
        /// False until EnableIsFilterCompleteStatus is called. Nothing here sets it back.
        /// </summary>
        protected bool IsFilterCompleteStatus { get; private set; }

        private string generateDeviceTaskSign;
        /// <summary>
        /// Reads "Y" until SetGenerateDeviceTaskSign stores "N". There is no way to return to "Y".
        /// </summary>
        protected string GenerateDeviceTaskSign { get => generateDeviceTaskSign ?? "Y"; }

        /// <summary>
        ///  设置任务数据源查询条件
        /// </summary>
        public void SetTaskDataQuery(DTO.Api.DeviceTaskDetailDTO ExecDetail)
        {
            // Stored as given, and null is accepted. Derived GetTaskDataMap methods use it only
            // when it is not null.
            this.ExecDetail = ExecDetail;
        }

        public void RegisterTasks(List<Model.TaskData.ITaskData> taskDatas)
        {
            // A null list is ignored and leaves any earlier registered array in place.
            if (taskDatas is null) return;
            Datas = taskDatas.ToArray();
        }

        public void RegisterMaster(object master)
        {
            // A null master is ignored and leaves the earlier value in place.
            if (master is null) return;
            Master = master;
        }
        /// <summary>
        /// 不生成设备任务标识
        /// </summary>
        public void SetGenerateDeviceTaskSign()
        {
            generateDeviceTaskSign = "N";
        }
        /// <summary>
        /// 取任务任务排除完成明细
        /// </summary>
        public void EnableIsFilterCompleteStatus()
        {
            IsFilterCompleteStatus = true;
        }

        public abstract Dictionary<string, Model.TaskData.ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> orderIds);

        public abstract List<string> GetTaskLocs();

        public abstract Dictionary<string, object> GetTaskOrderMap(List<string> orderIds);

        public abstract Model.TaskData.ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter);

        public virtual Model.TaskData.ITaskData[] Filter(Model.TaskData.ITaskData[] data, List<Model.Models.device_interactive_task_detail> taskDetails)
        {
            // Derived classes that support partial operations override this. Others reject the
            // call with a business error.
            throw new BusinessException("当前任务类型不支持部分操作");
        }
    }
}
