/*
 * Enumerates the kinds of component in an allocation rule flow. Start is 1, and the later kinds
 * step by ten from Condition at 10 to PrePost at 50. Each value carries a Chinese Description
 * attribute.
 */
using System;
using System.ComponentModel;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum
{
    public enum ComponentType
    {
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
