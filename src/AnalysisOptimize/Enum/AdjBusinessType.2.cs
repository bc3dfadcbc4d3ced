/*
 * Lists the business types of an adjustment. Each member carries a Description attribute with its
 * display text, and Slotting takes the implicit value 1.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.AnalysisOptimize.Enum
{
    public enum AdjBusinessType
    {
        /// <summary>
        /// 移动上架
        /// </summary>
        [Description("移动上架")]
        MovePutaway = 0,
        /// <summary>
        /// Slotting调整
        /// </summary>
        [Description("Slotting调整单")]
        Slotting
    }
}
