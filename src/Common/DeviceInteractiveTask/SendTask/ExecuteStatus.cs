/*
 * Device task execution states, each with an explicit number and a Description label. Sorted by
 * number, they run 10, 15, 20, 25, 30, 160, 170 and 400; Sending (15) is declared last.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask
{
    public enum ExecuteStatus
    {
        [Description("未执行")]
        Open = 10,

        [Description("执行中")]
        Processing = 25,

        [Description("执行成功")]
        Succeed = 30,

        [Description("取消")]
        Cancelled = 160,

        [Description("执行失败")]
        Failed = 170,

        [Description("发送失败")]
        SendFailed = 400,

        [Description("发送中")]
        Sending = 15,

        [Description("已发送")]
        Sended = 20,
    }
}
