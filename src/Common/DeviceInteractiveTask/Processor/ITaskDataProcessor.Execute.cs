using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    //设备任务数据查询器
    //当DeviceInteractiveTask派发任务之前
    //由某些dispatcher派发之前，需要使用某些数据
    //若这些数据在dispatcher的循环过程中从数据库获取，对sql的影响比较大，故采用此方式获取数据
    //1.在dispatcher应用TaskDataProcessor
    //2.设置数据明细
    //3.设置查询选项
    //4.查询

    /// <summary>
    /// 指引拣货设备任务的RelatedData
    /// </summary>
    public interface ITaskDataProcessor
    {
        /// <summary>
        /// 设置设置设备任务对应的数据
        /// </summary>
        void SetProcessData(Dictionary<device_interactive_task_detail, decimal> processData);

        /// <summary>
        /// 设置选项
        /// </summary>
        void SetOptions(TaskDataExecuteOptions options);

        /// <summary>
        /// 方式1:顺序应用数据
        /// </summary>
        void Execute(ITaskData[] taskDatas);

        /// <summary>
        /// 取消数据
        /// </summary>
        void Cancel(ITaskData[] taskDatas);

        /// <summary>
        /// 方式2:并行应用数据
        /// 用到了库存挂靠,sql语句有占位符问题
        /// 并行派发提示:
        /// 1.若需要应对接口和日志，需要修改TransportConfigs,ListenerLevels,frameworkConfigs，WebApibootstrap.Register中注册
        /// 2.QueryModel，RepositoryConfigManager改为lock template
        /// 3.对不同sql得分别写2个，如：OutboundService.QueryData ,LoadOrderService.QueryData ,ProductionService.QueryData
        /// 4.setting缓存若用到CacheBase的继承CacheList，UpdateCache(string key, List<T> cacheObjs)中需在try{}中增加lock(this)
        /// 5.若用到了repository的话，大概率是因为dispatcher使用的是CrudRepositoryBase，改成DynamicSearchCrudRepositoryBase或QueryRepositoryBase
        /// 6.若发生在缓存的sql被替换时，用这个参数"containerSql.containerSql.guid.Value",因为sql.guid是共用的，对象是新的，容易被替换
        /// </summary>
        void AfterExecute(bool isRunAsync=false);
    }
}
