using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.Config;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Infrastructure.Cache;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.FlagData;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.ModelService.DeviceTaskRuleServicePart;
using SCM.WMS7.Service.ModelService.DeviceTaskServicePart;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher
{
    /// <summary>
    /// 任务派发器
    /// </summary>
    public interface IDispatcher
    {
        /// <summary>
        /// 增加过滤条件
        /// </summary>
        void SetTaskFilter(List<ConditionItem> filter);

        /// <summary>
        /// 获取推送的任务
        /// </summary>
        List<string> GetPushTaskIds();
    }
}
