/*
 * Allocation rule component kinds, numbered Start as 1 and then Condition to PrePost in steps of
 * ten, each carrying a Description label.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum
{
    /// <summary>
    /// 分配规则组件类型
    /// 按照分配流程的顺序描述各类型组件
    /// </summary>
    public enum ComponentType
    {
        /// <summary>
        /// No member is 0, so default(ComponentType) names no kind.
        /// </summary>
        [Description("开始")]
        Start = 1,

        [Description("条件设置")]
        Condition = 10,

        [Description("库存筛选")]
        InvFilter = 20,

        [Description("库存排序")]
        Sort = 30,

        [Description("执行分配")]
        Allocate = 40,

        [Description("预后处理")]
        PrePost = 50
    }
}
