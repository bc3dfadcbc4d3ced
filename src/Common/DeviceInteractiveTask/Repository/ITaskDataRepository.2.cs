using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    /// <summary>
    /// Query methods here return ITaskData, while IDeviceInteractiveTaskRepository queries device
    /// task rows. RegisterTasks and RegisterMaster feed data in. SetTaskDataQuery,
    /// SetGenerateDeviceTaskSign and EnableIsFilterCompleteStatus set options. The Get methods and
    /// Filter read results.
    /// </summary>
    public interface ITaskDataRepository
    {      
        /// <summary>
        /// 注册设备下Task数据对应的数据
        /// </summary>  
        void RegisterTasks(List<ITaskData> taskDatas);

        /// <summary>
        /// 根据设备任务的Loc获取数据 
        /// </summary>
        List<string> GetTaskLocs();

        /// <summary>
        /// 根据设备任务的Loc获取数据 
        /// </summary>
        ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter);

        /// <summary>
        /// 根据设备任务的订单号获取数据 
        /// </summary>
        Dictionary<string, object> GetTaskOrderMap(List<string> orderIds);

        /// <summary>
        /// 获取任务Map<设备任务ID,List<object>>
        /// 根据设备任务的Id和订单号,因subType指引播种拣货后生成BatchCombination后，使用orderIds
        /// </summary>
        Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> orderIds);

        /// <summary>
        /// 注册设备下Task数据对应的Master数据
        /// </summary>  
        void RegisterMaster(object master);

        /// <summary>
        /// 设置查询字段(常用指示)
        /// </summary>  
        void SetTaskDataQuery(DeviceTaskDetailDTO ExecDetail);

        /// <summary>
        /// 设置查询账目数
        /// </summary>  
        void SetGenerateDeviceTaskSign();

        /// <summary>
        /// 是否过滤状态=完成数据
        /// </summary>  
        void EnableIsFilterCompleteStatus();

        /// <summary>
        /// 过滤出可用的设备任务明细
        /// 此方法层必需是ITaskDataRepository,若换成IDeviceInteractiveTaskRepository会出错
        /// 此接口只能  IDeviceInteractiveTaskRepository  用来查询设备任务DO
        /// TaskDataRepository  用来查询TaskData
        /// 详情请参阅=》CreateDeviceTaskGenerateDetailProcesser
        /// </summary>
        ITaskData[] Filter(ITaskData[] data, List<device_interactive_task_detail> taskDetails);
    }
}
