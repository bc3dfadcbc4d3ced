using System;
using System.ComponentModel;

namespace SCM.WMS7.Service.AnalysisOptimize.Enum
{
    /// <summary>
    /// 调整业务类型
    /// </summary>
    public enum AdjBusinessType
    {
        /// <summary>
        /// 移动上架
        /// </summary>
        [Description("移动上架")]
        MovePutaway,
        /// <summary>
        /// Slotting调整单
        /// </summary>
        [Description("Slotting调整单")]
        Slotting,
    }
}
