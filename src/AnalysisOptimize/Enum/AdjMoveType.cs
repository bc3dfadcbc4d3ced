using System;
using System.ComponentModel;

namespace SCM.WMS7.Service.AnalysisOptimize.Enum
{
    /// <summary>
    /// 调整移动类型
    /// </summary>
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
        PiecePickLocOptimizePutaway
    }
}
