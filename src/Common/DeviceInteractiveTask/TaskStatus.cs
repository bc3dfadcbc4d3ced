using System.ComponentModel;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    /// <summary>
    /// 设备任务状态
    /// </summary>
    public enum TaskStatus
    {
        /// <summary>
        /// 开放
        /// </summary>
        [Description("开放")]
        New = 10,

        /// <summary>
        /// 不可用
        /// </summary>
        [Description("不可用")]
        Disabled = 500
    }
}
