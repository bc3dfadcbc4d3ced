using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// Getters take no task ID and answer for the task bound by Register. Fill takes many task IDs
    /// together with optional tasks, details and responses that are already loaded.
    /// </summary>
    public interface ITaskRelatedData
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        string DeviceTaskId { get; }

        /// <summary>
        /// 获取单据
        /// </summary>
        device_interactive_task GetOrder();

        /// <summary>
        /// 注册单据
        /// </summary>
        void Register(string deviceTaskId);

        /// <summary>
        /// 获取单据明细
        /// </summary>
        List<device_interactive_task_detail> GetDetails();

        /// <summary>
        /// 获取单据反馈
        /// </summary>
        device_interactive_task_resp GetResponse();

        /// <summary>
        /// 获取响应数据
        /// </summary>
        T GetResponseData<T>() where T : class;

        /// <summary>
        /// 获取响应的消息
        /// </summary> 
        string GetResponseMessage<T>(T response) where T : class;


        /// <summary>
        /// 添加单据反馈
        /// </summary>
        void AddResponse(device_interactive_task_resp response);

        /// <summary>
        /// 填充数据
        /// </summary>
        void Fill(List<string> taskIds, List<device_interactive_task> tasks = null, List<device_interactive_task_detail> details = null, List<device_interactive_task_resp> responses = null);
    }
}
