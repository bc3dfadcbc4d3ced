/*
 * TaskStatus has two members, New = 10 and Disabled = 500, each with a Description display label.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public enum TaskStatus
    {
        [Description("开放")]
        New = 10,

        [Description("不可用")]
        Disabled = 500,
    }
}
