/*
 * Lists two move types of an adjustment, a putdown (0) and a putaway (1). Each carries a
 * Description attribute holding its display text.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.AnalysisOptimize.Enum
{
    public enum AdjMoveType
    {
        /// <summary>
        /// 零拣位优化下架
        /// </summary>
        [Description("零拣位优化下架")]
        PiecePickLocOptimizePutdown,
        /// <summary>
        /// 零拣位优化上架
        /// </summary>
        [Description("零拣位优化上架")]
        PiecePickLocOptimizePutaway,
    }
}
