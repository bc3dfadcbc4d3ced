using System.ComponentModel;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask
{
    /// <summary>
    /// 设备任务执行状态
    /// </summary>
    public enum ExecuteStatus
    {
        /// <summary>
        /// 未执行，未开始
        /// </summary>
        [Description("未执行")]
        Open = 10,

        /// <summary>
        /// 已发送(releated)
        /// </summary>
        [Description("已发送")]
        Sended = 20,

        /// <summary>
        /// 发送中
        /// </summary>
        [Description("发送中")]
        Sending = 15,

        /// <summary>
        /// 执行中
        /// </summary>
        [Description("执行中")]
        Processing = 25,

        /// <summary>
        /// 执行成功
        /// </summary>
        [Description("执行成功")]
        Succeed = 30,

        /// <summary>
        /// 执行失败
        /// </summary>
        [Description("执行失败")]
        Failed = 170,
        /// <summary>
        /// 取消
        /// </summary>
        [Description("取消")]
        Cancelled = 160,
        /// <summary>
        /// 发送失败
        /// </summary>
        [Description("发送失败")]
        SendFailed = 400
    }
}
